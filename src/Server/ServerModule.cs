/*
 * Serves a local HTTP API through Nancy with three POST routes that read a certificate description
 * from a file named in the app settings and answer with serialized JSON status objects. /GetCert
 * returns the stored certificate data for a matching ID. /SignPDFHash checks the license, passes a
 * JSON signing request to the signer and translates its numeric result into SGH codes chosen by
 * storage type. /authenticate opens the token or soft certificate with a PIN, then checks the ID
 * and the certificate status. Each route fills one status object along a chain of branches, and an
 * after-pipeline hook adds cross-origin headers for listed origins.
 */
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using log4net;
using DranoTec.Helper;
using System;
using System.Threading.Tasks;
using System.Net;
using DranoTec.Handler;
using System.IO;
using System.Configuration;
using AppKit;
using CoreGraphics;
using Foundation;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace DranoTec.Server
{
    /// <summary>
    /// Exposes the class to the Objective-C runtime under the name ServerModule; as a NancyModule,
    /// its routes come into being when the constructor below runs.
    /// </summary>
    [Foundation.Register("ServerModule")]
    public class ServerModule : NancyModule
    {
        public int UntitledWindowCount { get; set; } = 1;
        /// <summary>
        /// These three view-controller properties are not stored here; each access goes back
        /// through the app delegate, so each one reflects whatever the delegate holds at that
        /// moment.
        /// </summary>
        private CertDetailViewController CertDetailViewController => appDelegate.CertDetailViewController;
        private LeftViewController LeftViewController => appDelegate.LeftViewController;
        private TokenPinViewController TokenViewController => appDelegate.TokenPinViewController;
        /// <summary>
        /// Casts the shared application's delegate to AppDelegate on every access; the cast throws
        /// InvalidCastException if the delegate is of another type.
        /// </summary>
        private AppDelegate appDelegate => ((AppDelegate)NSApplication.SharedApplication.Delegate);
        /// <summary>
        /// Formats the value as twelve digits: two-digit year, month, day, then the hour on the
        /// 24-hour clock, minutes and seconds, so stamps from one century sort as strings in time
        /// order.
        /// </summary>
        public static string GetTimestamp(DateTime value)
        {
            return value.ToString("yyMMddHHmmss");
        }
        /// <summary>
        /// Returns the application's current key window, which AppKit reports as null when no
        /// window is key.
        /// </summary>
        public NSWindow Window => NSApplication.SharedApplication.KeyWindow;

        /// <summary>
        /// One static logger shared by all instances, named after the declaring type found through
        /// reflection on the static initializer.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Exports the constructor to Objective-C under the selector ServerModule:. All routes are
        /// registered in this body; an exception while registering is only logged, so routes
        /// registered before the failure stay active.
        /// </summary>
        [Foundation.Export("ServerModule:")]
        public ServerModule()
        {
            try
            {
                // Add the headers to every response for a web page of the origins in the setting AllowedOrigins
                this.After.AddItemToEndOfPipeline((ctx) =>
                {
                    // Takes the first Origin header value; a request without one gets no
                    // cross-origin headers at all.
                    string origin = ctx.Request.Headers["Origin"].FirstOrDefault();
                    // The setting is split on commas with no trimming and compared exactly and
                    // case-sensitively: with a value of x,y the origin y matches, but an entry
                    // written with a space before it would not.
                    if (origin != null && ConfigurationManager.AppSettings.Get("AllowedOrigins").Split(',').Contains(origin))
                    {
                        // The headers are added after the route has produced its response, so
                        // success and error replies alike carry them for an allowed origin.
                        ctx.Response.WithHeader("Access-Control-Allow-Origin", origin)
                           .WithHeader("Access-Control-Allow-Methods", "POST,GET")
                           .WithHeader("Access-Control-Allow-Headers", "Accept, Origin, Content-type");
                    }
                });


                // /GetCert answers with the stored certificate when its recorded ID matches the ic
                // field of the body; every outcome, errors included, comes back as a serialized
                // StatusInfo.
                Post("/GetCert", c =>
                {
                    // Binding happens outside the try below, so a body that cannot be bound is not
                    // turned into a GCT error object by this route.
                    var ssData = this.Bind<ReadJSON>();
                    DranoTec.Helper.StatusInfo statusInfo = new DranoTec.Helper.StatusInfo();

                    var userID = ssData.ic;

                    try
                    {
                        log.Info("Request from /getcert API");
                        // The description path is the current directory joined to the CertData
                        // setting by plain concatenation, so the setting has to start with its own
                        // path separator.
                        string currDir = Directory.GetCurrentDirectory();
                        CertXMLInfoHandler objCertXMLInfoHandler = new CertXMLInfoHandler();
                        string file = ConfigurationManager.AppSettings.Get("CertData");
                        // The file is read before the ID is checked, so any exception from the
                        // read is reported as GCT2002 even when ic is empty.
                        var cert = objCertXMLInfoHandler.ReadCertXML(currDir + file);

                        // Both an empty string and a literal pair of double quotes count as a
                        // missing ID. A null ic makes Equals throw, which lands in the catch and
                        // is reported as GCT2002 with a system error message.
                        if (userID.Equals("\"\"") || userID == "")
                        {
                            statusInfo.ErrCode = "GCT2000";
                            statusInfo.ErrMsg = "Missing required parameter IC number";
                            log.Info(statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            return JsonConvert.SerializeObject(statusInfo);
                        }

                        // Removes every double quote, not only those at the ends: a received value
                        // of "A123" with its quotes becomes A123, and A"1 becomes A1.
                        string fixUserID = string.Join( "", userID.Split('"') );
                        log.Info("Trim() - " + fixUserID);
                        // First match: a read that reported 000 and whose serial number field or
                        // UserSN equals the cleaned ID exactly.
                        if (cert.ErrCode == "000" && (cert.userSERIALNUMBER == fixUserID || cert.UserSN == fixUserID))
                        {
                            var certdata = cert.CertData;
                            statusInfo.ErrCode = "000";
                            statusInfo.ErrMsg = "Success";
                            statusInfo.CertData = certdata;
                        }
                        else if (cert.ErrCode == "000" && cert.CertData != null && (cert.userSERIALNUMBER != fixUserID || cert.UserSN != fixUserID))
                        {
                            var certdata = cert.CertData;
                            // CertData is Base64 text of the certificate; text that is not valid
                            // Base64 throws FormatException and is reported by the catch as
                            // GCT2002.
                            var x509 = new X509Certificate2(Convert.FromBase64String(certdata));
                            // The subject search is a plain, case-sensitive substring test, and
                            // IDs under ten characters are refused: ABC123, six characters long,
                            // yields GCT2001 even if it appears in the subject, while a
                            // ten-character ID found anywhere in the subject succeeds.
                            if (x509.Subject.Contains(fixUserID) && fixUserID.Length >= 10)
                            {
                                statusInfo.ErrCode = "000";
                                statusInfo.ErrMsg = "Success";
                                statusInfo.CertData = certdata;
                                log.Info("/getcert using " + cert.CertStorage + " : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            }
                            else
                            {
                                statusInfo.ErrCode = "GCT2001";
                                statusInfo.ErrMsg = "Invalid ID";
                                log.Info("/getcert using " + cert.CertStorage + " : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            }
                        }
                        //Cert Data not found means no available cert
                        else if (cert.ErrCode == "000" && cert.CertData == null)
                        {
                            statusInfo.ErrCode = "GCT2002";
                            statusInfo.ErrMsg = "x509 Not Found";
                        }
                        else
                        {
                            // Any read that did not report 000 ends here, whatever its own error
                            // code was.
                            statusInfo.ErrCode = "GCT2003";
                            statusInfo.ErrMsg = "Error to Read Certificate";
                        }

                        log.Info("/GetCert : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg + " - " + statusInfo.CertData);
                    }
                    catch (Exception e)
                    {
                        log.Info("Error in CertDetailViewModel : " + e);
                        // GCT2002 is shared by the missing-data branch and this exception path;
                        // only ErrMsg, which begins with System error here, tells them apart.
                        statusInfo.ErrCode = "GCT2002";
                        statusInfo.ErrMsg = "System error " + e.Message;

                        log.Info("Error in /getcert : " + statusInfo.ErrCode + " - " + e);
                    }

                    // Single exit for every outcome except the empty-ID case, which returns
                    // earlier with the same serialization.
                    return JsonConvert.SerializeObject(statusInfo);
                });

                // /SignPDFHash checks the license, then parses the sign field as a JSON signing
                // request, passes it to the signer and translates the signer's numeric result into
                // an SGH code chosen by the certificate storage type.
                Post("/SignPDFHash", c =>
                {
                    // As in /GetCert, binding sits outside the try, so binding failures do not
                    // become SGH error objects.
                    var ssData = this.Bind<ReadJSON>();
                    DranoTec.Helper.Responses statusOut = new DranoTec.Helper.Responses();
                    string returnedData = null;

                    try
                    {
                        // The license is checked before anything in the request: results 200, 300
                        // and 010 each return at once with their own code, and every other license
                        // code lets signing go on.
                        DranoTec.Helper.License.LicenseStatus LicenseStatus = new DranoTec.Helper.License.LicenseStatus();
                        var lic_status = LicenseStatus.CheckLic();

                        if (lic_status.ErrCode == "200")
                        {
                            statusOut.ErrCode = "SGH3070";
                            statusOut.ErrMsg = "License are already expired";
                            returnedData = JsonConvert.SerializeObject(statusOut);
                            log.Error("Return Signed hash to browser : " + returnedData);
                            return returnedData;
                        }
                        else if (lic_status.ErrCode == "300")
                        {
                            statusOut.ErrCode = "SGH3071";
                            statusOut.ErrMsg = "SytaLio app has no license";
                            returnedData = JsonConvert.SerializeObject(statusOut);
                            log.Error("Return Signed hash to browser : " + returnedData);
                            return returnedData;
                        }
                        else if (lic_status.ErrCode == "010")
                        {
                            // For license result 010 the license layer's own message is passed
                            // through under the generic SGH3050.
                            statusOut.ErrCode = "SGH3050";
                            statusOut.ErrMsg = lic_status.ErrMsg;
                            returnedData = JsonConvert.SerializeObject(statusOut);
                            log.Error("Return Signed hash to browser : " + returnedData);
                            return returnedData;
                        }


                        var signContent = ssData.sign;

                        log.Info(">> HASH " + signContent);

                        // Same missing test as /GetCert: empty or a literal pair of double quotes.
                        // A null sign field makes Equals throw and is reported as SGH3050 by the
                        // catch.
                        if (signContent.Equals("\"\"") || signContent == "")
                        {
                            statusOut.ErrCode = "SGH3001";
                            statusOut.ErrMsg = "Missing required parameter hash";
                            log.Error(statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            returnedData = JsonConvert.SerializeObject(statusOut);
                            return returnedData;
                        }

                        // The sign field holds a JSON document of its own, so the request carries
                        // JSON inside a string field; text that is not valid JSON for RequestSign
                        // throws and becomes SGH3050.
                        RequestSign EncryptedSignContent = JsonConvert.DeserializeObject<RequestSign>(signContent);

                        var userID = EncryptedSignContent.UserId;
                        var Type = EncryptedSignContent.Type;
                        var OU = EncryptedSignContent.OU;
                        string EncCertPin = EncryptedSignContent.EncryptedCertPin;

                        log.Info("Receive param userID : " + userID);
                        log.Info("Receive param Type : " + Type);
                        log.Info("Receive param OU : " + OU);
                        log.Info("Receive param EncryptedCertPin : " + EncCertPin);

                        // Only UserId and OU are checked here; Type and EncryptedCertPin go to the
                        // signer as received. The SGH3001 code is shared with the empty-hash case,
                        // and only the message differs.
                        if (string.IsNullOrEmpty(userID) || string.IsNullOrEmpty(OU))
                        {
                            statusOut.ErrCode = "SGH3001";
                            statusOut.ErrMsg = "Missing required parameter";
                            log.Info("Error Missing required parameter UserID : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            returnedData = JsonConvert.SerializeObject(statusOut);
                            return returnedData;
                        }

                        string currDir = Directory.GetCurrentDirectory();
                        CertXMLInfoHandler objCertXMLInfoHandler = new CertXMLInfoHandler();
                        string file = ConfigurationManager.AppSettings.Get("CertData");
                        objCertXMLInfoHandler.ReadCertXML(currDir + file);

                        // SignPDF receives the whole request object and returns a PDFInfo whose
                        // ErrCode string the branches below translate.
                        DranoTec.Helper.SignHash.Signing sign = new DranoTec.Helper.SignHash.Signing();

                        PDFInfo PDFStatus = sign.SignPDF(EncryptedSignContent);

                        // This description, read after signing, decides which code table applies
                        // to the signer's result.
                        var cert = objCertXMLInfoHandler.ReadCertXML(currDir + file);

                        // Storage is matched by case-insensitive substring, so Token, token or
                        // HardToken all pick this table; it is tested before SoftCert, so a value
                        // containing both words is treated as Token. A null CertStorage makes the
                        // extension return false.
                        if ((cert.ErrCode == "000" && cert.CertStorage.CaseInsensitiveContains("Token", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // On success the signer's 000 and message are copied through, together
                            // with the caller's UserId and the signer's list of signatures.
                            if (PDFStatus.ErrCode == "000")
                            {
                                statusOut.ErrCode = PDFStatus.ErrCode;
                                statusOut.ErrMsg = PDFStatus.ErrMsg;
                                statusOut.UserId = userID;
                                // SubjectDN is URL-encoded for the response: CN=A B, O=C becomes
                                // CN%3DA+B%2C+O%3DC, since WebUtility.UrlEncode writes spaces as
                                // plus signs.
                                statusOut.SubjectDN = WebUtility.UrlEncode(cert.SubjectDN);
                                statusOut.SignatureList = PDFStatus.PDFList;
                            }
                            else if (PDFStatus.ErrCode == "100")
                            {
                                // Token table: each signer code maps to one outward code, for
                                // example 100 to SGH3000 and 511 to SGH3003. Codes 510 to 512
                                // share outward codes SGH3002 to SGH3004 with SoftCert codes 560
                                // to 562, so callers see the same codes for either storage.
                                statusOut.ErrCode = "SGH3000";
                                statusOut.ErrMsg = "Signing request was declined";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "500")
                            {
                                // A signer result of 500 is reported with the same SGH3001 as a
                                // missing request field.
                                statusOut.ErrCode = "SGH3001";
                                statusOut.ErrMsg = "Missing required parameter";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "510")
                            {
                                statusOut.ErrCode = "SGH3002";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "511")
                            {
                                statusOut.ErrCode = "SGH3003";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate has expired";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "512")
                            {
                                statusOut.ErrCode = "SGH3004";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "513")
                            {
                                statusOut.ErrCode = "SGH3005";
                                statusOut.ErrMsg = "Unable to find/identify public key";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "514")
                            {
                                statusOut.ErrCode = "SGH3006";
                                statusOut.ErrMsg = "Unable to find/identify private key";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "515")
                            {
                                // Code 515 sets Invalid Signature without a log line of its own;
                                // the response is still logged in full at the end of the route.
                                statusOut.ErrCode = "SGH3007";
                                statusOut.ErrMsg = "Invalid Signature";
                            }
                            else if (PDFStatus.ErrCode == "201" || PDFStatus.ErrCode == "513")
                            {
                                statusOut.ErrCode = "SGH3008";
                                statusOut.ErrMsg = "Token type not yet supported";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "202")
                            {
                                // In this table 202 means an incorrect token PIN; the SoftCert
                                // table gives 202 another meaning, so a signer code only makes
                                // sense together with the storage type.
                                statusOut.ErrCode = "SGH3009";
                                statusOut.ErrMsg = "Incorrect Token Pin";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "203")
                            {
                                statusOut.ErrCode = "SGH3010";
                                statusOut.ErrMsg = "Incorrect Token Type";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "204")
                            {
                                statusOut.ErrCode = "SGH3011";
                                statusOut.ErrMsg = "User Pin has been blocked";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "205")
                            {
                                statusOut.ErrCode = "SGH3012";
                                statusOut.ErrMsg = "Token is not present";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "206")
                            {
                                statusOut.ErrCode = "SGH3013";
                                statusOut.ErrMsg = "Unable to read cert from token";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "208")
                            {
                                statusOut.ErrCode = "SGH3014";
                                statusOut.ErrMsg = "Driver not installed";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "101")
                            {
                                // Code 101 maps to SGH3015 in both tables.
                                statusOut.ErrCode = "SGH3015";
                                statusOut.ErrMsg = "Invalid UserID or EfsID";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "209")
                            {
                                statusOut.ErrCode = "SGH3016";
                                statusOut.ErrMsg = "No certificates found in token";
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else
                            {
                                // Any signer code not listed falls back to SGH3050 carrying the
                                // signer's own message, the same outward code used for exceptions
                                // and for license result 010.
                                statusOut.ErrCode = "SGH3050";
                                statusOut.ErrMsg = PDFStatus.ErrMsg;
                                log.Info("Error to Sign hash using Token : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                        }
                        else if ((cert.ErrCode == "000" && cert.CertStorage.CaseInsensitiveContains("SoftCert", StringComparison.CurrentCultureIgnoreCase)))
                        {
                            // Same success shape as the token branch: signer code and message,
                            // caller's UserId, URL-encoded SubjectDN and the signature list.
                            if (PDFStatus.ErrCode == "000")
                            {
                                statusOut.ErrCode = PDFStatus.ErrCode;
                                statusOut.ErrMsg = PDFStatus.ErrMsg;
                                statusOut.UserId = userID;
                                statusOut.SubjectDN = WebUtility.UrlEncode(cert.SubjectDN);
                                statusOut.SignatureList = PDFStatus.PDFList;
                            }
                            else if (PDFStatus.ErrCode == "100")
                            {
                                statusOut.ErrCode = "SGH3000";
                                statusOut.ErrMsg = "Signing request was declined";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "200" || PDFStatus.ErrCode == "550")
                            {
                                // In this table both 200 and 550 map to SGH3001.
                                statusOut.ErrCode = "SGH3001";
                                statusOut.ErrMsg = "Missing required parameter";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "101")
                            {
                                statusOut.ErrCode = "SGH3015";
                                statusOut.ErrMsg = "Invalid UserID or EfsID";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "201")
                            {
                                statusOut.ErrCode = "SGH3021";
                                statusOut.ErrMsg = "SoftCert type not yet supported";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "202")
                            {
                                // Here 202 means no soft certificate was found, reported as
                                // SGH3022 with a message asking the user to configure one.
                                statusOut.ErrCode = "SGH3022";
                                statusOut.ErrMsg = "System cannot find SoftCert, please configure your digital certificate in SytaLio Desktop";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "203")
                            {
                                statusOut.ErrCode = "SGH3023";
                                statusOut.ErrMsg = "Incorrect SoftCert Pin";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "560")
                            {
                                // SoftCert codes 560 to 562 mirror the token table's 510 to 512.
                                statusOut.ErrCode = "SGH3002";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate has been revoked";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "561")
                            {
                                statusOut.ErrCode = "SGH3003";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate has expired";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "562")
                            {
                                statusOut.ErrCode = "SGH3004";
                                statusOut.ErrMsg = "Cannot do Signing, The certificate is not yet valid";
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                            else if (PDFStatus.ErrCode == "563")
                            {
                                // Code 563 gives the same SGH3007 as token code 515 and, like it,
                                // writes no log line here.
                                statusOut.ErrCode = "SGH3007";
                                statusOut.ErrMsg = "Invalid Signature";
                            }
                            else
                            {
                                statusOut.ErrCode = "SGH3050";
                                statusOut.ErrMsg = PDFStatus.ErrMsg;
                                log.Info("Error to Sign hash using SoftCert : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                            }
                          
                        }
                        else
                        {
                            // Reached when the description read failed or its storage mentions
                            // neither Token nor SoftCert; the signer has already run by this
                            // point.
                            statusOut.ErrCode = "SGH3024";
                            statusOut.ErrMsg = "Unable to read certificate";
                            log.Info("Error to Sign hash : " + statusOut.ErrCode + " - " + statusOut.ErrMsg);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Info("Error in /signHash : " + e);
                        // Exceptions anywhere in the route, including bad JSON and null fields,
                        // end as SGH3050 with the exception message.
                        statusOut.ErrCode = "SGH3050";
                        statusOut.ErrMsg = "Exception : " + e.Message;
                    }

                    // Every path that does not return early ends here, so the final response is
                    // logged once in full.
                    returnedData = JsonConvert.SerializeObject(statusOut);
                    log.Info("Return Signed hash to browser : " + returnedData);
                    return returnedData;
                });

                // /authenticate opens the certificate with the supplied PIN and succeeds only when
                // the reader reports 000, the status is valid and the certificate belongs to the
                // given ID; the answer is a StatusInfo.
                Post("/authenticate", c =>
                {
                    DranoTec.Helper.StatusInfo statusInfo = new DranoTec.Helper.StatusInfo();

                    try
                    {
                        // Unlike the other routes, binding happens inside the try, so a bad body
                        // becomes AUT1007. The auth field is itself a JSON string holding pin and
                        // ic.
                        var ssData = this.Bind<ReadJSON>();
                        DranoTec.Helper.Auth passed = JsonConvert.DeserializeObject<DranoTec.Helper.Auth>(ssData.auth);

                        var pin = passed.pin;
                        var userID = passed.ic;

                        // A null pin throws here on Length and is reported as AUT1007 through the
                        // catch.
                        log.Info("Pin length: " + pin.Length);
                        log.Info("ID : " + userID);

                        // Unlike /GetCert, the ID is used as received, without quote stripping,
                        // and a literal pair of quotes is not treated as missing.
                        if (pin == "" || userID == "")
                        {
                            statusInfo.ErrCode = "AUT1000";
                            statusInfo.ErrMsg = "Missing required parameter Pin or ID";
                            log.Info(statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            return JsonConvert.SerializeObject(statusInfo);
                        }

                        string currDir = Directory.GetCurrentDirectory();
                        CertXMLInfoHandler objCertXMLInfoHandler = new CertXMLInfoHandler();
                        string file = ConfigurationManager.AppSettings.Get("CertData");
                        var cert = objCertXMLInfoHandler.ReadCertXML(currDir + file);
                        ReadTokenCert objGetTokenCert = new ReadTokenCert();
                        DranoTec.Helper.CertDetails x509 = new DranoTec.Helper.CertDetails();

                        // Storage names are compared here with exact, case-sensitive equality,
                        // unlike the substring match in /SignPDFHash: a stored value of token
                        // would reach the signer there but end as AUT1010 here.
                        if ((cert.ErrCode == "000" && cert.CertStorage == "Token"))
                        {
                            log.Info("Authenticate using Token");

                            // Reads the certificate from the token with the PIN. With ErrCode 000
                            // the status must equal valid ignoring case; a null status at that
                            // point throws and becomes AUT1007.
                            x509 = objGetTokenCert.GetTokenCert(cert.CertStorage, cert.CertResource, pin);

                            // Check ic cert matched cert.
                            if (x509.ErrCode == "000" && (x509.userSERIALNUMBER == userID || x509.UserSN == userID)
                                && x509.CertStatus.Equals("valid", StringComparison.CurrentCultureIgnoreCase))
                            {
                                statusInfo.ErrCode = "000";
                                statusInfo.ErrMsg = "Success";
                                log.Info("Authentication : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            }
                            else if (x509.ErrCode == "000" && (x509.userSERIALNUMBER != userID || x509.UserSN != userID)
                                && x509.CertStatus.Equals("valid", StringComparison.CurrentCultureIgnoreCase))
                            {
                                // Fallback when neither serial field equals the ID: the ID must
                                // appear in the subject DN as a case-sensitive substring and be at
                                // least ten characters long, the same rule as /GetCert.
                                if (x509.SubjectDN.Contains(userID) && userID.Length >=10)
                                {
                                    log.Info("Subject DN : " + x509.SubjectDN);
                                    statusInfo.ErrCode = "000";
                                    statusInfo.ErrMsg = "Success";
                                    log.Info("Authenticate " + x509.ErrMsg);
                                }
                                else
                                {
                                    statusInfo.ErrCode = "AUT1003";
                                    statusInfo.ErrMsg = "Invalid ID";
                                    log.Info("Authenticate using Token : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                                }
                            }
                            else
                            {
                                // Failure mapping: reader codes 202 to 206 come first, then the
                                // status text is searched for expired, revoked and Invalid in that
                                // order, so a status naming two of them gets the earlier one's
                                // code. A read of 000 with a status other than valid also lands
                                // here.
                                if (x509.ErrCode == "202")
                                {
                                    statusInfo.ErrCode = "AUT1001";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                else if (x509.ErrCode == "203")
                                {
                                    statusInfo.ErrCode = "AUT1002";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                else if (x509.ErrCode == "204")
                                {
                                    statusInfo.ErrCode = "AUT1004";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                else if (x509.ErrCode == "205")
                                {
                                    statusInfo.ErrCode = "AUT1005";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                else if (x509.ErrCode == "206")
                                {
                                    statusInfo.ErrCode = "AUT1006";
                                    statusInfo.ErrMsg = "Unable to read cert from token";
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("expired", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    statusInfo.ErrCode = "CVS1001";
                                    statusInfo.ErrMsg = "The certificate has expired";
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("revoked", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    statusInfo.ErrCode = "CVS1002";
                                    statusInfo.ErrMsg = "The certificate has been revoked";
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("Invalid", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // Any status containing Invalid, in any case, is reported as
                                    // not yet valid.
                                    statusInfo.ErrCode = "CVS1003";
                                    statusInfo.ErrMsg = "The certificate is not yet valid";
                                }
                                else
                                {
                                    // Unrecognised failures pass the reader's message through
                                    // under AUT1007, the same code the catch uses for exceptions.
                                    statusInfo.ErrCode = "AUT1007";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                log.Info("Error to Authenticate using Token : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            }
                        }
                        else if ((cert.ErrCode == "000" && cert.CertStorage == "SoftCert"))
                        {
                            log.Info("Authenticate using SoftCert");

                            ReadSoftCert objSoftCertGetter = new ReadSoftCert();
                            // The soft certificate is read from the stored CertPath with the PIN;
                            // the first argument is a fixed string passed as given.
                            x509 = objSoftCertGetter.GetSoftCert("GPKI", cert.CertPath, pin);

                            // Check ic cert matched cert.
                            if (x509.ErrCode == "000" && (x509.userSERIALNUMBER == userID || x509.UserSN == userID)
                                && x509.CertStatus.Equals("valid", StringComparison.CurrentCultureIgnoreCase))
                            {
                                statusInfo.ErrCode = "000";
                                statusInfo.ErrMsg = "Success";
                                log.Info("Authenticate & " + x509.ErrMsg);
                            }
                            else if (x509.ErrCode == "000" && (x509.userSERIALNUMBER != userID || x509.UserSN != userID)
                                && x509.CertStatus.Equals("valid", StringComparison.CurrentCultureIgnoreCase))
                            {
                                log.Info("Try to find ID " + userID + "from SubjectDN");
                                log.Info("SubjectDN : " + x509.SubjectDN);

                                if (x509.SubjectDN.Contains(userID) && userID.Length >= 10)
                                {
                                    statusInfo.ErrCode = "000";
                                    statusInfo.ErrMsg = "Success";
                                    log.Info("Authentication : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                                }
                                else
                                {
                                    statusInfo.ErrCode = "AUT1003";
                                    statusInfo.ErrMsg = "Invalid ID";
                                    log.Info("Authenticate using SoftCert : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                                }
                            }
                            else
                            {
                                // SoftCert mapping differs from the token one: 202 becomes AUT1009
                                // with a fixed message and 203 becomes AUT1008; the status-text
                                // checks that follow are the same.
                                if (x509.ErrCode == "202")
                                {
                                    statusInfo.ErrCode = "AUT1009";
                                    statusInfo.ErrMsg = "Unable to read SoftCert";
                                }
                                else if (x509.ErrCode == "203")
                                {
                                    statusInfo.ErrCode = "AUT1008";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("expired", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    statusInfo.ErrCode = "CVS1001";
                                    statusInfo.ErrMsg = "The certificate has expired";
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("revoked", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    statusInfo.ErrCode = "CVS1002";
                                    statusInfo.ErrMsg = "The certificate has been revoked";
                                }
                                else if (x509.CertStatus.CaseInsensitiveContains("Invalid", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    statusInfo.ErrCode = "CVS1003";
                                    statusInfo.ErrMsg = "The certificate is not yet valid";
                                }
                                else
                                {
                                    statusInfo.ErrCode = "AUT1007";
                                    statusInfo.ErrMsg = x509.ErrMsg;
                                }
                                log.Info("Error to Authenticate using SoftCert : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                            }
                        }

                        else
                        {
                            // Reached when the description read failed or its storage is neither
                            // exactly Token nor exactly SoftCert.
                            statusInfo.ErrCode = "AUT1010";
                            statusInfo.ErrMsg = "Unable to read certificate";
                            log.Info(statusInfo.ErrCode + " - " + statusInfo.ErrMsg);
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions, including binding and JSON errors, become AUT1007 with the
                        // exception message, the same code as an unrecognised reader failure.
                        statusInfo.ErrCode = "AUT1007";
                        statusInfo.ErrMsg = "System error " + e.Message;
                        log.Info("Error in /authenticate : " + statusInfo.ErrCode + " - " + statusInfo.ErrMsg + " > " + e);
                    }

                    return JsonConvert.SerializeObject(statusInfo);
                });



            }
            catch (Exception e)
            {
                log.Info("Exception in ServerModule : " + e);
            }
        }

        /// <summary>
        /// Runs the alert construction on a thread-pool task and returns the accessory text field's
        /// string; pin starts empty and is overwritten with that string once the task finishes.
        /// </summary>
        public static async Task<string> getPin()
        {
            string pin = "";
            await Task.Run(() =>
            {
                // The text field is 300 by 20 points and becomes the alert's accessory view.
                NSTextField input = new NSTextField(new CGRect(0, 0, 300, 20));
                NSAlert alert = new NSAlert()
                {
                    AlertStyle = NSAlertStyle.Informational,
                    InformativeText = "This is the body of the alert where you describe the situation and any actions to correct it.",
                    MessageText = "Signing PDF"
                };
                // NSAlert numbers added buttons in the order they are added, so Ok, Cancel and
                // Maybe correspond to the first, second and third button return values.
                alert.AddButton("Ok");
                alert.AddButton("Cancel");
                alert.AddButton("Maybe");
                alert.ShowsSuppressionButton = true;
                alert.AccessoryView = input;
                alert.Layout();

                // Only the length of the entered text is written to the console, not the text
                // itself.
                Console.WriteLine($"Alert Get Pin length: {input.StringValue.Length}");
                pin = input.StringValue;
            });
            return pin;
        }

        /// <summary>
        /// Result kinds for the button parameters of ShowDialog; OK is the default for the positive
        /// button and NONE for the negative and neutral ones.
        /// </summary>
        public enum MessageResult
        {
            NONE,
            OK,
            CANCEL,
            ABORT,
            RETRY,
            IGNORE,
            YES,
            NO
        }

        /// <summary>
        /// Builds the same alert with an accessory text field as getPin and returns the task of a
        /// TaskCompletionSource created here, so callers await a MessageResult through that task.
        /// </summary>
        public Task<MessageResult> ShowDialog(string Title, string Message, bool SetCancelable = false, bool SetInverseBackgroundForced = false, MessageResult PositiveButton = MessageResult.OK, MessageResult NegativeButton = MessageResult.NONE, MessageResult NeutralButton = MessageResult.NONE)
        {
            NSTextField input = new NSTextField(new CGRect(0, 0, 300, 20));

            var tcs = new TaskCompletionSource<MessageResult>();
            NSAlert alert = new NSAlert()
            {
                AlertStyle = NSAlertStyle.Informational,
                InformativeText = "This is the body of the alert where you describe the situation and any actions to correct it.",
                MessageText = "Signing PDF"
            };
            alert.AddButton("Ok");
            alert.AddButton("Cancel");
            alert.AddButton("Maybe");
            alert.ShowsSuppressionButton = true;
            alert.AccessoryView = input;
            alert.Layout();
            return tcs.Task;
        }
    }
}
