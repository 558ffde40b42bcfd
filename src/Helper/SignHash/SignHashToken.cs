/*
 * Signs a batch of PDF hashes with a private key held on a PKCS#11 token. SignPDF checks the PIN
 * and token type, then SignMsg loads the signer certificate details from an XML file and refuses
 * revoked, expired or not-yet-valid certificates. It maps the token type to a PKCS#11 library path
 * from app settings, logs in on the first slot, and finds the one private key matching the
 * certificate's key type. Each hash then gets a timestamp lookup, a token signature via SignHash
 * and a check against the certificate's public key via verifySignature. Per-item outcomes fill the
 * returned list.
 */
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Net.Pkcs11Interop;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using DranoTec.Handler;
using X509Certificate2 = System.Security.Cryptography.X509Certificates.X509Certificate2;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace DranoTec.Helper.SignHash
{
    public class SignHashToken
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Base for this class's own codes: 500 for missing parameters, 510 to 514 for certificate,
        /// token and key refusals, and 520 for exceptions.
        /// </summary>
        private int baseError = 500; //not valid error code, pin & token error
        private const int RESERVED_SPACE_SIGNATURE = 8192;

        public PDFInfo SignPDF(RequestSign hash, string tokenType, string pinNumber)
        {
            int currErrCnt = baseError;
            // Only the PIN and token type are checked; the request is not, so a null request fails
            // later inside SignMsg and comes back as 520.
            bool result = ValidateParameter(hash, tokenType, pinNumber);
            PDFInfo PDF = new PDFInfo();
            if (!result)
            {
                PDF.ErrCode = currErrCnt.ToString();
                PDF.ErrMsg = "missing required parameter";

                log.Error("ERROR Validate Parameter :" + PDF.ErrCode + " - " + PDF.ErrMsg);
                return PDF;
            }

            try
            {
                // SignMsg already turns its own exceptions into 520, the same code this catch
                // uses.
                PDF = SignMsg(hash, tokenType, pinNumber);
            }
            catch (Exception ex)
            {
                PDF.ErrCode = (baseError + 20).ToString();
                PDF.ErrMsg = ex.Message;

                log.Info("SignPDF Exception : " + ex + " - " + PDF.ErrCode + " - " + PDF.ErrMsg);
            }
            return PDF;
        }

        /// <summary>
        /// Returns false when the PIN or token type is null or empty; the request argument is not
        /// inspected.
        /// </summary>
        public bool ValidateParameter(RequestSign Hash64, string tokenType, string pinNumber)
        {
            log.Info("Validate Parameter : Hash64 & pinNumber");

            if (string.IsNullOrEmpty(pinNumber))
            {
                return false;
            }
            if (string.IsNullOrEmpty(tokenType))
            {
                return false;
            }
            return true;
        }

        public PDFInfo SignMsg(RequestSign hash, string tokenType, string pin)
        {
            StatusInfo signStatus = null;
            string signedHash = null;

            PDFInfo objPDF = new PDFInfo();
            // Token-stage refusals count up from 510; the +1 to +4 offsets below each mark a
            // distinct refusal.
            int currErrCnt = baseError + 10; //token error

            try
            {
                log.Info("##### BEGIN to Sign Hash Using Token #####");

                string curpath = Directory.GetCurrentDirectory();
                CertXMLInfoHandler handlerdefault = new CertXMLInfoHandler();
                string fileNameDefault = ConfigurationManager.AppSettings.Get("CertData");
                // The file name from the CertData setting is appended directly to the working
                // directory; any reader code other than "000" is passed back unchanged.
                CertDetails certDetails = handlerdefault.ReadCertXML(curpath + fileNameDefault);
                if (certDetails.ErrCode != "000")
                {
                    objPDF.ErrCode = certDetails.ErrCode;
                    objPDF.ErrMsg = certDetails.ErrMsg;

                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);

                    return objPDF; //invalid certificate. return directly
                }

                // The status text is tested for Revoked, Expired and Invalid in that order, so the
                // first word found decides among 510, 511 and 512. The ErrCode test is always true
                // here, because non-"000" results have already returned.
                if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Revoked", StringComparison.CurrentCultureIgnoreCase))
                {
                    objPDF.ErrCode = currErrCnt.ToString();
                    objPDF.ErrMsg = "Cannot do Signing, The certificate has been revoked";

                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);

                    return objPDF;
                }
                if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Expired", StringComparison.CurrentCultureIgnoreCase))
                {
                    objPDF.ErrCode = (currErrCnt + 1).ToString();
                    objPDF.ErrMsg = "Cannot do Signing, The certificate has expired";

                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);

                    return objPDF;
                }
                if (certDetails.ErrCode == "000" && certDetails.CertStatus.CaseInsensitiveContains("Invalid", StringComparison.CurrentCultureIgnoreCase))
                {
                    objPDF.ErrCode = (currErrCnt + 2).ToString();
                    objPDF.ErrMsg = "Cannot do Signing, The certificate is not yet valid";


                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);

                    return objPDF;
                }

                string pkcsLibrary = null;
                string TSAClient = ConfigurationManager.AppSettings.Get("tsaClient");
                string TSAAccount = ConfigurationManager.AppSettings.Get("tsaAcc");
                string TSAPassword = ConfigurationManager.AppSettings.Get("tsaPass");

                ITSAClient objTSA = new TSAClientBouncyCastle(TSAClient, TSAAccount, TSAPassword);

                log.Info("Defined Which Token Library Used");


                // The token type must match one of five names exactly, including case. The same
                // string is the app-settings key holding that token's PKCS#11 library path.
                // Anything else returns 513.
                if (tokenType == "ST3 Ace")
                {
                    pkcsLibrary = ConfigurationManager.AppSettings.Get("ST3 Ace");
                }
                else if (tokenType == "GPKI")
                {
                    pkcsLibrary = ConfigurationManager.AppSettings.Get("GPKI");
                }
                else if (tokenType == "ST3/GPKI")
                {
                    pkcsLibrary = ConfigurationManager.AppSettings.Get("ST3/GPKI");
                }
                else if (tokenType == "SytaLio")
                {
                    pkcsLibrary = ConfigurationManager.AppSettings.Get("SytaLio");
                }
                else if (tokenType == "SafeNet")
                {
                    pkcsLibrary = ConfigurationManager.AppSettings.Get("SafeNet");
                }
                else
                {
                    objPDF.ErrCode = (currErrCnt + 3).ToString();
                    objPDF.ErrMsg = "Token type not yet supported";
                    log.Error("ERROR Token Not Found :" + objPDF.ErrCode + " - " + objPDF.ErrMsg);
                    return objPDF;
                }

                // Create factory used for object creation
                using (Pkcs11 pkcs11 = new Pkcs11(pkcsLibrary, AppType.MultiThreaded))
                {
                    // Open PKCS#11 session
                    Slot slot = pkcs11.GetSlotList(SlotsType.WithOrWithoutTokenPresent)[0];
                    // The first slot listed is used, whether or not a token is present; an empty
                    // slot list or a rejected PIN throws and ends as 520.
                    using (Session session = slot.OpenSession(SessionType.ReadWrite))
                    {
                        // Login as normal user
                        session.Login(CKU.CKU_USER, pin);

                        log.Info("GetSessionInfo : " + session.GetSessionInfo().SessionFlags);
                        log.Info("GetSessionInfoSlotId : " + session.GetSessionInfo().SlotId);
                        log.Info("GetSessionInfoState : " + session.GetSessionInfo().State);
                        log.Info("pkcsLibraryPath : " + pkcsLibrary);
                        log.Info("TokenSerialNumber : " + certDetails.TokenSerialNumber);
                        log.Info("Length : " + pin.Length.ToString());
                        log.Info("CkaLabel : " + certDetails.CkaLabel);
                        log.Info("CkaID : " + certDetails.CkaID);

                        // The certificate is decoded from Base-64 and converted to BouncyCastle
                        // form; its public key decides the key type searched for and later
                        // verifies each signature.
                        X509Certificate certificate = DotNetUtilities.FromX509Certificate(new X509Certificate2(System.Convert.FromBase64String(certDetails.CertData)));
                        AsymmetricKeyParameter pubKey = certificate.GetPublicKey();

                        // Private keys are searched only by class and key type: EC when the
                        // certificate key is EC, otherwise RSA. The label and ID logged above are
                        // not part of the search.
                        List<ObjectAttribute> searchTemplate = new List<ObjectAttribute>();
                        searchTemplate.Add(new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY));
                        searchTemplate.Add(new ObjectAttribute(CKA.CKA_KEY_TYPE, pubKey is ECPublicKeyParameters ? CKK.CKK_EC : CKK.CKK_RSA));
                        List<ObjectHandle> foundPrivateKeys = session.FindAllObjects(searchTemplate);

                        log.Info("foundPrivateKeys.Count : " + foundPrivateKeys.Count);

                        // Exactly one match is required; zero keys or several keys of that type
                        // both give 514, since nothing else narrows the search.
                        if (foundPrivateKeys == null || foundPrivateKeys.Count != 1)
                        {
                            objPDF.ErrCode = (currErrCnt + 4).ToString();
                            objPDF.ErrMsg = "Unable to find/identify private key";
                            log.Error(objPDF.ErrCode + " - " + objPDF.ErrMsg);
                            return objPDF;
                        }
                        ObjectHandle privateKeyHandle = foundPrivateKeys[0];

                        // This name only steers SignHash's mechanism choice; the algorithm name
                        // used for verifying comes back from SignHash.
                        string sig_algo = pubKey is ECPublicKeyParameters ? "ECDSA" : "RSA";
                        string PvtKeyAlgo = null;

                        string respStatus = null;

                        string userId = hash.UserId;
                        List<Listed> listhash = hash.PDFList;
                        StatusInfo statusHash = new StatusInfo();

                        Responses resp = new Responses();
                        resp.SignatureList = new List<ResponseListed>();
                        // count always equals the number of entries already added, so
                        // Insert(count, …) appends and results keep the input order.
                        int count = 0;

                        //Loop Set Of PDF Hash
                        foreach (Listed itemToSignHash in listhash)
                        {
                            log.Info("itemToSignHash : " + itemToSignHash.PdfHash);
                            byte[] signature = null;
                            Mechanism mechanisms = null;

                            GetTimeStampWSClient getTS = new GetTimeStampWSClient();
                            // A timestamp is requested for every hash before signing. On success
                            // its ErrMsg carries the value returned as SigTimestamp; otherwise it
                            // is set to null.
                            StatusInfo tsStatus = getTS.GetTimeStamp(itemToSignHash.PdfHash); //get timestamp
                            log.Info("GetTimeStamp call status: " + tsStatus.ErrCode + " => " + tsStatus.ErrMsg);
                            if (tsStatus.ErrCode != "000")
                            {
                                tsStatus.ErrMsg = null;
                            }

                            // Each hash is signed separately in the same logged-in session, so one
                            // failure only affects its own entry.
                            signStatus = SignHash(session, mechanisms, privateKeyHandle, sig_algo, itemToSignHash); //send bulk to sign by loop

                            if (signStatus.ErrCode == "000")
                            {
                                PvtKeyAlgo = signStatus.PvtKeyAlgo;
                                signature = Convert.FromBase64String(signStatus.SignedHash);

                                // Verification gets the algorithm name and the exact bytes
                                // SignHash gave the token, so for RSA it checks the DigestInfo
                                // encoding rather than the bare hash.
                                statusHash = verifySignature(signStatus.sig_algo, pubKey, signStatus.hash_byte, signature); //validate signature

                                if (statusHash.isValid)
                                {
                                    statusHash.ErrCode = "000";
                                    statusHash.ErrMsg = "Signature is valid";
                                }
                                else
                                {
                                    statusHash.ErrCode = "100";
                                    // If verifySignature threw, its exception message is kept; a
                                    // plain mismatch carries no message and gets the default text.
                                    statusHash.ErrMsg = statusHash.ErrMsg ?? "Verify Signature failed"; //invalid signature
                                    signStatus.SignedHash = null;
                                    tsStatus.ErrMsg = null;
                                }
                            }
                            else
                            {
                                // A failed item reports "100" and drops its signature and
                                // timestamp, but the loop continues with the next hash.
                                statusHash.ErrCode = "100";
                                statusHash.ErrMsg = signStatus.ErrMsg; // signing failed
                                signStatus.SignedHash = null;
                                tsStatus.ErrMsg = null;
                            }

                            resp.SignatureList.Insert(count, new ResponseListed()
                            {
                                SigErrCode = statusHash.ErrCode,
                                SigErrMsg = statusHash.ErrMsg,
                                PdfRef = itemToSignHash.PdfRef,
                                SignatureData = signStatus.SignedHash,
                                SigTimestamp = tsStatus.ErrMsg
                            });

                            count++;
                        } //end Set Of PDF Hash loop

                        // The batch reports "000" whenever the loop finishes, even if every item
                        // failed, so callers must read each SigErrCode. PvtKeyAlgo comes from the
                        // last item that signed, or is null if none did or the list was empty.
                        respStatus = "Desktop Signing Success";

                        objPDF.ErrCode = "000";
                        objPDF.ErrMsg = respStatus;
                        objPDF.PvtKeyAlgo = PvtKeyAlgo;
                        objPDF.PDFList = resp.SignatureList;

                        log.Info(respStatus);
                        log.Info("Signed Hash using Softcert : " + objPDF.ErrCode + " - " + objPDF.ErrMsg + " - List Count : " + objPDF.PDFList.Count);
                    } //END SESSION
                }

                log.Info("##### END Sign Hash using Token #####");

            }
            catch (Exception ex)
            {
                // Exceptions anywhere above, including library loading, login or a null request,
                // become 520 with the exception message.
                objPDF.ErrCode = (baseError + 20).ToString();
                objPDF.ErrMsg = ex.Message;

                log.Error("SignMsg() Exception : " + objPDF.ErrCode + " - " + ex);
            } // catch ending

            return objPDF;
        }

        /// <summary>
        /// Signs one Base-64 hash on the token and returns the signature as Base-64, together with
        /// the algorithm name and the exact bytes signed, so the caller can verify them. Decode or
        /// signing errors return "100" with the message.
        /// </summary>
        private StatusInfo SignHash(Session session, Mechanism mechanisms, ObjectHandle privateKeyHandle, string algo, Listed pdfhash)
        {
            StatusInfo objStatus = new StatusInfo();
            string signedHash = "";
            string PvtKeyAlgo = null;
            string sig_algo = null;
            byte[] hash_byte = null;

            try
            {
                // ECDSA is tested first; the caller only ever passes "ECDSA" or "RSA".
                if (algo.CaseInsensitiveContains("ECDSA", StringComparison.CurrentCultureIgnoreCase)) //ECDSA
                { 
                    sig_algo = "NONEwithECDSA";
                    PvtKeyAlgo = "EC"; //public key

                    // CKM_ECDSA treats its input as a finished digest, so the decoded hash goes to
                    // the token unchanged.
                    hash_byte = Convert.FromBase64String(pdfhash.PdfHash);

                    mechanisms = new Mechanism(CKM.CKM_ECDSA); //ECDSA
                    log.Info("Signature Algorithm : " + sig_algo);
                }
                else if (algo.CaseInsensitiveContains("RSA", StringComparison.CurrentCultureIgnoreCase)) //RSA
                {
                    sig_algo = "NONEwithRSA";
                    PvtKeyAlgo = "RSA"; //public key

                    // CKM_RSA_PKCS only pads, so the hash is first wrapped in a DER DigestInfo.
                    // The DigestInfo is always tagged SHA-256, whatever the length of the decoded
                    // hash.
                    hash_byte = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), Convert.FromBase64String(pdfhash.PdfHash)).ToAsn1Object().GetEncoded();

                    mechanisms = new Mechanism(CKM.CKM_RSA_PKCS); //RSA PKCS v1.5
                    log.Info("Signature Algorithm : " + sig_algo);
                }
                signedHash = Convert.ToBase64String(session.Sign(mechanisms, privateKeyHandle, hash_byte));
                objStatus.ErrCode = "000";
                objStatus.SignedHash = signedHash;
                objStatus.PvtKeyAlgo = PvtKeyAlgo;
                objStatus.sig_algo = sig_algo;
                objStatus.hash_byte = hash_byte;
            }
            catch (Exception ex)
            {
                objStatus.ErrCode = "100";
                objStatus.ErrMsg = ex.Message;

                log.Error("Exception : " + ex);
            }
            return objStatus;
        }

        /// <summary>
        /// Checks a token signature against the certificate's public key using BouncyCastle
        /// NONEwith… signers, which take the prepared bytes without hashing again. On success only
        /// isValid is set and ErrCode stays null; an exception gives "100" with isValid false.
        /// </summary>
        private StatusInfo verifySignature(string sig_algo, AsymmetricKeyParameter pubKey, byte[] hash_byte, byte[] signature)
        {
            StatusInfo statusInfo = new StatusInfo();

            try
            {
                if (sig_algo == "NONEwithECDSA")
                {
                    // The token answers r || s; the verifier takes ECDSA-Sig-Value ::= SEQUENCE { r INTEGER, s INTEGER }.
                    int half = signature.Length / 2;
                    // Example: a 64-byte P-256 answer splits at 32, giving r from bytes 0 to 31
                    // and s from bytes 32 to 63, each read as a positive integer.
                    signature = new DerSequence(new DerInteger(new BigInteger(1, signature, 0, half)), new DerInteger(new BigInteger(1, signature, half, half))).GetDerEncoded();
                }
                // NONEwithRSA checks the PKCS#1 v1.5 padding around the DigestInfo bytes;
                // NONEwithECDSA checks r and s against the raw hash.
                ISigner verifier = SignerUtilities.GetSigner(sig_algo);
                verifier.Init(false, pubKey);
                verifier.BlockUpdate(hash_byte, 0, hash_byte.Length);
                bool isValid = verifier.VerifySignature(signature);

                statusInfo.isValid = isValid;
            }
            catch (Exception ex)
            {
                statusInfo.ErrCode = "100";
                statusInfo.ErrMsg = ex.Message;
                log.Error("Exception : " + ex);
            }
            return statusInfo;
        }
    }
}
