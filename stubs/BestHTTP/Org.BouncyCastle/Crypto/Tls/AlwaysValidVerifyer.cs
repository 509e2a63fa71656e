// Stand-in for AlwaysValidVerifyer, BestHTTP's addition to its bundled BouncyCastle TLS: the verifier
// that accepts every certificate chain.
using System;
using Org.BouncyCastle.Asn1.X509;

namespace Org.BouncyCastle.Crypto.Tls
{
    public class AlwaysValidVerifyer : ICertificateVerifyer
    {
        public bool IsValid(Uri serverUri, X509CertificateStructure[] certs)
        {
            return true;
        }
    }
}
