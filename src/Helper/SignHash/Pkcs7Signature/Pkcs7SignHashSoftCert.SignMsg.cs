/*
 * Signs a batch of PDF hashes with a soft certificate. It first reads the stored certificate
 * details and refuses to sign if the read failed or the status names a bad state. It then opens
 * the PKCS#12 key store with the PIN and picks the first private key. For each document it fetches
 * a time stamp, uses its time as the signing time, signs through SignHash and checks the result
 * through verifySignature. log, baseError and those two methods come from the rest of the partial
 * class.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using DranoTec.Handler;

namespace DranoTec.Helper.SignHash.Pkcs7Signature
{
    public partial class Pkcs7SignHashSoftCert
    {
        /// <summary>
        /// Signs every hash in the request with the soft certificate's private key and returns one entry per
        /// document, in request order. Codes from baseError+10: 560 revoked, 561 expired, 562 not yet valid;
        /// 570 an unexpected exception.
        /// </summary>
        public PDFInfo SignMsg(RequestSign hash, string pin, string KeyStore)
        {
            PDFInfo pdfinfo = new PDFInfo();
            int errCode = baseError + 10;
            try
            {
                log.Info("##### BEGIN to Sign Hash Using SoftCert #####");
                string currentDir = Directory.GetCurrentDirectory();
                CertXMLInfoHandler certHandler = new CertXMLInfoHandler();
                string filename = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");
                CertDetails certDetails = certHandler.ReadCertXML(currentDir + filename);
                // Any code other than "000" from the XML read is passed on unchanged. Otherwise
                // CertStatus is matched without regard to case in the order Revoked, Expired,
                // Invalid, so a status containing both "Expired" and "Invalid" gets the expired
                // code.
                if (certDetails.ErrCode != "000")
                {
                    pdfinfo.ErrCode = certDetails.ErrCode;
                    pdfinfo.ErrMsg = certDetails.ErrMsg;
                    log.Error(certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.CertStatus.CaseInsensitiveContains("Revoked"))
                {
                    pdfinfo.ErrCode = errCode.ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                    log.Error(pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.CertStatus.CaseInsensitiveContains("Expired"))
                {
                    pdfinfo.ErrCode = (errCode + 1).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate has expired";
                    log.Error(pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                    return pdfinfo;
                }
                else if (certDetails.CertStatus.CaseInsensitiveContains("Invalid"))
                {
                    pdfinfo.ErrCode = (errCode + 2).ToString();
                    pdfinfo.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                    log.Error(pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg);
                    return pdfinfo;
                }

                // A wrong PIN or an unreadable KeyStore file makes this throw, and the request
                // ends in the catch with baseError + 20.
                Pkcs12Store store;
                using (FileStream stream = new FileStream(KeyStore, FileMode.Open, FileAccess.Read))
                {
                    store = new Pkcs12Store(stream, pin.ToCharArray());
                }
                // The first alias holding a private key is used. If there is none, the GetKey
                // lookup below finds no entry and reading its Key throws into the catch.
                string keyAlias = "";
                foreach (string alias in store.Aliases)
                {
                    if (store.IsKeyEntry(alias) && store.GetKey(alias).Key.IsPrivate)
                    {
                        keyAlias = alias;
                        break;
                    }
                }
                AsymmetricKeyParameter privateKey = store.GetKey(keyAlias).Key;
                // CertData is Base64 DER. Its public key decides the algorithm name: an EC key
                // gives "EC" and any other key gives "RSA".
                string algo = DotNetUtilities.FromX509Certificate(new X509Certificate2(Convert.FromBase64String(certDetails.CertData))).GetPublicKey() is Org.BouncyCastle.Crypto.Parameters.ECPublicKeyParameters ? "EC" : "RSA";
                log.Info("Signature Algorithm : " + algo);

                List<ResponseListed> signatureList = new List<ResponseListed>();
                foreach (Listed Pdfitem in hash.PDFList)
                {
                    log.Info("itemToSignHash : " + Pdfitem.PdfHash);
                    GetTimeStampWSClient tsClient = new GetTimeStampWSClient();
                    // ErrCode is only logged. If ErrMsg is not a time in dd-MM-yyyy HH:mm:ss, for
                    // example "31-12-2024 23:59:00", ParseExact throws and the whole batch ends in
                    // the catch without a partial list.
                    StatusInfo timeStamp = tsClient.GetTimeStamp(Pdfitem.PdfHash);
                    log.Info("GetTimeStamp call status: " + timeStamp.ErrCode + " - " + timeStamp.ErrMsg);
                    DateTime parsedDate = DateTime.ParseExact(timeStamp.ErrMsg, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);

                    StatusInfo signStatus = SignHash(Pdfitem.PdfHash, privateKey, certDetails.CertData, parsedDate, algo);
                    // Verification runs only when signing returned "000". Otherwise the signing
                    // status itself decides the item through its isValid flag.
                    StatusInfo result = signStatus.ErrCode == "000" ? verifySignature(signStatus.SignedHash, Pdfitem.PdfHash) : signStatus;
                    ResponseListed item = new ResponseListed { PdfRef = Pdfitem.PdfRef };
                    // A document that fails gets SigErrCode "100" while the loop goes on, and the
                    // overall ErrCode is still "000", so callers must check each entry.
                    if (result.isValid)
                    {
                        item.SigErrCode = "000";
                        item.SigErrMsg = "Signature is valid";
                        // The signature and the token are URL-encoded for the response.
                        // SigTimestamp keeps the raw time string that was parsed above.
                        item.SignatureData = System.Net.WebUtility.UrlEncode(signStatus.SignedHash);
                        item.SigTimestamp = timeStamp.ErrMsg;
                        item.SigTimestampToken = System.Net.WebUtility.UrlEncode(timeStamp.TsToken);
                    }
                    else
                    {
                        item.SigErrCode = "100";
                        item.SigErrMsg = result.ErrMsg ?? "Verify Signature failed";
                    }
                    log.Info(item.SigErrCode + " - " + item.SigErrMsg);
                    signatureList.Add(item);
                }

                pdfinfo.ErrCode = "000";
                pdfinfo.ErrMsg = "Desktop Signing Success";
                pdfinfo.PDFList = signatureList;
                log.Info("Signed Hash using SoftCert : " + pdfinfo.ErrCode + " - " + pdfinfo.ErrMsg + " - List Count : " + pdfinfo.PDFList.Count);
            }
            catch (Exception ex)
            {
                // Any exception, from the key store, the time stamp call or signing, replaces the
                // whole result. PDFList then stays as the new PDFInfo left it.
                pdfinfo.ErrCode = (baseError + 20).ToString();
                pdfinfo.ErrMsg = ex.Message;
                log.Error("SignMsg() Exception : " + pdfinfo.ErrCode + " - " + ex);
            }
            return pdfinfo;
        }
    }
}
