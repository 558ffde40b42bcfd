/*
 * Handles one text frame from a browser WebSocket as a request to sign a list of PDF hashes. The
 * JSON payload is checked for required fields and logged, then the certificate settings are loaded
 * from an XML file named in the app settings. The whole request goes to the PKCS#7 signer. The
 * signer's numeric result code is translated into an SGH-prefixed code and message, using a
 * different table for token storage and soft-certificate storage. Every outcome, including early
 * rejections and caught exceptions, ends with a serialized Responses object sent back on the same
 * socket.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using WebSockets.Server.WebSocket;
using Foundation;
using DranoTec.Helper;
using DranoTec.Handler;

namespace DranoTec.Server
{
    [Register("SignPDFHashWebSocketService")]
    public class SignPDFHashWebSocketService : WebSocketService
    {
        /// <summary>
        /// One logger for the whole class, keyed by the declaring type, so every connection writes
        /// to the same log category.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Each connection gets its own instance built from the accepted stream, TCP client and
        /// handshake header; the trailing flag is passed to the base unchanged.
        /// </summary>
        public SignPDFHashWebSocketService(System.IO.Stream stream, TcpClient tcpClient, string header)
            : base(stream, tcpClient, header, true) {}

        /// <summary>
        /// Runs once per incoming text frame, with sign holding the raw JSON text; all branches
        /// fill the same result object, which is serialized and sent at the end unless an early
        /// return has already replied.
        /// </summary>
        protected override void OnTextFrame(string sign)
        {
            Responses result = new Responses();
            string returnResult = null;
            // Filled from the certificate details after signing; it is only logged.
            string storageType = "";

            string UserID       = "";
            string Type         = "";
            string Stage        = "";
            string OU           = "";
            string Pin          = "";

            try
            {
                // Rejects an empty frame, and also a frame holding just a JSON empty string (two
                // quote characters), before deserializing; both get SGH3001.
                if (sign.Equals("\"\"") || sign == "")
                {
                    result.ErrCode = "SGH3001";
                    result.ErrMsg = "Missing required parameter hash";

                    log.Error(result.ErrCode + " - " + result.ErrMsg);
                    returnResult = JsonConvert.SerializeObject(result);
                    Send(returnResult);
                    return;
                }

                // Malformed JSON throws here and reaches the catch block as SGH3050. A payload of
                // the literal null deserializes to null, so the next line throws and reaches the
                // same catch.
                RequestSign signObj = JsonConvert.DeserializeObject<RequestSign>(sign);
                UserID = signObj.UserId;
                Type = signObj.Type;
                Stage = signObj.Stage;
                OU = signObj.OU;
                Pin = signObj.Pin;
                // If the request has no PDFList, the logging loop below throws on the null list
                // and the reply is SGH3050 from the catch block.
                var PDFList = signObj.PDFList;

                // Only UserID, OU and Pin are required; Type, Stage and the hash list are not
                // checked here. The Pin test is equivalent to string.IsNullOrEmpty.
                if (string.IsNullOrEmpty(UserID) || string.IsNullOrEmpty(OU) || Pin == "" || Pin == null)
                {
                    result.ErrCode = "SGH3001";
                    result.ErrMsg = "Missing required parameter UserID, EfsID or Pin";
                    log.Error("Error Missing required parameter UserID : " + result.ErrCode + " - " + result.ErrMsg);

                    returnResult = JsonConvert.SerializeObject(result);
                    Send(returnResult);
                    return;
                }

                log.Info("Receive param userID : " + UserID);
                log.Info("Receive param Type : " + Type);
                log.Info("Receive param OU : " + OU);
                // Only the length of the PIN is written to the log, never its value.
                log.Info("Receive param Pin : " + Pin.Length);
                log.Info("Receive HashItem : ");
                foreach (Listed items in PDFList)
                {
                    log.Info(items.PdfRef + " - " + items.PdfHash);
                }

                //get cert detail
                string appPath = System.IO.Directory.GetCurrentDirectory();
                // The XML path is the current directory concatenated directly with the CertData
                // setting, with no separator added, so the setting must begin with one (for
                // example "C:\app" + "\cert.xml").
                CertXMLInfoHandler certHandler = new CertXMLInfoHandler();
                var certDataCfg = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");
                certHandler.ReadCertXML(appPath + certDataCfg);

                //sign PDF hash
                Helper.SignHash.Pkcs7Signature.SigningPkcs7 Sign = new Helper.SignHash.Pkcs7Signature.SigningPkcs7();
                // Signing runs on the full request before the certificate details are checked. The
                // result carries ErrCode "000" and the signatures in PDFList on success, or a
                // signer-specific code otherwise.
                PDFInfo docResult = Sign.SignPDF(signObj);

                // These details decide which error table applies. They also supply the certificate
                // and subject DN returned to the caller.
                CertDetails details = certHandler.ReadCertXML(appPath + certDataCfg);
                storageType = details.CertStorage;
                log.Info("Storage : " + storageType);

                // Storage is matched by case-insensitive substring, and Token is tested first, so
                // a storage value containing both words takes this branch. A read error (ErrCode
                // other than "000") skips both tables and gives SGH3024.
                if (details.ErrCode == "000" && details.CertStorage.CaseInsensitiveContains("Token", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (docResult.ErrCode == "000")
                    {
                        // A successful reply echoes the user ID and returns the certificate data
                        // and the signature list produced by the signer.
                        result.ErrCode = docResult.ErrCode;
                        result.ErrMsg = docResult.ErrMsg;
                        result.UserId = UserID;
                        result.X509Certificate = details.CertData;
                        // Quotes are stripped before URL-encoding, so CN="A B" becomes CN%3DA+B,
                        // since WebUtility.UrlEncode turns '=' into %3D and a space into '+'.
                        result.SubjectDN = WebUtility.UrlEncode(details.SubjectDN.Replace("\"", ""));
                        result.SignatureList = docResult.PDFList;
                        log.Info("Successfully Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "100")
                    {
                        // Signer codes are not shared between storage types: under Token, 202
                        // means wrong PIN (SGH3009), but under SoftCert it means no certificate
                        // found (SGH3022).
                        result.ErrCode = "SGH3000";
                        result.ErrMsg = "Signing request was declined";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "500")
                    {
                        result.ErrCode = "SGH3001";
                        result.ErrMsg = "Missing required parameter";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "510")
                    {
                        // The certificate validity failures (revoked, expired, not yet valid) use
                        // signer codes 510 to 512 for tokens. The SoftCert table maps 560 to 562
                        // to the same SGH3002 to SGH3004.
                        result.ErrCode = "SGH3002";
                        result.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "511")
                    {
                        result.ErrCode = "SGH3003";
                        result.ErrMsg = "Cannot do Signing, The certificate has expired";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "512")
                    {
                        result.ErrCode = "SGH3004";
                        result.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "513")
                    {
                        result.ErrCode = "SGH3005";
                        result.ErrMsg = "Unable to find/identify public key";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "514")
                    {
                        result.ErrCode = "SGH3006";
                        result.ErrMsg = "Unable to find/identify private key";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "515")
                    {
                        result.ErrCode = "SGH3007";
                        result.ErrMsg = "Invalid Signature";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "201" || docResult.ErrCode == "513")
                    {
                        result.ErrCode = "SGH3008";
                        result.ErrMsg = "Token type not yet supported";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "202")
                    {
                        result.ErrCode = "SGH3009";
                        result.ErrMsg = "Incorrect Token Pin";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "203")
                    {
                        result.ErrCode = "SGH3010";
                        result.ErrMsg = "Incorrect Token Type";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "204")
                    {
                        result.ErrCode = "SGH3011";
                        result.ErrMsg = "User Pin has been blocked";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "205")
                    {
                        result.ErrCode = "SGH3012";
                        result.ErrMsg = "Token is not present";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "206")
                    {
                        result.ErrCode = "SGH3013";
                        result.ErrMsg = "Unable to read cert from token";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "208")
                    {
                        result.ErrCode = "SGH3014";
                        result.ErrMsg = "Driver not installed";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "101")
                    {
                        result.ErrCode = "SGH3015";
                        result.ErrMsg = "Invalid UserID or EfsID";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "209")
                    {
                        result.ErrCode = "SGH3016";
                        result.ErrMsg = "No certificates found in token";
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else
                    {
                        // Any signer code not listed above is reported as SGH3050, carrying the
                        // signer's own message through unchanged.
                        result.ErrCode = "SGH3050";
                        result.ErrMsg = docResult.ErrMsg;
                        log.Error("Error to Sign hash using Token : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                }
                else if (details.ErrCode == "000" && details.CertStorage.CaseInsensitiveContains("SoftCert", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (docResult.ErrCode == "000")
                    {
                        // Same success mapping as the Token branch, so callers get an identical
                        // reply shape whichever storage signed.
                        result.ErrCode = docResult.ErrCode;
                        result.ErrMsg = docResult.ErrMsg;
                        result.UserId = UserID;
                        result.X509Certificate = details.CertData;
                        result.SubjectDN = WebUtility.UrlEncode(details.SubjectDN.Replace("\"", ""));
                        result.SignatureList = docResult.PDFList;
                        log.Info("Successfully Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "100")
                    {
                        result.ErrCode = "SGH3000";
                        result.ErrMsg = "Signing request was declined";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "200" || docResult.ErrCode == "550")
                    {
                        // For soft certificates, both 200 and 550 mean a missing parameter and map
                        // to SGH3001.
                        result.ErrCode = "SGH3001";
                        result.ErrMsg = "Missing required parameter";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "101")
                    {
                        result.ErrCode = "SGH3015";
                        result.ErrMsg = "Invalid UserID or EfsID";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "201")
                    {
                        result.ErrCode = "SGH3021";
                        result.ErrMsg = "SoftCert type not yet supported";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "202")
                    {
                        result.ErrCode = "SGH3022";
                        result.ErrMsg = "System cannot find SoftCert, please configure your digital certificate in SytaLio Desktop";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "203")
                    {
                        // Here 203 is a wrong PIN, whereas the Token table maps 203 to an
                        // incorrect token type (SGH3010).
                        result.ErrCode = "SGH3023";
                        result.ErrMsg = "Incorrect SoftCert Pin";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "560")
                    {
                        result.ErrCode = "SGH3002";
                        result.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "561")
                    {
                        result.ErrCode = "SGH3003";
                        result.ErrMsg = "Cannot do Signing, The certificate has expired";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "562")
                    {
                        result.ErrCode = "SGH3004";
                        result.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else if (docResult.ErrCode == "563")
                    {
                        // Signer code 563 is the SoftCert counterpart of 515 in the Token table;
                        // both map to SGH3007.
                        result.ErrCode = "SGH3007";
                        result.ErrMsg = "Invalid Signature";
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                    else
                    {
                        // Unlisted SoftCert codes fall back to SGH3050 with the signer's message,
                        // as in the Token table.
                        result.ErrCode = "SGH3050";
                        result.ErrMsg = docResult.ErrMsg;
                        log.Error("Error to Sign hash using SoftCert : " + result.ErrCode + " - " + result.ErrMsg);
                    }
                }
                else
                {
                    // Reached when the certificate XML reported an error or the storage value
                    // names neither Token nor SoftCert. The signing result obtained above is then
                    // ignored, and no certificate or signatures are returned.
                    result.ErrCode = "SGH3024";
                    result.ErrMsg = "Unable to read certificate";
                    log.Error("Error to Sign hash : " + result.ErrCode + " - " + result.ErrMsg);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try block ends here: deserialization, a null list, reading
                // the XML, or signing. The reply still goes out below, as SGH3050 with the
                // exception message.
                log.Error("Error in /signHash : " + ex);
                result.ErrCode = "SGH3050";
                result.ErrMsg = "Exception : " + ex.Message;
            }

            // The single reply for every path that did not return early. The logged JSON includes
            // the certificate data and all signatures.
            returnResult = JsonConvert.SerializeObject(result);
            log.Info("Return Signed hash to browser : " + returnResult);
            Send(returnResult);
        }
    }
}
