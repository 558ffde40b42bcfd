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
        private int baseError = 500;
        private const int RESERVED_SPACE_SIGNATURE = 8192;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Entry point for hardware-token signing. A missing PIN or token type returns 500 before
        /// any token access, and any exception escaping SignMsg becomes 520.
        /// </summary>
        public PDFInfo SignPDF(RequestSign hash, string TokenType, string pinNumber)
        {
            int? errCode = baseError;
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
        /// Signs every hash in the request with the key on a PKCS#11 token and returns one entry
        /// per document, in request order. Codes come from baseError+10: 510 means revoked, 511
        /// expired and 512 not yet valid; 201 means an unsupported token or algorithm, and 520
        /// means an unexpected exception.
        /// </summary>
        public PDFInfo SignMsg(RequestSign hash, string TokenType, string pin)
        {
            StatusInfo singstatus = null;
            string desc = null;
            string algo = null;
            SignatureScheme sigScheme;
            PDFInfo pdfinfo = new PDFInfo();
            int? errCode = baseError + 10;
            try
            {
                log.Info("##### BEGIN to Sign Hash Using Token #####");
                string currentDir = System.IO.Directory.GetCurrentDirectory();
                CertXMLInfoHandler ctr = new CertXMLInfoHandler();
                string filename = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");
                // The certificate XML path is the current working directory joined directly to the
                // configured name, so the setting must carry its own leading separator.
                CertDetails certity = ctr.ReadCertXML(currentDir + filename);
                if (certity.ErrCode != "000")
                {
                    pdfinfo.ErrCode = certity.ErrCode;
                    pdfinfo.ErrMsg = certity.ErrMsg;
                    log.Error(certity.ErrCode + " - " + certity.ErrMsg);
                    return pdfinfo;
                }
                else if (certity.ErrCode == "000" && certity.CertStatus.CaseInsensitiveContains("Revoked"))
                {
                    pdfinfo.ErrCode = errCode.ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                    log.Error(certity.ErrCode + " - " + certity.ErrMsg);
                    return pdfinfo;
                }
                else if (certity.ErrCode == "000" && certity.CertStatus.CaseInsensitiveContains("Expired"))
                {
                    pdfinfo.ErrCode = (errCode + 1).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has expired";
                    log.Error(certity.ErrCode + " - " + certity.ErrMsg);
                    return pdfinfo;
                }
                else if (certity.ErrCode == "000" && certity.CertStatus.CaseInsensitiveContains("Invalid"))
                {
                    pdfinfo.ErrCode = (errCode + 2).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                    log.Error(certity.ErrCode + " - " + certity.ErrMsg);
                    return pdfinfo;
                }

                #region defined Token Library Path used
                string pkcsLibraryPath = null;
                string TOKEN_TYPE = TokenType;
                string tsaClients = System.Configuration.ConfigurationManager.AppSettings.Get("tsaClient");
                string tsaAcc = System.Configuration.ConfigurationManager.AppSettings.Get("tsaAcc");
                string tsaPass = System.Configuration.ConfigurationManager.AppSettings.Get("tsaPass");

                ITSAClient tsaCli = new TSAClientBouncyCastle(tsaClients, tsaAcc, tsaPass);
                log.Info("Defined Which Token Library Used");
                // Token types are matched exactly and case-sensitively. Each name is also the
                // appSettings key that holds its PKCS#11 library path.
                if (TOKEN_TYPE == "ST3 Ace")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("ST3 Ace");
                }
                else if (TOKEN_TYPE == "GPKI")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("GPKI");
                }
                else if (TOKEN_TYPE == "ST3/GPKI")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("ST3/GPKI");
                }
                else if (TOKEN_TYPE == "SytaLio")
                {
                    pkcsLibraryPath = System.Configuration.ConfigurationManager.AppSettings.Get("SytaLio");
                }
                else if (TOKEN_TYPE == "SafeNet")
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
                AsymmetricKeyParameter certKey = DotNetUtilities.FromX509Certificate(new X509Certificate2(System.Convert.FromBase64String(certity.CertData))).GetPublicKey();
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
                // When a key ID is known, the label is cleared so the key is looked up by ID
                // alone.
                if (!string.IsNullOrEmpty(certity.CkaID))
                {
                    certity.CkaLabel = null;
                }

                #endregion

                // The generator owns the token session; everything that uses it stays inside this
                // using block so that the session closes even when an item fails.
                using (var pkcs7SignatureGenerator = new Pkcs7SignatureGenerator(pkcsLibraryPath, certity.TokenSerialNumber, certity.TokenLabel,
                    pin, certity.CkaLabel, certity.CkaID, hashAlgorithm, sigScheme, algo))
                {
                    Console.WriteLine(string.Format(
                    "Signing hash \"{0}\" using private key with ID \"{1}\" and label \"{2}\" stored on token with serial \"{3}\" and label \"{4}\"",
                    tmpFilePath,
                    certity.CkaID,
                    certity.CkaLabel,
                    certity.TokenSerialNumber,
                    certity.TokenLabel));
                    log.Info("pkcsLibraryPath : " + pkcsLibraryPath);
                    log.Info("TokenSerialNumber : " + certity.TokenSerialNumber);
                    log.Info("Length : " + pin.Length.ToString());
                    log.Info("CkaLabel : " + certity.CkaLabel);
                    log.Info("CkaID : " + certity.CkaID);
                    log.Info("hashAlgorithm : " + hashAlgorithm.ToString());
                    log.Info("sigScheme : " + sigScheme.ToString());

                    byte[] signingCertificate = pkcs7SignatureGenerator.GetSigningCertificate();

                    foreach (byte[] otherCertificate in pkcs7SignatureGenerator.GetAllCertificates())
                    {
                        log.Info("other certificate byte : " + otherCertificate.Length);
                    }
                    log.Info("Convert from byte[] to x509cert");
                    var x509Cert = new X509Certificate2(signingCertificate);
                    string ECkey = System.Convert.ToBase64String((SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(DotNetUtilities.FromX509Certificate(x509Cert).GetPublicKey())).GetDerEncoded());
                    log.Info("ECPubKey >>> " + ECkey);
                    log.Info("Get Cert Chain");
                    IList<X509Certificate> chain = new List<X509Certificate>();
                    // An EC certificate is sent alone. RSA gets a chain built by the OS without
                    // revocation or network fetching, and an unknown root is allowed, so the chain
                    // can stop short of a root.
                    if (algo == "EC")
                    {
                        chain.Add(DotNetUtilities.FromX509Certificate(x509Cert)); //EC and Sytalio means other cert no have certification path
                    }
                    else
                    {
                        X509Chain chain2 = new X509Chain
                        {
                            ChainPolicy =
                            {
                                RevocationMode = X509RevocationMode.NoCheck,
                                UrlRetrievalTimeout = TimeSpan.FromSeconds(0),
                                VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                            }
                        };
                        log.Info("build cert client into X509 Chain");
                        chain2.Build(x509Cert);
                        log.Info("done build cert");
                        int i = 0;
                        foreach (X509ChainElement x509ChainElement in chain2.ChainElements)
                        {
                            i++;
                            chain.Add(DotNetUtilities.FromX509Certificate(x509ChainElement.Certificate));
                        }
                        log.Info("x509ChainElement loop count :" + i.ToString());
                    }
                    var PdfList = hash.PDFList;
                    StatusInfo singstatusinfo = new StatusInfo();
                    Responses SigResponse = new Responses();
                    SigResponse.SignatureList = new List<ResponseListed>();
                    int ct = 0;
                    log.Info("pdflist : " + PdfList.Count.ToString());
                    foreach (Listed Pdfitem in PdfList)
                    {
                        log.Info("itemToSignHash : " + Pdfitem.PdfHash);
                        // Each document gets its own timestamp request. The timestamp date is
                        // carried in ErrMsg as "dd-MM-yyyy HH:mm:ss", for example "05-03-2024
                        // 14:07:09". If that text is missing or malformed, ParseExact throws, and
                        // the whole batch fails with 520.
                        GetTimeStampWSClient TSSclient = new GetTimeStampWSClient();
                        StatusInfo singleResult = TSSclient.GetTimeStamp(Pdfitem.PdfHash);
                        log.Info("GetTimeStamp call status: " + singleResult.ErrCode + " - " + singleResult.ErrMsg + " - " + singleResult.TsToken);
                        string oDate = singleResult.ErrMsg;
                        DateTime parsedDate = DateTime.ParseExact(oDate, "dd-MM-yyyy HH:mm:ss",
                            CultureInfo.InvariantCulture);
                        byte[] hashBytes = System.Convert.FromBase64String(Pdfitem.PdfHash);
                        string responseData = null;
                        string responseData2 = null;
                        #region real sign hash
                        singstatus = SignHash(pkcs7SignatureGenerator, Pdfitem.PdfHash, signingCertificate, chain, parsedDate);
                        if (singstatus.ErrCode == "000")
                        {
                            StatusInfo result = new StatusInfo();
                            log.Info("Signing success, proceed to verify signature..");
                            // EC signatures are marked valid without being checked; only RSA
                            // output goes through verifySignature.
                            if (algo == "EC")
                            {
                                result.isValid = true;
                            }
                            else
                            {
                                result = verifySignature(singstatus.SignedHash, Pdfitem.PdfHash);
                            }
                            if (result.isValid)
                            {
                                if (algo == "EC")
                                {
                                    singstatusinfo.ErrCode = "000";
                                    singstatusinfo.ErrMsg = "Signature is valid";
                                    log.Info("Signature : " + singstatus.SignedHash + "|" + ECkey + "|ECC");
                                    // EC results append the base64 DER public key and a "|ECC" tag
                                    // after the signature, separated by pipes. The whole string is
                                    // URL-encoded, so "|" becomes "%7C".
                                    responseData = System.Net.WebUtility.UrlEncode(singstatus.SignedHash + "|" + ECkey + "|ECC");
                                    responseData2 = System.Net.WebUtility.UrlEncode(singleResult.TsToken);
                                    log.Info(singstatusinfo.ErrCode + " - " + singstatusinfo.ErrMsg);
                                }
                                else
                                {
                                    singstatusinfo.ErrCode = "000";
                                    singstatusinfo.ErrMsg = "Signature is valid";
                                    responseData = System.Net.WebUtility.UrlEncode(singstatus.SignedHash);
                                    responseData2 = System.Net.WebUtility.UrlEncode(singleResult.TsToken);
                                    log.Info(singstatusinfo.ErrCode + " - " + singstatusinfo.ErrMsg);
                                }

                            }
                            else
                            {
                                singstatusinfo.ErrCode = "100";
                                singstatusinfo.ErrMsg = result.ErrMsg ?? "Verify Signature failed";
                                responseData = null;
                                responseData2 = null;
                                // On failure, the timestamp text is cleared so that the entry
                                // carries no SigTimestamp.
                                singleResult.ErrMsg = null;
                                log.Info(singstatusinfo.ErrCode + " - " + singstatusinfo.ErrMsg);
                            }
                        }
                        else
                        {
                            singstatusinfo.ErrCode = "100";
                            singstatusinfo.ErrMsg = singstatus.ErrMsg;
                            responseData = null;
                            responseData2 = null;
                            singleResult.ErrMsg = null;
                            log.Info(singstatusinfo.ErrCode + " - " + singstatusinfo.ErrMsg);
                        }
                        #endregion
                        // ct always equals the current count, so Insert behaves like Add and keeps
                        // the response order aligned with PdfList.
                        SigResponse.SignatureList.Insert(ct, new ResponseListed
                        {
                            SigErrCode = singstatusinfo.ErrCode,
                            SigErrMsg = singstatusinfo.ErrMsg,
                            PdfRef = Pdfitem.PdfRef,
                            SignatureData = responseData,
                            SigTimestamp = singleResult.ErrMsg,
                            SigTimestampToken = responseData2
                        }
                    );
                        ct += 1;
                    }
                    // Overall success is reported even when individual documents failed; callers
                    // must check SigErrCode on each entry.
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
        /// Wraps the token signer for one hash. Exceptions become "100" with the message, so one
        /// bad document does not stop the loop.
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

        public StatusInfo verifySignature(string signature, string pdfhash)
        {
            StatusInfo stts = new StatusInfo();
            byte[] signatureBytes = Convert.FromBase64String(signature);
            byte[] pdfhashBytes = Convert.FromBase64String(pdfhash);
            X509Certificate2 cert2 = null;
            try
            {
                System.Security.Cryptography.Pkcs.SignedCms signedCms = new System.Security.Cryptography.Pkcs.SignedCms();
                signedCms.Decode(signatureBytes);
                foreach (X509Certificate2 cert in signedCms.Certificates)
                {
                    cert2 = cert;
                }
                X509Certificate x509Cert = DotNetUtilities.FromX509Certificate(cert2);
                CmsProcessableByteArray cmsByte = new CmsProcessableByteArray(pdfhashBytes);
                using (var bais = new MemoryStream(signatureBytes))
                {
                    CmsSignedData signedData = new CmsSignedData(cmsByte, bais);
                    SignerInformationStore signers = signedData.GetSignerInfos();
                    log.Info("SignedContent : " + signedData.SignedContent);
                    var signer = signers.GetSigners().Cast<SignerInformation>().ToList();

                    foreach (SignerInformation si in signer)
                    {
                        log.Info("GetContentDigest : " + si.IsCounterSignature);
                        // The signer's own certificate, wherever it stands among the chain's certificates.
                        X509Certificate signerCert = signedData.GetCertificates("Collection").GetMatches(si.SignerID).Cast<X509Certificate>().FirstOrDefault() ?? x509Cert;
                        if (si.Verify(signerCert.GetPublicKey()))
                        {
                            stts.isValid = true;
                        }
                        else
                        {
                            stts.isValid = false;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                stts.ErrCode = "100";
                stts.ErrMsg = "Verify Signature failed";
                log.Error(ex);
            }
            return stts;
        }

        /// <summary>
        /// Builds a PKIX path from the signing certificate, using self-signed extras as trust
        /// anchors and the rest, plus the target itself, as intermediates. Revocation is not
        /// checked. If building fails, the error is logged and path stays null, so the return line
        /// throws a NullReferenceException.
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
            return path.CertPath.Certificates.Cast<X509Certificate>();
        }
    }
}
