/*
 * Checks that a signing request belongs to the locally configured certificate and forwards it,
 * with a decrypted PIN, to the token or soft-certificate hash signer. SignPDF reads the
 * certificate details from the XML file named by the CertData setting under the working directory,
 * compares the request's user ID and OU with the certificate subject, and decrypts the request's
 * encrypted PIN. A first pass handles certificates whose OU matches the request; a second handles
 * certificates that have no OU. Either pass reads the certificate from its storage with the PIN
 * and then returns the signer's PDFInfo. Every other outcome ends in code 111.
 */
namespace DranoTec.Helper.SignHash
{
    using System;
    using System.IO;
    using System.Reflection;

    using log4net;

    using DranoTec.Handler;

    public class Signing
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Rewritten on every SignPDF call before it is read, so nothing carries over between
        /// calls.
        /// </summary>
        private bool orgUnitMatch;

        /// <summary>
        /// Errors come back inside PDFInfo; only an exception leaves ErrCode unset, putting its
        /// message in ErrMsg.
        /// </summary>
        public PDFInfo SignPDF(RequestSign dataDes)
        {
            CertDetails certInfo = new CertDetails();

            PDFInfo PDFInfo = new PDFInfo();

            try
            {
                string userId = dataDes.UserId;

                string orgUnit = dataDes.OU;

                // The request carries the PIN encrypted. It is decrypted below, and only the
                // decrypted value reaches the readers and signers.
                string pin = dataDes.EncryptedCertPin;

                string RootPath = Directory.GetCurrentDirectory();

                CertXMLInfoHandler certHandler = new CertXMLInfoHandler();

                string CertData = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");

                // The path is the working directory and the setting joined as plain strings, e.g.
                // "D:\Signer" + "\cert.xml".
                CertDetails cert = certHandler.ReadCertXML(RootPath + CertData);

                // A substring test on the space-stripped subject. It runs before ErrCode is
                // checked, so a record with a null SubjectDN throws here and is caught below.
                bool userIdMatch = cert.SubjectDN.Replace(" ", "").Contains(userId);

                string decryptedPin;

                if (!string.IsNullOrEmpty(orgUnit))
                {
                    string orgUnitNoSpace = orgUnit.Replace(" ", "");

                    // Needs the literal OU= prefix, with spaces removed on both sides: "Sales
                    // Team" is looked for as "OU=SalesTeam".
                    orgUnitMatch = cert.SubjectDN.Replace(" ", "").Contains("OU=" + orgUnitNoSpace);

                    log.Info("remove whitespace : " + cert.SubjectDN.Replace(" ", ""));
                }
                else
                {
                    // Normalizing to "" keeps the UserOU comparison and the later Contains calls
                    // free of null arguments.
                    orgUnit = "";
                    orgUnitMatch = false;

                    log.Info("OU is null");
                }

                TryClass tryClass = new TryClass();

                // Runs before any identity check, so if decrypt throws, the whole call ends in the
                // catch.
                decryptedPin = tryClass.decrypt(pin);

                log.Info("verify userID : " + userIdMatch.ToString().ToUpper() + ", Value = " + userId);

                log.Info("verify OU : " + orgUnitMatch.ToString().ToUpper() + ", Value = " + orgUnit);

                if (cert.ErrCode == "000")
                {
                    // && binds tighter than ||: an exact SERIALNUMBER match suffices alone, while
                    // a UserSN match also needs the ID in the DN and an ID of at least 10
                    // characters.
                    if (cert.userSERIALNUMBER == userId || cert.UserSN == userId && userIdMatch && userId.Length >= 10)
                    {
                        // Either the stored UserOU equals the request OU exactly, or the DN
                        // contains OU=<request OU> ignoring spaces. An empty request OU passes
                        // only if the stored UserOU is also "".
                        if (cert.UserOU == orgUnit || orgUnitMatch)
                        {
                            log.Info("Request userID equal to Current cert userID");

                            log.Info("Request OU equal to Current cert OU");

                            // Token is tested first, ignoring case, so a storage value naming both
                            // types takes this path.
                            if (cert.CertStorage.CaseInsensitiveContains("Token", StringComparison.CurrentCultureIgnoreCase))
                            {
                                log.Info("Request Sign equal to Token");

                                ReadTokenCert readToken = new ReadTokenCert();

                                // The token read acts as a PIN check; only a 000 result lets
                                // SignHashToken receive the request.
                                certInfo = readToken.GetTokenCert("Token", cert.CertResource, decryptedPin);

                                if (certInfo.ErrCode != "000")
                                {
                                    PDFInfo.ErrMsg = certInfo.ErrMsg;
                                    PDFInfo.ErrCode = certInfo.ErrCode;

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                SignHashToken signToken = new SignHashToken();

                                PDFInfo = signToken.SignPDF(dataDes, cert.CertResource, decryptedPin);

                                return PDFInfo;
                            }

                            if (cert.CertStorage.CaseInsensitiveContains("SoftCert", StringComparison.CurrentCultureIgnoreCase))
                            {
                                ReadSoftCert readSoft = new ReadSoftCert();

                                // The soft certificate at the configured path is opened with the
                                // decrypted PIN under a fixed provider label; a non-000 result
                                // stops here.
                                certInfo = readSoft.GetSoftCert("SafeNet", cert.CertPath, decryptedPin);

                                if (certInfo.ErrCode != "000")
                                {
                                    PDFInfo.ErrMsg = certInfo.ErrMsg;
                                    PDFInfo.ErrCode = certInfo.ErrCode;

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                SignHashSoftCert signSoft = new SignHashSoftCert();

                                // SignHashSoftCert revalidates the PIN and path, opens the PKCS#12
                                // file at cert.CertPath with the decrypted PIN, and signs every
                                // hash in the request.
                                PDFInfo = signSoft.SignPDF(dataDes, decryptedPin, cert.CertPath);

                                return PDFInfo;
                            }

                            // The identity matched, but the storage type contains neither Token
                            // nor SoftCert.
                            PDFInfo.ErrCode = "101";
                            PDFInfo.ErrMsg = "Storage type not found";

                            log.Error("Error to Sign hash : " + PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                            return PDFInfo;
                        }
                    }
                }

                // Second pass: same user ID rule, for certificates whose stripped DN has no OU=
                // entry, regardless of the OU the request sent.
                if (cert.ErrCode == "000")
                {
                    if (cert.userSERIALNUMBER == userId || cert.UserSN == userId && userIdMatch && userId.Length >= 10)
                    {
                        if (!cert.SubjectDN.Replace(" ", "").Contains("OU="))
                        {
                            log.Info("Request userID equal to Current cert userID");

                            log.Info("Cert dont have OU");

                            if (cert.CertStorage.CaseInsensitiveContains("Token", StringComparison.CurrentCultureIgnoreCase))
                            {
                                log.Info("Request Sign equal to Token");

                                StatusInfo tokenStatus = TokenPresent.Token();

                                log.Info("ErrCode : " + tokenStatus.ErrCode);

                                log.Info("ErrMsg : " + tokenStatus.ErrMsg);

                                // Only the code -101 stops here, reported as 205. Any other
                                // presence result continues, and its message serves as the token
                                // resource for the read below.
                                if (tokenStatus.ErrCode == "-101")
                                {
                                    PDFInfo.ErrCode = "205";
                                    PDFInfo.ErrMsg = tokenStatus.ErrMsg;

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                ReadTokenCert readToken = new ReadTokenCert();

                                certInfo = readToken.GetTokenCert("Token", tokenStatus.ErrMsg, decryptedPin);

                                if (certInfo.ErrCode != "000")
                                {
                                    PDFInfo.ErrMsg = certInfo.ErrMsg;
                                    PDFInfo.ErrCode = certInfo.ErrCode;

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                bool hasUserId = certInfo.SubjectDN.Contains(userId);

                                // Not space-stripped. With an empty request OU this is always
                                // true, because every string contains "".
                                bool hasOrgUnit = certInfo.SubjectDN.Contains(orgUnit);

                                log.Info("bool IC : " + hasUserId.ToString());

                                log.Info("bool OU : " + hasOrgUnit.ToString());

                                // IDs shorter than 10 characters pass even when the DN lacks them.
                                if (!hasUserId && userId.Length >= 10)
                                {
                                    PDFInfo.ErrMsg = "Authentication failed, Invalid UserID";
                                    PDFInfo.ErrCode = "101";

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                // For other issuers a missing OU only sets and logs ErrMsg;
                                // PDFInfo is then replaced by the signer's result, so signing
                                // proceeds.
                                if (!certInfo.CertIssuer.Contains("GPKI Sub CA"))
                                {
                                    log.Info("Cert issuer other than GPKI Sub CA");

                                    if (!hasOrgUnit)
                                    {
                                        PDFInfo.ErrMsg = "User dont have OU";

                                        log.Info(PDFInfo.ErrMsg);
                                    }
                                }

                                SignHashToken signToken = new SignHashToken();

                                PDFInfo = signToken.SignPDF(dataDes, cert.CertResource, decryptedPin);

                                return PDFInfo;
                            }

                            if (cert.CertStorage.CaseInsensitiveContains("SoftCert", StringComparison.CurrentCultureIgnoreCase))
                            {
                                ReadSoftCert readSoft = new ReadSoftCert();

                                certInfo = readSoft.GetSoftCert("SafeNet", cert.CertPath, decryptedPin);

                                if (certInfo.ErrCode != "000")
                                {
                                    PDFInfo.ErrMsg = certInfo.ErrMsg;
                                    PDFInfo.ErrCode = certInfo.ErrCode;

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                // Same checks as the token branch, against the soft certificate
                                // read with the decrypted PIN.
                                bool hasUserId = certInfo.SubjectDN.Contains(userId);

                                bool hasOrgUnit = certInfo.SubjectDN.Contains(orgUnit);

                                log.Info("bool IC : " + hasUserId.ToString());

                                log.Info("bool OU : " + hasOrgUnit.ToString());

                                if (!hasUserId && userId.Length >= 10)
                                {
                                    PDFInfo.ErrMsg = "Authentication failed, Invalid UserID";
                                    PDFInfo.ErrCode = "101";

                                    log.Error(PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                                    return PDFInfo;
                                }

                                if (!certInfo.CertIssuer.Contains("GPKI Sub CA"))
                                {
                                    log.Info("Cert issuer other than GPKI Sub CA");

                                    if (!hasOrgUnit)
                                    {
                                        PDFInfo.ErrMsg = "User dont have OU";

                                        log.Info(PDFInfo.ErrMsg);
                                    }
                                }

                                SignHashSoftCert signSoft = new SignHashSoftCert();

                                PDFInfo = signSoft.SignPDF(dataDes, decryptedPin, cert.CertPath);

                                return PDFInfo;
                            }

                            PDFInfo.ErrCode = "101";
                            PDFInfo.ErrMsg = "Storage type not found";

                            log.Error("Error to Sign hash : " + PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                            return PDFInfo;
                        }
                    }
                }

                // Reached when the configured certificate did not load, the user ID rule failed,
                // or the certificate's OU did not match the request.
                PDFInfo.ErrCode = "111";
                PDFInfo.ErrMsg = "Your requested UserID of EfsID is not same as configured certificate, Please do quick setup again";

                log.Error("Error to Sign hash : " + PDFInfo.ErrCode + " - " + PDFInfo.ErrMsg);

                return PDFInfo;
            }
            catch (Exception ex)
            {
                // ErrCode stays as a new PDFInfo leaves it; only the message reports the
                // exception.
                PDFInfo.ErrMsg = ex.Message;

                log.Error("Exception in SignHash() : " + ex);
            }

            return PDFInfo;
        }
    }
}
