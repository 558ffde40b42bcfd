/*
 * Signs a batch of base64 digests with a private key held in a PKCS#12 file, checks each signature
 * against the configured certificate's public key, and returns the signatures with timestamps.
 * SignPDF checks that a PIN and key-store path were given. SignMsg then reloads the configured
 * certificate, refuses revoked, expired or not-yet-valid ones, opens the key store with the PIN,
 * and picks the first private-key alias. For every item it asks a timestamp service for a
 * timestamp, signs through signed_hash, and confirms through verifySignature, collecting one
 * ResponseListed per item. Error codes are offsets from baseError.
 */
namespace DranoTec.Helper.SignHash
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;

    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using iTextSharp.text.pdf.security;
    using log4net;

    using DranoTec.Handler;

    using Org.BouncyCastle.Asn1;
    using Org.BouncyCastle.Asn1.Nist;
    using Org.BouncyCastle.Asn1.X509;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Pkcs;
    using Org.BouncyCastle.Security;
    using Org.BouncyCastle.X509;

    public class SignHashSoftCert
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int RESERVED_SPACE_SIGNATURE = 8192;

        /// <summary>
        /// Base for this class's error codes: 550 missing parameter, 560 revoked, 561 expired, 562
        /// not yet valid, 570 exception.
        /// </summary>
        private int baseError = 550;

        /// <summary>
        /// Returns 550 without touching the key store when validation fails. Otherwise it returns
        /// SignMsg's result, which already turns its own failures into 570, the same code this
        /// catch uses.
        /// </summary>
        public PDFInfo SignPDF(RequestSign hash, string pinNumber, string KeyStore)
        {
            int error_base = this.baseError;

            bool isValid = this.ValidateParameter(hash, pinNumber, KeyStore);

            PDFInfo PDFInfo = new PDFInfo();

            if (!isValid)
            {
                PDFInfo.ErrCode = error_base.ToString();
                PDFInfo.ErrMsg = "missing required parameter";

                log.Error("ERROR Validate Parameter :" + PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                return PDFInfo;
            }

            try
            {
                PDFInfo = SignMsg(hash, pinNumber, KeyStore);
            }
            catch (Exception ex)
            {
                log.Info("Error to Sign PDF : " + ex.Message);

                PDFInfo.ErrCode = (baseError + 20).ToString();
                PDFInfo.ErrMsg = ex.Message;
            }

            return PDFInfo;
        }

        /// <summary>
        /// Only the PIN and key-store path are checked. A null request or PDF list fails later
        /// inside SignMsg's try and comes back as 570.
        /// </summary>
        public bool ValidateParameter(RequestSign hash, string pinNumber, string KeyStore)
        {
            log.Info("Validate Parameter : " + "Hash64, KeyStore & pinNumber");

            if (string.IsNullOrEmpty(pinNumber)) { return false; }

            if (string.IsNullOrEmpty(KeyStore)) { return false; }

            return true;
        }

        /// <summary>
        /// Reports overall 000 once any item has been processed, while each item's own outcome sits
        /// in its SigErrCode. With an empty PDF list the loop never runs, and PDFInfo returns with
        /// neither ErrCode nor ErrMsg set.
        /// </summary>
        public PDFInfo SignMsg(RequestSign hash, string pin, string KeyStore)
        {
            StatusInfo signedHash = null;

            string error_msg = null;

            PDFInfo PDFInfo = new PDFInfo();

            // 560; the three status checks below use 560, 561 and 562.
            int certUnusable = this.baseError + 10;

            try
            {
                string RootPath = Directory.GetCurrentDirectory();

                CertXMLInfoHandler certHandler = new CertXMLInfoHandler();

                string CertData = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");

                string softCertType = System.Configuration.ConfigurationManager.AppSettings.Get("softCertType");

                // The certificate record is reloaded here, independent of what the caller read,
                // and the status checks below use this copy.
                CertDetails cert = certHandler.ReadCertXML(RootPath + CertData);

                if (cert.ErrCode != "000")
                {
                    PDFInfo.ErrCode = cert.ErrCode;
                    PDFInfo.ErrMsg = cert.ErrMsg;

                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                    return PDFInfo;
                }

                // Statuses are checked in the order revoked, expired, invalid, as case-insensitive
                // substrings, so a status text holding several of these words reports the first
                // one. The ErrCode test always holds at this point, because of the return above.
                if (cert.ErrCode == "000" && cert.CertStatus.CaseInsensitiveContains("Revoked", StringComparison.CurrentCultureIgnoreCase))
                {
                    PDFInfo.ErrCode = certUnusable.ToString();

                    PDFInfo.ErrMsg = "Cannot do Signing, The certificate has revoked";

                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                    return PDFInfo;
                }

                if (cert.ErrCode == "000" && cert.CertStatus.CaseInsensitiveContains("Expired", StringComparison.CurrentCultureIgnoreCase))
                {
                    PDFInfo.ErrCode = (certUnusable + 1).ToString();

                    PDFInfo.ErrMsg = "Cannot do Signing, The certificate has expired";

                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                    return PDFInfo;
                }

                if (cert.ErrCode == "000" && cert.CertStatus.CaseInsensitiveContains("Invalid", StringComparison.CurrentCultureIgnoreCase))
                {
                    PDFInfo.ErrCode = (certUnusable + 2).ToString();

                    PDFInfo.ErrMsg = "Cannot do Signing, The certificate is not yet valid";

                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                    return PDFInfo;
                }

                Pkcs12Store pk12;
                
                // The PIN doubles as the PKCS#12 password; a wrong PIN or an unreadable file
                // throws and is reported as 570. The file stream closes as soon as the store is
                // loaded.
                using (FileStream stream = new FileStream(KeyStore, FileMode.Open, FileAccess.Read))
                {
                    pk12 = new Pkcs12Store(stream, pin.ToCharArray());
                }

                string keyAlias = "";

                // Takes the first alias, in the store's enumeration order, that is a key entry
                // holding a private key.
                foreach (string n in pk12.Aliases)
                {
                    if (pk12.IsKeyEntry(n) && pk12.GetKey(n).Key.IsPrivate)
                    {
                        keyAlias = n;

                        break;
                    }
                }

                AsymmetricKeyEntry pk = pk12.GetKey(keyAlias);

                // The verification key comes from the configured certificate's base64 CertData,
                // not from the key store. A signature therefore verifies only if the store's
                // private key pairs with that certificate.
                Org.BouncyCastle.X509.X509Certificate x509 = DotNetUtilities.FromX509Certificate(new X509Certificate2(Convert.FromBase64String(cert.CertData)));

                AsymmetricKeyParameter pubKey = x509.GetPublicKey();

                // Any public key that is not an EC key is treated as RSA. This label decides how
                // signed_hash and verifySignature prepare the digest.
                string signAlgo = pubKey is Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters ? "EC" : "RSA";

                string pvtKeyAlgo = null;

                string tsaURL = System.Configuration.ConfigurationManager.AppSettings.Get("tsaClient");

                string tsaUser = System.Configuration.ConfigurationManager.AppSettings.Get("tsaAcc");

                string tsaPass = System.Configuration.ConfigurationManager.AppSettings.Get("tsaPass");

                string EfsID = hash.UserId;

                List<Listed> AddHashList = hash.PDFList;

                Responses responseList = new Responses();

                responseList.SignatureList = new List<ResponseListed>();

                StatusInfo sigStatus = new StatusInfo();

                // Inserting at i, which always equals the current count, appends, so responses
                // keep the order of the request.
                int i = 0;

                foreach (var item in AddHashList)
                {
                    log.Info("itemToSignHash : " + item.PdfHash);

                    GetTimeStampWSClient WSClient = new GetTimeStampWSClient();

                    // The timestamp's text travels in ErrMsg, which is copied into SigTimestamp.
                    // On a failed call it is nulled, so the item gets no timestamp.
                    StatusInfo timeStamp = WSClient.GetTimeStamp(item.PdfHash); // call api

                    log.Info("GetTimeStamp call status: " + timeStamp.ErrCode + "-" + timeStamp.ErrMsg);

                    if (timeStamp.ErrCode != "000")
                    {
                        timeStamp.ErrMsg = null;
                    }

                    signedHash = this.signed_hash(item.PdfHash, pk, signAlgo);

                    if (signedHash.ErrCode == "000")
                    {
                        // verifySignature returns a fresh StatusInfo, replacing the previous
                        // item's. Its PvtKeyAlgo becomes the key algorithm reported for the batch.
                        sigStatus = this.verifySignature(signedHash.SignedHash, signAlgo, item, pubKey);

                        pvtKeyAlgo = sigStatus.PvtKeyAlgo;

                        if (sigStatus.isValid)
                        {
                            sigStatus.ErrCode = "000";

                            sigStatus.ErrMsg = "Signature is valid";
                        }
                        else
                        {
                            sigStatus.ErrCode = "100";

                            // A plain mismatch leaves ErrMsg null and gets the fallback text; an
                            // exception inside verifySignature keeps its own message.
                            sigStatus.ErrMsg = sigStatus.ErrMsg ?? "Verify Signature failed";
                        }
                    }
                    else
                    {
                        sigStatus.ErrCode = "100";

                        sigStatus.ErrMsg = signedHash.ErrMsg;

                        // When signing failed, the timestamp is dropped too. SignatureData takes
                        // signedHash.SignedHash, which signed_hash does not set on failure.
                        timeStamp.ErrMsg = null;
                    }

                    ResponseListed responseListed = new ResponseListed
                    {
                        SigErrCode = sigStatus.ErrCode,
                        SigErrMsg = sigStatus.ErrMsg,
                        PdfRef = item.PdfRef,
                        SignatureData = signedHash.SignedHash,
                        SigTimestamp = timeStamp.ErrMsg
                    };

                    responseList.SignatureList.Insert(i, responseListed);

                    i++;

                    // These overall fields are rewritten on every iteration, so after the loop
                    // they report success with the full list, whatever the individual items
                    // reported.
                    error_msg = "Desktop Signing Success";

                    PDFInfo.ErrCode = "000";
                    PDFInfo.ErrMsg = error_msg;

                    PDFInfo.PvtKeyAlgo = pvtKeyAlgo;

                    PDFInfo.PDFList = responseList.SignatureList;

                    log.Info(error_msg);

                    log.Info("Signed Hash using Softcert : " + PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg + " - List Count : " + PDFInfo.PDFList.Count.ToString());
                }
            }
            catch (Exception ex)
            {
                PDFInfo.ErrCode = (baseError + 20).ToString();
                PDFInfo.ErrMsg = ex.Message;

                log.Error("Exception : " + ex);
            }

            return PDFInfo;
        }

        /// <summary>
        /// Uses the same input preparation as signed_hash. When decoding or verification throws,
        /// ErrCode becomes 100 and isValid is left unset.
        /// </summary>
        private StatusInfo verifySignature(string signature, string algo, Listed pdfhash, AsymmetricKeyParameter pubKey)
        {
            StatusInfo verifyStatus = new StatusInfo();

            byte[] signatures = Convert.FromBase64String(signature);

            string sigAlgo = null;

            byte[] itemToSignHashByte = null;

            string algoStatus = null;

            try
            {
                // The EC test runs first. "RSA" contains no "EC", so the two labels from SignMsg
                // never overlap.
                if (algo.CaseInsensitiveContains("EC", StringComparison.CurrentCultureIgnoreCase))
                {
                    sigAlgo = "NONEwithECDSA";
                    algoStatus = "EC";
                    itemToSignHashByte = Convert.FromBase64String(pdfhash.PdfHash);
                    log.Info("Signature Algorithm : " + sigAlgo);
                }
                else if (algo.CaseInsensitiveContains("RSA", StringComparison.CurrentCultureIgnoreCase))
                {
                    sigAlgo = "NONEwithRSA";
                    algoStatus = "RSA";

                    // Builds DER SEQUENCE { AlgorithmIdentifier(SHA-256), OCTET STRING(digest) },
                    // a PKCS#1 DigestInfo. NONEwithRSA over it then checks a signature equivalent
                    // to SHA256withRSA over the original data, provided PdfHash is a SHA-256
                    // digest.
                    Asn1Encodable[] digest = new Asn1Encodable[] { new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), new DerOctetString(Convert.FromBase64String(pdfhash.PdfHash)) };

                    itemToSignHashByte = new DerSequence(digest).GetEncoded();

                    log.Info("Signature Algorithm : " + sigAlgo);
                }

                ISigner sigCheck = SignerUtilities.GetSigner(sigAlgo);

                // false puts the signer in verify mode with the certificate's public key.
                sigCheck.Init(false, pubKey);

                sigCheck.BlockUpdate(itemToSignHashByte, 0, itemToSignHashByte.Length);

                bool isValid = sigCheck.VerifySignature(signatures);

                verifyStatus.PvtKeyAlgo = algoStatus;

                verifyStatus.isValid = isValid;
            }
            catch (Exception ex)
            {
                verifyStatus.ErrCode = "100";

                verifyStatus.ErrMsg = ex.Message;
            }

            return verifyStatus;
        }

        /// <summary>
        /// Signs one base64 digest. The result holds ErrCode 000 and the base64 signature, or
        /// ErrCode 100 and the exception message.
        /// </summary>
        private StatusInfo signed_hash(string hash, AsymmetricKeyEntry pk, string algo)
        {
            StatusInfo signedHash = new StatusInfo();

            string signAlgo = "";

            byte[] bytes = null;

            string signed_hash = "";

            try
            {
                if (algo.CaseInsensitiveContains("EC", StringComparison.CurrentCultureIgnoreCase))
                {
                    log.Info("NONEwithECDSA");

                    signAlgo = "NONEwithECDSA";

                    // ECDSA signs the digest bytes directly, so NONEwithECDSA gets the decoded
                    // hash with no wrapping.
                    bytes = Convert.FromBase64String(hash);
                }
                else if (algo.CaseInsensitiveContains("RSA", StringComparison.CurrentCultureIgnoreCase))
                {
                    log.Info("NONEwithRSA");

                    signAlgo = "NONEwithRSA";

                    // RSA needs the digest wrapped in a DigestInfo naming SHA-256 before
                    // NONEwithRSA pads and signs it. verifySignature rebuilds the same bytes to
                    // check the result.
                    Asn1Encodable[] digest = new Asn1Encodable[] { new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), new DerOctetString(Convert.FromBase64String(hash)) };
                    
                    bytes = new DerSequence(digest).GetEncoded();
                }
                else
                {
                    // Only logged: signAlgo stays empty, so GetSigner below throws and the catch
                    // reports 100.
                    log.Info("Invalid Algorithm");
                }

                ISigner sig = SignerUtilities.GetSigner(signAlgo);

                // true selects signing mode with the private key taken from the key store.
                sig.Init(true, pk.Key);

                sig.BlockUpdate(bytes, 0, bytes.Length);

                signed_hash = Convert.ToBase64String(sig.GenerateSignature());

                signedHash.ErrCode = "000";

                signedHash.SignedHash = signed_hash;
            }
            catch (Exception ex)
            {
                signedHash.ErrCode = "100";

                signedHash.ErrMsg = ex.Message;

                log.Error("Exception : " + ex);
            }

            return signedHash;
        }
    }
}
