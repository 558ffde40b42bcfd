/*
 * Signs a base64 hash as a detached CMS/PKCS#7 signature with a software private key, and checks
 * such signatures. SignPDF is the entry point: it validates the PIN and key-store arguments, then
 * hands off to SignMsg and turns any exception into an error code, so callers always get a PDFInfo
 * back. SignHash builds the signature with BouncyCastle and then re-wraps the resulting signer
 * info into a SignedData that carries only the signer certificate and no content. verifySignature
 * decodes such a blob and checks it against the hash. Results travel in PDFInfo or StatusInfo,
 * with "000" meaning success.
 */
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using DranoTec.Handler;
using Org.BouncyCastle.Asn1.X509;
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Cms;
using System.Reflection;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace DranoTec.Helper.SignHash.Pkcs7Signature
{
    public partial class Pkcs7SignHashSoftCert
    {
        /// <summary>
        /// Base for this class's error codes: 550 for a failed parameter check and 550 + 20 = 570
        /// for an exception escaping SignMsg.
        /// </summary>
        private int baseError = 550;
        private const int RESERVED_SPACE_SIGNATURE = 8192;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        public PDFInfo SignPDF(RequestSign hash, string pinNumber, string KeyStore)
        {
            int errCode = baseError;
            bool state = ValidateParameter(hash, pinNumber, KeyStore);
            PDFInfo pdfinfo = new PDFInfo();
            // A failed check returns at once with code 550, before any key material is touched.
            if (!state)
            {
                pdfinfo.ErrCode = errCode.ToString();
                pdfinfo.ErrMsg = "missing required parameter";
                log.Error("ERROR Validate Parameter :" + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                return pdfinfo;
            }
            try
            { 
                // pdfinfo is replaced wholesale by SignMsg's result. If SignMsg throws, the fresh
                // PDFInfo built above receives code 570 and the exception message instead.
                pdfinfo = SignMsg(hash, pinNumber, KeyStore); 
            }
            catch (Exception ex)
            {
                log.Info("Error to Sign PDF : " + ex.Message);
                pdfinfo.ErrCode = (baseError + 20).ToString();
                pdfinfo.ErrMsg = ex.Message;
            }

            return pdfinfo;
        }

        /// <summary>
        /// Only the PIN and key-store strings are checked, for null or empty. The request itself is
        /// not examined, so a null hash passes this check.
        /// </summary>
        public bool ValidateParameter(RequestSign hash, string pinNumber, string KeyStore)
        {
            log.Info("Validate Parameter : Hash64, KeyStore & pinNumber");
            if (String.IsNullOrEmpty(pinNumber))
            {
                return false;
            }
            if (String.IsNullOrEmpty(KeyStore))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns code "000" with SignedHash set to the base64 DER ContentInfo, or code "100" with
        /// the exception message on any failure inside the try.
        /// </summary>
        private StatusInfo SignHash(string hash, AsymmetricKeyParameter privateKey, string cert, DateTime oDate, string algo)
        {
            StatusInfo pdfinfo = new StatusInfo();
            string signature = "";
            try
            {
                X509Certificate2 certX = new X509Certificate2(Convert.FromBase64String(cert));
                X509Certificate x509Cert = DotNetUtilities.FromX509Certificate(certX);
                CmsProcessableByteArray cmsByte = new CmsProcessableByteArray(Convert.FromBase64String(hash));
                CmsSignedDataGenerator cmsSignedDataGenerator = new CmsSignedDataGenerator();

                // algo is matched by substring, RSA first. "RSA" gets an explicit RSA encryption
                // OID with SHA-256, while anything containing "EC" (for example "ECDSA") uses the
                // overload that takes only the digest. A string matching neither adds no signer.
                if (algo.CaseInsensitiveContains("RSA"))
                {
                    cmsSignedDataGenerator.AddSigner(privateKey, x509Cert, CmsSignedDataGenerator.EncryptionRsa, CmsSignedDataGenerator.DigestSha256);
                }
                else if (algo.CaseInsensitiveContains("EC"))
                {
                    cmsSignedDataGenerator.AddSigner(privateKey, x509Cert, CmsSignedDataGenerator.DigestSha256);
                }

                // The decoded hash bytes are encapsulated here so the signer computes over them.
                // The content is dropped again when the structure is rebuilt below.
                CmsSignedData signedData = cmsSignedDataGenerator.Generate(cmsByte, true);
                string digestAlgorithm = OID.SHA256;
                // Only the first signer is taken; the generator holds just the one added above.
                SignerInfo signerInfo = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().First().ToSignerInfo();

                Asn1EncodableVector digestAlgorithms = new Asn1EncodableVector();
                digestAlgorithms.Add(new AlgorithmIdentifier(new DerObjectIdentifier(digestAlgorithm), DerNull.Instance));
                Asn1EncodableVector signerSequence = new Asn1EncodableVector();
                signerSequence.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(OID.PKCS9AtSigningTime), new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(new DerUtcTime(oDate)))));

                // id-data with null content makes the final structure detached, so a verifier must
                // supply the hash bytes itself, as verifySignature does.
                ContentInfo encapsulatedContentInfo = new ContentInfo(new DerObjectIdentifier(OID.PKCS7IdData), null);
                Asn1EncodableVector certificateSet = new Asn1EncodableVector();
                // The certificate set holds only the signer's certificate, re-parsed from its DER
                // encoding. No chain is embedded.
                certificateSet.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(x509Cert.GetEncoded())));
                Asn1EncodableVector signerInfoSet = new Asn1EncodableVector();
                signerInfoSet.Add(signerInfo.ToAsn1Object());
                // The CRL slot is null, so no revocation data is embedded.
                SignedData signedDataStruc = new SignedData(new DerSet(digestAlgorithms), encapsulatedContentInfo, new BerSet(certificateSet), null, new DerSet(signerInfoSet));
                signature = System.Convert.ToBase64String((new ContentInfo(
                    new DerObjectIdentifier(OID.PKCS7IdSignedData), signedDataStruc)).GetDerEncoded());
                log.Info("pkcs7Signature : " + signature);
                pdfinfo.ErrCode = "000";
                pdfinfo.SignedHash = signature;
            }
            catch (Exception ex)
            {
                pdfinfo.ErrCode = "100";
                pdfinfo.ErrMsg = ex.Message;
                log.Error("Exception : " + ex);
            }
            return pdfinfo;
        }

        /// <summary>
        /// Base64 decoding happens before the try, so malformed input throws to the caller instead
        /// of yielding code "100".
        /// </summary>
        public StatusInfo verifySignature(string signature, string pdfhash)
        {
            StatusInfo status = new StatusInfo();
            byte[] signatureBytes = Convert.FromBase64String(signature);
            byte[] pdfhashBytes = Convert.FromBase64String(pdfhash);
            X509Certificate2 lastCert = null;
            try
            {
                System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms();
                signedCms.Decode(signatureBytes);
                // After the loop, lastCert is the last certificate in the embedded set. That one
                // key is used for every signer below.
                foreach (X509Certificate2 cert in signedCms.Certificates)
                {
                    lastCert = cert;
                }
                X509Certificate x509Cert = DotNetUtilities.FromX509Certificate(lastCert);
                CmsProcessableByteArray cmsByte = new CmsProcessableByteArray(pdfhashBytes);
                using (var signatureStream = new MemoryStream(signatureBytes))
                {
                    // The hash bytes are supplied as the detached content, so verification
                    // recomputes the digest over them.
                    CmsSignedData signedData = new CmsSignedData(cmsByte, signatureStream);
                    var signer = signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().ToList();
                    // isValid is overwritten for each signer, so it reports the last one checked.
                    // With a single signer, that is its result.
                    foreach (SignerInformation si in signer)
                    {
                        if (si.Verify(x509Cert.GetPublicKey()))
                        {
                            status.isValid = true;
                        }
                        else
                        {
                            status.isValid = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.ErrCode = "100";
                status.ErrMsg = "Verify Signature failed";
                log.Error(ex);
            }
            return status;
        }
    }
}
