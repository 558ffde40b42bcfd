/*
 * Signs a list of base64 PDF hashes with a private key held on a PKCS#11 token and returns one
 * detached CMS signature per hash. SignPDF checks the PIN and token type. SignMsg then reads the
 * certificate description from an XML file named in app settings, refuses revoked, expired or
 * not-yet-valid certificates, picks the token library and signature scheme, and opens one
 * Pkcs7SignatureGenerator for the whole list. For each hash it fetches a timestamp, signs through
 * SignHash, verifies RSA results with verifySignature, and appends a ResponseListed entry.
 * Per-item failures stay in that entry, while an exception ends the whole batch.
 */
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkix;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using DranoTec.Handler;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace DranoTec.Helper.SignHash.Pkcs7Signature
{
    public class Pkcs7SignHashToken
    {
        /// <summary>
        /// Base for error codes: 500 for a failed parameter check, 510, 511 and 512 for
        /// certificate-status rejections in SignMsg, and 520 for exceptions.
        /// </summary>
        private int baseError = 500;
        private const int RESERVED_SPACE_SIGNATURE = 8192;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public PDFInfo SignPDF(RequestSign hash, string TokenType, string pinNumber)
        {
            int errCode = baseError;
            bool state = ValidateParameter(hash, TokenType, pinNumber);
            PDFInfo pdfinfo = new PDFInfo();
            if (!state)
            {
                pdfinfo.ErrCode = errCode.ToString();
                pdfinfo.ErrMsg = "missing required parameter";
                log.Error("ERROR Validate Parameter :" + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                return pdfinfo;
            }
            try
            { 
                // If SignMsg throws, the fresh PDFInfo above receives code 520; SignMsg itself
                // also maps its own exceptions to 520.
                pdfinfo = SignMsg(hash, TokenType, pinNumber); 
            }
            catch (Exception ex)
            {
                pdfinfo.ErrCode = (baseError + 20).ToString();
                pdfinfo.ErrMsg = ex.Message;
                log.Info("SignPDF Exception : " + ex + " - " + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
            }
            return pdfinfo;
        }

        /// <summary>
        /// Only pinNumber and TokenType are checked for null or empty. The request itself is not
        /// examined, so a null list surfaces later inside SignMsg.
        /// </summary>
        public bool ValidateParameter(RequestSign Hash64, string TokenType, string pinNumber)
        {
            log.Info("Validate Parameter : Hash64 & pinNumber");
            if (String.IsNullOrEmpty(pinNumber))
            {
                return false;
            }
            if (String.IsNullOrEmpty(TokenType))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// When the loop completes, the result is "000" with PDFList holding one entry per input
        /// hash, in input order, even if some entries failed. Early returns carry a certificate,
        /// token-type or algorithm error instead, and any exception becomes code 520 with no list.
        /// </summary>
        public PDFInfo SignMsg(RequestSign hash, string TokenType, string pin)
        {
            StatusInfo signStatus = null;
            string desc = null;
            string algo = null;
            SignatureScheme sigScheme;
            PDFInfo pdfinfo = new PDFInfo();
            // 510 here; the expired and not-yet-valid branches add 1 and 2, giving 511 and 512.
            int errCode = baseError + 10;
            try
            {
                log.Info("##### BEGIN to Sign Hash Using Token #####");
                string currentDir = System.IO.Directory.GetCurrentDirectory();
                CertXMLInfoHandler certHandler = new CertXMLInfoHandler();
                string filename = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");
                // The working directory and the configured name are concatenated with no separator
                // added, so the setting must carry its own leading path separator.
                CertDetails certDetails = certHandler.ReadCertXML(currentDir + filename);
                // A non-"000" code from the XML reader is passed through unchanged. Status words
                // are then tested in the order Revoked, Expired, Invalid, each by case-insensitive
                // substring, so a status containing several of them takes the first match.
                if (certDetails.ErrCode != "000")
                {
                    pdfinfo.ErrCode = certDetails.ErrCode;
                    pdfinfo.ErrMsg = certDetails.ErrMsg;
                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Revoked"))
                {
                    pdfinfo.ErrCode = errCode.ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Expired"))
                {
                    pdfinfo.ErrCode = (errCode + 1).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has expired";
                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Invalid"))
                {
                    pdfinfo.ErrCode = (errCode + 2).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return pdfinfo;
                }

                #region defined Token Library Path used
                string pkcsLibraryPath = null;
                string tsaClients = System.Configuration.ConfigurationManager.AppSettings.Get("tsaClient");
                string tsaAcc = System.Configuration.ConfigurationManager.AppSettings.Get("tsaAcc");
                string tsaPass = System.Configuration.ConfigurationManager.AppSettings.Get("tsaPass");

                ITSAClient tsaCli = new TSAClientBouncyCastle(tsaClients, tsaAcc, tsaPass);
                log.Info("Defined Which Token Library Used");
                // TokenType must equal one of five exact, case-sensitive strings. Each also serves
                // as the appSettings key for that token's PKCS#11 library path, and any other
                // value returns "201".
                if (TokenType == "ST3 Ace")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("ST3 Ace");
                }
                else if (TokenType == "GPKI")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("GPKI");
                }
                else if (TokenType == "ST3/GPKI")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("ST3/GPKI");
                }
                else if (TokenType == "SytaLio")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("SytaLio");
                }
                else if (TokenType == "SafeNet")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("SafeNet");
                }
                else
                {
                    pdfinfo.ErrCode = "201";
                    pdfinfo.ErrMsg = "token type not yet supported";
                    log.Error("ERROR Not In List :" + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                    return pdfinfo;
                }
                #endregion

                #region defined signature alogo
                // The scheme follows the certificate's own key, not the algorithm its issuer signed it with.
                AsymmetricKeyParameter certKey = DotNetUtilities.FromX509Certificate(new X509Certificate2(System.Convert.FromBase64String(certDetails.CertData))).GetPublicKey();
                // The key type of the certificate from the XML file decides the scheme. The
                // resulting algo string also steers chain building, verification and the output
                // format further down. Any key that is neither RSA nor EC returns "201".
                if (certKey is Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)
                {
                    algo = "RSA";
                    sigScheme = SignatureScheme.RSASSA_PKCS1_v1_5;
                    log.Info("Signing using RSA");
                }
                else if (certKey is Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters)
                {
                    algo = "EC";
                    sigScheme = SignatureScheme.ECC_PKCS1_v1_5;
                    log.Info("Signing using ECDSA");
                }
                else
                {
                    pdfinfo.ErrCode = "201";
                    pdfinfo.ErrMsg = "Signature Algorithm not yet supported";
                    log.Error("ERROR Signature Algorithm :" + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                    return pdfinfo;
                }
                #endregion

                #region Get Timestamp
                HashAlgorithm hashAlgorithm = HashAlgorithm.SHA256;
                string tmpFilePath = @"C:\Document\Document.txt";
                // When a CKA_ID is present the label is cleared, so the generator receives only
                // the ID in that case and the label otherwise.
                if (!string.IsNullOrEmpty(certDetails.CkaID))
                {
                    certDetails.CkaLabel = null;
                }

                #endregion

                // One generator serves every hash in the list and is disposed when the using block
                // ends, including when an exception leaves it.
                using (var pkcs7SignatureGenerator = new Pkcs7SignatureGenerator(pkcsLibraryPath, certDetails.TokenSerialNumber, certDetails.TokenLabel,
                    pin, certDetails.CkaLabel, certDetails.CkaID, hashAlgorithm, sigScheme, algo))
                {
                    Console.WriteLine(string.Format(
                    "Signing hash \"{0}\" using private key with ID \"{1}\" and label \"{2}\" stored on token with serial \"{3}\" and label \"{4}\"",
                    tmpFilePath,
                    certDetails.CkaID,
                    certDetails.CkaLabel,
                    certDetails.TokenSerialNumber,
                    certDetails.TokenLabel));
                    log.Info("pkcsLibraryPath : " + pkcsLibraryPath);
                    log.Info("TokenSerialNumber : " + certDetails.TokenSerialNumber);
                    // Only the PIN's length is logged.
                    log.Info("Length : " + pin.Length.ToString());
                    log.Info("CkaLabel : " + certDetails.CkaLabel);
                    log.Info("CkaID : " + certDetails.CkaID);
                    log.Info("hashAlgorithm : " + hashAlgorithm.ToString());
                    log.Info("sigScheme : " + sigScheme.ToString());

                    byte[] signingCertificate = pkcs7SignatureGenerator.GetSigningCertificate();

                    // The token's other certificates are only counted into the log; the chain
                    // below is built independently of them.
                    foreach (byte[] otherCertificate in pkcs7SignatureGenerator.GetAllCertificates())
                    {
                        log.Info("other certificate byte : " + otherCertificate.Length);
                    }
                    log.Info("Convert from byte[] to x509cert");
                    var x509Cert = new X509Certificate2(signingCertificate);
                    // Base64 DER SubjectPublicKeyInfo of the signing key. For EC it is appended to
                    // each signature in the output.
                    string ECkey = System.Convert.ToBase64String((SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.FromX509Certificate(x509Cert).GetPublicKey())).GetDerEncoded());
                    log.Info("ECPubKey >>> " + ECkey);
                    log.Info("Get Cert Chain");
                    IList<X509Certificate> chain = new List<X509Certificate>();
                    // EC signatures get only the signing certificate as their chain, while RSA
                    // signatures get whatever chain Windows builds.
                    if (algo == "EC")
                    {
                        chain.Add(DotNetUtilities.FromX509Certificate(x509Cert)); //EC and Sytalio means other cert no have certification path
                    }
                    else
                    {
                        // Revocation is not checked, URL retrieval gets zero seconds and an
                        // unknown root is accepted, so building does not wait on the network.
                        // Build's return value is ignored, and whatever elements it produced are
                        // copied into chain in order.
                        X509Chain x509Chain = new X509Chain
                        {
                            ChainPolicy =
                            {
                                RevocationMode = X509RevocationMode.NoCheck,
                                UrlRetrievalTimeout = TimeSpan.FromSeconds(0),
                                VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                            }
                        };
                        log.Info("build cert client into X509 Chain");
                        x509Chain.Build(x509Cert);
                        log.Info("done build cert");
                        int i = 0;
                        foreach (X509ChainElement x509ChainElement in x509Chain.ChainElements)
                        {
                            i++;
                            chain.Add(DotNetUtilities.FromX509Certificate(x509ChainElement.Certificate));
                        }
                        log.Info("x509ChainElement loop count :" + i.ToString());
                    }
                    // A null PDFList throws at Count below and ends in code 520.
                    var PdfList = hash.PDFList;
                    StatusInfo itemStatus = new StatusInfo();
                    Responses SigResponse = new Responses();
                    SigResponse.SignatureList = new List<ResponseListed>();
                    int count = 0;
                    log.Info("pdflist : " + PdfList.Count.ToString());
                    foreach (Listed Pdfitem in PdfList)
                    {
                        log.Info("itemToSignHash : " + Pdfitem.PdfHash);
                        // A new timestamp client is made for each hash. Its ErrMsg field carries
                        // the timestamp text rather than an error message, and TsToken carries the
                        // token.
                        GetTimeStampWSClient tsClient = new GetTimeStampWSClient();
                        StatusInfo timeStamp = tsClient.GetTimeStamp(Pdfitem.PdfHash);
                        log.Info("GetTimeStamp call status: " + timeStamp.ErrCode + " - " + timeStamp.ErrMsg + " - " + timeStamp.TsToken);
                        string oDate = timeStamp.ErrMsg;
                        // ParseExact throws unless the text matches the day-month-year, 24-hour
                        // pattern exactly. That exception aborts the whole batch with code 520,
                        // discarding entries already signed.
                        DateTime parsedDate = DateTime.ParseExact(oDate, "dd-MM-yyyy HH:mm:ss",
                            CultureInfo.InvariantCulture);
                        byte[] hashBytes = System.Convert.FromBase64String(Pdfitem.PdfHash);
                        string signatureData = null;
                        string sigTimestampToken = null;
                        #region real sign hash
                        // The parsed timestamp date is passed to the generator together with the
                        // hash, chain and signing certificate.
                        signStatus = SignHash(pkcs7SignatureGenerator, Pdfitem.PdfHash, signingCertificate, chain, parsedDate);
                        if (signStatus.ErrCode == "000")
                        {
                            StatusInfo result = new StatusInfo();
                            log.Info("Signing success, proceed to verify signature..");
                            // EC signatures are marked valid without verification, while RSA ones
                            // are checked against the same hash. A failed check keeps
                            // verifySignature's message or falls back to the default text.
                            if (algo == "EC")
                            {
                                result.isValid = true;
                            }
                            else
                            {
                                result = verifySignature(signStatus.SignedHash, Pdfitem.PdfHash);
                            }
                            if (result.isValid)
                            {
                                if (algo == "EC")
                                {
                                    itemStatus.ErrCode = "000";
                                    itemStatus.ErrMsg = "Signature is valid";
                                    log.Info("Signature : " + signStatus.SignedHash + "|" + ECkey + "|ECC");
                                    // EC output is the signature, the public key and the literal
                                    // ECC joined by pipes, then URL-encoded. Receivers must
                                    // URL-decode it and split on '|'.
                                    signatureData = System.Net.WebUtility.UrlEncode(signStatus.SignedHash + "|" + ECkey + "|ECC");
                                    sigTimestampToken = System.Net.WebUtility.UrlEncode(timeStamp.TsToken);
                                    log.Info(itemStatus.ErrCode + " - " + itemStatus.ErrMsg);
                                }
                                else
                                {
                                    itemStatus.ErrCode = "000";
                                    itemStatus.ErrMsg = "Signature is valid";
                                    // RSA output is just the base64 CMS blob, URL-encoded.
                                    signatureData = System.Net.WebUtility.UrlEncode(signStatus.SignedHash);
                                    sigTimestampToken = System.Net.WebUtility.UrlEncode(timeStamp.TsToken);
                                    log.Info(itemStatus.ErrCode + " - " + itemStatus.ErrMsg);
                                }

                            }
                            else
                            {
                                // On failure the entry keeps its error but drops the signature and
                                // token. Clearing timeStamp.ErrMsg is what empties SigTimestamp
                                // below.
                                itemStatus.ErrCode = "100";
                                itemStatus.ErrMsg = result.ErrMsg ?? "Verify Signature failed";
                                signatureData = null;
                                sigTimestampToken = null;
                                timeStamp.ErrMsg = null;
                                log.Info(itemStatus.ErrCode + " - " + itemStatus.ErrMsg);
                            }
                        }
                        else
                        {
                            itemStatus.ErrCode = "100";
                            itemStatus.ErrMsg = signStatus.ErrMsg;
                            signatureData = null;
                            sigTimestampToken = null;
                            timeStamp.ErrMsg = null;
                            log.Info(itemStatus.ErrCode + " - " + itemStatus.ErrMsg);
                        }
                        #endregion
                        // count always equals the list's length, so Insert behaves like Add and keeps
                        // the response order aligned with PdfList.
                        SigResponse.SignatureList.Insert(count, new ResponseListed
                        {
                            SigErrCode = itemStatus.ErrCode,
                            SigErrMsg = itemStatus.ErrMsg,
                            PdfRef = Pdfitem.PdfRef,
                            SignatureData = signatureData,
                            SigTimestamp = timeStamp.ErrMsg,
                            SigTimestampToken = sigTimestampToken
                        }
                    );
                        count += 1;
                    }
                    // Reported once every item has been processed, whatever the per-item results;
                    // callers must inspect each entry's SigErrCode.
                    desc = "Desktop Signing Success";
                    pdfinfo.ErrCode = "000";
                    pdfinfo.ErrMsg = desc;
                    pdfinfo.PDFList = SigResponse.SignatureList;
                    log.Info(desc);
                    log.Info("Signed Hash using Token : " + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg + " - List Count : " + pdfinfo.PDFList.Count.ToString());
                }
                log.Info("##### END Sign Hash using Token #####");
            }
            catch (Exception ex)
            {
                pdfinfo.ErrCode = (baseError + 20).ToString();
                pdfinfo.ErrMsg = ex.Message;
                log.Error("SignMsg() Exception : " + pdfinfo.ErrCode + " - " + ex);
            }

            return pdfinfo;
        }

        /// <summary>
        /// Signs one base64 hash through the shared generator. It returns the base64 result under
        /// "000", or "100" with the exception message, since decoding sits inside the try and
        /// nothing is rethrown.
        /// </summary>
        private StatusInfo SignHash(Pkcs7SignatureGenerator pkcs7SignatureGenerator, string hash, byte[] signingCertificate, IList<X509Certificate> chain, DateTime oDate)
        {
            StatusInfo pdfinfo = new StatusInfo();
            string signature = "";
            try
            {
                byte[] hashBytes = System.Convert.FromBase64String(hash);
                signature = System.Convert.ToBase64String(pkcs7SignatureGenerator.GenerateSignature(hashBytes, true, CertUtils.ToBouncyCastleObject(signingCertificate), chain, oDate));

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
        /// Base64 decoding happens before the try, so bad input throws to SignMsg, whose catch then
        /// ends the batch with 520.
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
                // Here lastCert serves only as the fallback key when a signer's certificate cannot
                // be matched.
                foreach (X509Certificate2 cert in signedCms.Certificates)
                {
                    lastCert = cert;
                }
                X509Certificate x509Cert = DotNetUtilities.FromX509Certificate(lastCert);
                CmsProcessableByteArray cmsByte = new CmsProcessableByteArray(pdfhashBytes);
                using (var signatureStream = new MemoryStream(signatureBytes))
                {
                    // The hash bytes are supplied as detached content, so the digest is recomputed
                    // over them.
                    CmsSignedData signedData = new CmsSignedData(cmsByte, signatureStream);
                    SignerInformationStore signers = signedData.GetSignerInfos();
                    log.Info("SignedContent : " + signedData.SignedContent);
                    var signer = signers.GetSigners().Cast<SignerInformation>().ToList();

                    // isValid is overwritten for each signer, so it reports the last one checked.
                    foreach (SignerInformation si in signer)
                    {
                        log.Info("GetContentDigest : " + si.IsCounterSignature);
                        // The signer's own certificate, wherever it stands among the chain's certificates.
                        X509Certificate signerCert = signedData.GetCertificates("Collection").GetMatches(si.SignerID).Cast<X509Certificate>().FirstOrDefault() ?? x509Cert;
                        if (si.Verify(signerCert.GetPublicKey()))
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

        /// <summary>
        /// Builds a PKIX path from the primary certificate to a trust anchor taken from the
        /// additional certificates, with revocation checking turned off.
        /// </summary>
        private static IEnumerable<X509Certificate> BuildCertificateChainBC(byte[] primary, IList<byte[]> additional)
        {
            PkixCertPathBuilderResult path = null;
            try
            {
                var parser = new X509CertificateParser();
                var builder = new PkixCertPathBuilder();
                var intermediateStore = new List<X509Certificate>();
                var anchors = new HashSet();
                log.Info("additional cert count : " + additional.Count);
                foreach (var addCert in additional)
                {
                    var addCertx509 = parser.ReadCertificate(addCert);

                    //if it is self-signed, consider it as root anchor
                    if (addCertx509.IssuerDN.Equivalent(addCertx509.SubjectDN))
                    {
                        log.Info("Root");
                        log.Info(addCertx509.IssuerDN.Equivalent(addCertx509.SubjectDN));
                        // A self-signed certificate becomes an anchor with no name constraints.
                        // Every other additional certificate goes to the intermediate store.
                        anchors.Add(new TrustAnchor(addCertx509, null));
                    }
                    else
                    {
                        log.Info("intermediateCerts");
                        intermediateStore.Add(addCertx509);
                        log.Info(addCertx509.IssuerDN);
                    }
                }

                var target = new X509CertStoreSelector();
                target.Certificate = parser.ReadCertificate(primary);
                // The target is also placed in the store searched by the builder, alongside the
                // intermediates.
                intermediateStore.Add(target.Certificate);
                var builderParams = new PkixBuilderParameters(anchors, target);
                builderParams.IsRevocationEnabled = false;
                var intermediateStoreParameters = new X509CollectionStoreParameters(intermediateStore);
                builderParams.AddStore(X509StoreFactory.Create("Certificate/Collection", intermediateStoreParameters));
                path = builder.Build(builderParams);
            }
            catch (Exception ex)
            {
                log.Error(ex);
            }
            // Returns the built path's certificates as BouncyCastle certificates.
            return path.CertPath.Certificates.Cast<X509Certificate>();
        }
    }
}
