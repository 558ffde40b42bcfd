/*
 * Fixed choices and object identifiers used to build CMS signatures: one hash algorithm, two
 * signature schemes, the OIDs written into the structure, and a helper that parses certificate
 * bytes into a BouncyCastle certificate.
 */
using Org.BouncyCastle.X509;

namespace DranoTec.Helper.SignHash.Pkcs7Signature
{
    public enum HashAlgorithm
    {
        SHA256
    }

    public enum SignatureScheme
    {
        RSASSA_PKCS1_v1_5,
        ECC_PKCS1_v1_5
    }

    public static class OID
    {
        public const string SHA256 = "2.16.840.1.101.3.4.2.1";
        public const string PKCS1RsaEncryption = "1.2.840.113549.1.1.1";
        public const string ECDSAWithSHA256 = "1.2.840.10045.4.3.2";
        public const string PKCS7IdData = "1.2.840.113549.1.7.1";
        public const string PKCS7IdSignedData = "1.2.840.113549.1.7.2";
        public const string PKCS9AtContentType = "1.2.840.113549.1.9.3";
        public const string PKCS9AtMessageDigest = "1.2.840.113549.1.9.4";
        public const string PKCS9AtSigningTime = "1.2.840.113549.1.9.5";
    }

    public static class CertUtils
    {
        public static X509Certificate ToBouncyCastleObject(byte[] certificate)
        {
            // The BouncyCastle parser accepts DER or PEM input.
            return new X509CertificateParser().ReadCertificate(certificate);
        }
    }
}
