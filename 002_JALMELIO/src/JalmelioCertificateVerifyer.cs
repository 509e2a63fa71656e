/*
 * Implements BouncyCastle's ICertificateVerifyer by checking a server's certificate chain against
 * pinned fingerprints, then the dates and the host name. Walking from the leaf, each certificate
 * is hashed with SHA-256 over its DER encoding. The chain passes only if its signature links hold
 * up to a certificate whose fingerprint is in CERTIFICATE_FINGERPRINTS, or if the leaf itself is
 * in SELF_SIGNED_CERTIFICATE_FINGERPRINTS. The leaf must then be within its validity dates and
 * list the configured domain among its subject alternative names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using JALMELIO.Utility;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto.Tls;
using Org.BouncyCastle.X509;
using UnityEngine;

public class JalmelioCertificateVerifyer : ICertificateVerifyer
{
    public JalmelioCertificateVerifyer(string domain)
    {
        this.domain = domain;
    }

    public bool IsValid(Uri serverUri, X509CertificateStructure[] certs)
    {
        // Set true when a pinned fingerprint matches; the chain passes this stage only when it is
        // true.
        bool badCertificateFound = false;
        // Collects the fingerprint and subject of each certificate examined, and is logged only
        // when no pin matched.
        List<string> certInfo = new List<string>();

        using (var sha256 = new SHA256Managed())
        {
            for (int counter = 0; counter < certs.Length; counter++)
            {
                // The fingerprint is the Base64 SHA-256 of the whole DER certificate, not of its
                // key alone, so a reissued certificate with the same key gets a new fingerprint.
                string fingerprint = Convert.ToBase64String(
                    sha256.ComputeHash(certs[counter].GetDerEncoded()));

                // Each certificate must have signed the one before it. The first broken link ends
                // the walk without a match, so certificates beyond it are never compared with the
                // pins.
                if (counter > 0 && !IsIssuedBy(certs[counter - 1], certs[counter]))
                {
                    certInfo.Add(string.Format("{0} {1}", fingerprint, certs[counter].Subject));
                    break;
                }

                // A match can come at any position, e.g. a pinned intermediate at index 1 accepts
                // a leaf it signed.
                if (CERTIFICATE_FINGERPRINTS.Contains(fingerprint))
                {
                    badCertificateFound = true;
                    break;
                }
                else if (counter == 0 && SELF_SIGNED_CERTIFICATE_FINGERPRINTS.Contains(fingerprint))
                {
                    // Only the leaf at index 0 is compared with this set; a match there is
                    // accepted like a pin but logged as a warning.
                    Logging.LogWarning("{0}: Self-signed certificate", Logging.GetLogPrefix(this));

                    badCertificateFound = true;
                    break;
                }
                else
                {
                    certInfo.Add(string.Format("{0} {1}", fingerprint, certs[counter].Subject));
                }
            }
        }

        if (!badCertificateFound)
        {
            Logging.LogError("{0}: Certificate chain invalid", Logging.GetLogPrefix(this));
            foreach (string line in certInfo)
            {
                Logging.LogError(line);
            }
            return false;
        }

        // The date and domain checks look only at the leaf certificate.
        var certParser = new X509Certificate(certs[0]);
        if (!certParser.IsValidNow)
        {
            Logging.LogError("{0}: Certificate date invalid", Logging.GetLogPrefix(this));
            return false;
        }

        bool domainValid = false;
        // Each entry is a list of type and value, and index 1 is compared with domain by exact,
        // case-sensitive equality, so a wildcard entry does not match a specific host.
        foreach (var item in certParser.GetSubjectAlternativeNames())
        {
            var itemList = item as IList;
            if (domain.Equals(itemList[1]))
            {
                domainValid = true;
            }
        }

        if (!domainValid)
        {
            Logging.LogError("{0}: Certificate domain invalid", Logging.GetLogPrefix(this));
        }

        return domainValid;
    }

    /// <summary>
    /// Returns true when the issuer's public key verifies the subject's signature; any exception,
    /// including a failed verification, gives false.
    /// </summary>
    private static bool IsIssuedBy(X509CertificateStructure subject, X509CertificateStructure issuer)
    {
        try
        {
            new X509Certificate(subject).Verify(new X509Certificate(issuer).GetPublicKey());
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    protected string domain;

    /// <summary>
    /// Pinned fingerprints in the Base64 SHA-256 form that IsValid computes; a chain passes the pin
    /// stage only through this set or the self-signed set.
    /// </summary>
    public static readonly HashSet<string> CERTIFICATE_FINGERPRINTS = new HashSet<string>()
    {
        "RoSj6zsBe37YY+42r/2Rw7+CzSEbEbxTMUj46uo+/8U=",
        "Ce1umR/DJz2P6jF9M5wCBBhhlzVJz6bhVY9BHxEhGqM=",
        "lzpBJ2/9AeAnoqrUnjTDeEbT6Xb/amILZxLjODIEGqY=",
        "kbRf0EflR3ZCgG2Tt2523TCKICx1TZRjNzNAlXevlxM=",
        "yzXupreM79Z+fcf+b6Ozjf1gHZA/opJms0yDlBFUHIw=",
    };

    public static readonly HashSet<string> SELF_SIGNED_CERTIFICATE_FINGERPRINTS = new HashSet<string>()
    {
        // UNIT TESTING for devs with self-signed cert
        "oiApLpAaN7ocJfnT8EExN1EjHy61Uf8vjeN0jDt4ecI=",
    };
}
