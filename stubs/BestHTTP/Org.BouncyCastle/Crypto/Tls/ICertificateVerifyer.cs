// Stand-in for ICertificateVerifyer, BestHTTP's addition to its bundled BouncyCastle TLS: decides
// whether the server's certificate chain is accepted.
using System;
using Org.BouncyCastle.Asn1.X509;

namespace Org.BouncyCastle.Crypto.Tls
{
    public interface ICertificateVerifyer
    {
        bool IsValid(Uri serverUri, X509CertificateStructure[] certs);
    }
}
