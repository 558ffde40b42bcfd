/*
 * Reads a signing certificate from a hardware token through a PKCS#11 library and reports it as
 * CertDetails. GetTokenCert checks that a token type and PIN were given. TokenRead then picks the
 * library path from app settings, logs library, slot and token details, logs into the first slot
 * with a token and walks its certificate objects. Each certificate is mapped by a CertHelper
 * method, checked by the verifier service, written to the CertData XML file and tested for the CA
 * flag. The loop stops at the first valid non-CA certificate, and failures come back as ErrCode
 * and ErrMsg.
 */
using log4net;
using Net.Pkcs11Interop.HighLevelAPI;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace DranoTec.Helper
{
    public class ReadTokenCert
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns code 200 when tokenType or pin is null or empty, and otherwise returns whatever
        /// TokenRead produces. certStorage is not validated and is only copied into the result.
        /// </summary>
        public CertDetails GetTokenCert(string certStorage, string tokenType, string pin)
        {
            //Validate parameter
            bool isValid = ValidateParameter(tokenType, pin);
            // Created before validation so the same object can carry the 200 error. On the
            // TokenRead path it is replaced by TokenRead's result, but if TokenRead throws, this
            // original empty object is the one filled in by the catch.
            CertDetails certDetails = new CertDetails();
            if (!isValid)
            {
                certDetails.ErrCode = "200";
                certDetails.ErrMsg = "missing required parameter";
                log.Error("ERROR Validate Parameter :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                return certDetails;
            }
            try
            {

                certDetails = TokenRead(certStorage, tokenType, pin);

            }
            catch (Exception e)
            {
                // A PKCS#11 library that fails to load is recognised by its message prefix and
                // reported as 208 (token driver missing). Any other exception that escapes
                // TokenRead becomes 207 with its raw message. TokenRead also uses 208, for a token
                // that holds no certificates.
                if (e.Message.StartsWith("Unable to load library", StringComparison.OrdinalIgnoreCase))
                {
                    certDetails.ErrCode = "208";
                    certDetails.ErrMsg = "Driver not installed! Please install Token Driver";
                    log.Error("ERROR ReadToken :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                }
                else
                {
                    certDetails.ErrCode = "207";
                    certDetails.ErrMsg = e.Message;
                    log.Error("Error Read Token : " + e);
                }
            }
            return certDetails;
        }

        /// <summary>
        /// Only emptiness is tested here, so a token type that TokenRead does not know passes this
        /// check and is rejected there with 201.
        /// </summary>
        public bool ValidateParameter(string tokenType, string pinNumber)
        {
            //validate tokenType

            log.Info("Validate Parameter : tokenType & pinNumber");
            if (string.IsNullOrEmpty(tokenType))
            {
                return false;
            }
            if (string.IsNullOrEmpty(pinNumber))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works in two guarded phases. First, a discovery pass over all slots logs details,
        /// records the first token's label and serial, and enforces the ST3/GPKI hardware version;
        /// it reports 201, -202 or 202. Second, it logs into the first slot and processes its
        /// certificates, ending with 000, 208, a pass-through verifier or XML code, or 202 to 207
        /// from the catch.
        /// </summary>
        private CertDetails TokenRead(string certStorage, string tokenType, string pin)
        {
            log.Info("TokenRead");
            string pkcs11LibraryPath = null;
            CertDetails certDetails = new CertDetails();
            log.Info("Defined Which Token Library Used");
            // Token types are exact, case-sensitive matches, and each supported type names the app
            // setting that holds its library path.
            if (tokenType == "ST3 Ace")
            {
                pkcs11LibraryPath = ConfigurationManager.AppSettings.Get("ST3 Ace");
            }
            else if (tokenType == "GPKI")
            {
                pkcs11LibraryPath = ConfigurationManager.AppSettings.Get("GPKI");
            }
            else if (tokenType == "ST3/GPKI")
            {
                pkcs11LibraryPath = ConfigurationManager.AppSettings.Get("ST3/GPKI");
            }
            else if (tokenType == "SytaLio")
            {
                pkcs11LibraryPath = ConfigurationManager.AppSettings.Get("SytaLio");
            }
            else if (tokenType == "SafeNet")
            {
                pkcs11LibraryPath = ConfigurationManager.AppSettings.Get("SafeNet");
            }
            else
            {
                // An unknown type returns 201 before any library is loaded.
                certDetails.ErrCode = "201";
                certDetails.ErrMsg = "token type not yet supported";
                log.Error("ERROR Not In List :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                return certDetails;

            }

            log.Info("Load unmanaged PKCS#11 library");
            // Filled during the discovery pass and copied into the result after login.
            string LabelToken = null;
            string SerialNumberToken = null;

            // The library stays loaded for both phases and is released by this using block on
            // every return path, including the early error returns.
            using (Pkcs11 pkcs11 = new Pkcs11(pkcs11LibraryPath, Net.Pkcs11Interop.Common.AppType.MultiThreaded))
            {
                try
                {
                    // Everything in this phase is logging except the version check and the capture
                    // of the first label and serial. Any PKCS#11 or conversion error here returns
                    // 202 with the exception message, the same code the second phase uses for a
                    // wrong PIN.
                    Net.Pkcs11Interop.HighLevelAPI.LibraryInfo libraryInfo = pkcs11.GetInfo();
                    log.Info("Library");
                    log.Info("  Manufacturer:       " + libraryInfo.ManufacturerId);
                    log.Info("  Description:        " + libraryInfo.LibraryDescription);
                    log.Info("  Version:            " + libraryInfo.LibraryVersion);

                    // Only slots with a token are listed. If there are none, this loop is skipped
                    // and the failure shows up in the second phase.
                    foreach (Net.Pkcs11Interop.HighLevelAPI.Slot slot in pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent))
                    {
                        Net.Pkcs11Interop.HighLevelAPI.SlotInfo slotInfo = slot.GetSlotInfo();
                        log.Info("");
                        log.Info("Slot");
                        log.Info("  Manufacturer:       " + slotInfo.ManufacturerId);
                        log.Info("  Description:        " + slotInfo.SlotDescription);
                        log.Info("  Token present:      " + slotInfo.SlotFlags.TokenPresent);

                        if (slotInfo.SlotFlags.TokenPresent)
                        {
                            Net.Pkcs11Interop.HighLevelAPI.TokenInfo tokenInfo = slot.GetTokenInfo();
                            log.Info("Token");
                            log.Info("  Manufacturer:       " + tokenInfo.ManufacturerId);
                            log.Info("  Model:              " + tokenInfo.Model);
                            log.Info("  Serial number:      " + tokenInfo.SerialNumber);
                            log.Info("  Label:              " + tokenInfo.Label);
                            log.Info("  HardwareVersion:    " + tokenInfo.HardwareVersion);

                            // HardwareVersion is parsed with the invariant culture, so the decimal
                            // point is read the same way on every machine. For example, 6.5
                            // compares below 7.0 and gives cmp -1. Text that cannot be parsed
                            // throws and ends in the 202 handler.
                            double hardwareVersion = System.Convert.ToDouble(tokenInfo.HardwareVersion, System.Globalization.CultureInfo.InvariantCulture);
                            double minimumVersion = 7.0;
                            int cmp = hardwareVersion.CompareTo(minimumVersion);
                            // The certificate is read from the first slot with a token, so its label and serial are kept.
                            LabelToken = LabelToken ?? tokenInfo.Label;
                            SerialNumberToken = SerialNumberToken ?? tokenInfo.SerialNumber;


                            // Only the ST3/GPKI type enforces the 7.0 minimum. A token reporting
                            // 6.5 returns -202 here, while the same token under any other type
                            // continues. The check runs for every slot with a token, not just the
                            // first.
                            if (cmp < 0 && tokenType == "ST3/GPKI")
                            {
                                certDetails.ErrCode = "-202";
                                certDetails.ErrMsg = "Token version " + tokenInfo.HardwareVersion + " is not supported. Minimum version is 7.0";
                                log.Error("ERROR  :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                                return certDetails;

                            }
                            log.Info("Supported mechanisms: ");
                            foreach (Net.Pkcs11Interop.Common.CKM mechanism in slot.GetMechanismList())
                            {
                                log.Info("  " + mechanism);
                            }
                        }
                    }

                }
                catch (Exception e)
                {
                    certDetails.ErrCode = "202";
                    certDetails.ErrMsg = e.Message;
                    log.Error("ERROR  :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    return certDetails;
                }

                try
                {
                    // The slot list is queried again rather than reused. If no slot has a token,
                    // indexing [0] throws, and because that message matches none of the known
                    // PKCS#11 texts, the catch reports it as 207.
                    Slot slot = pkcs11.GetSlotList(Net.Pkcs11Interop.Common.SlotsType.WithTokenPresent)[0];

                    //To set value for outside using blocks
                    string valueCkaId = null;
                    // Declared outside the loop so the ID, label, handle and session of the last
                    // certificate processed can be copied into the result.
                    string valueCkaLabel = null;
                    ObjectHandle objValue = null;
                    Session sessionValue = null;

                    // A read-only session is enough because certificates are only read. Login uses
                    // the caller's PIN as a normal user, and a rejected PIN surfaces as an
                    // exception whose message selects 202 or 204 in the catch.
                    using (Net.Pkcs11Interop.HighLevelAPI.Session session = slot.OpenSession(Net.Pkcs11Interop.Common.SessionType.ReadOnly))
                    {
                        log.Info("Login session");
                        session.Login(Net.Pkcs11Interop.Common.CKU.CKU_USER, pin);

                        //Attributes to find all objects
                        List<ObjectAttribute> cert = new List<ObjectAttribute>();
                        // Matching on object class alone returns every certificate object the
                        // session can see, in the token's order, and that order decides which
                        // certificate is tried first.
                        cert.Add(new ObjectAttribute(Net.Pkcs11Interop.Common.CKA.CKA_CLASS, Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE));

                        //Find All Object
                        List<ObjectHandle> certObjectHandles = session.FindAllObjects(cert);
                        log.Info("Total Certificate in Token : " + certObjectHandles.Count.ToString());

                        // A token with no certificates returns 208 from inside the session block,
                        // so the using statement still disposes the session.
                        if (certObjectHandles.Count == 0)
                        {
                            log.Info("certObjectHandles == 0 : " + certDetails.ErrCode + "-" + certDetails.ErrMsg);
                            certDetails.ErrCode = "208";
                            certDetails.ErrMsg = "No Certificates Found in Token";
                            return certDetails;
                        }

                        // Each pass rebuilds certDetails from a CertHelper call, so only the
                        // certificate at which the loop stops, or the last one, survives in the
                        // result. Earlier passes still write their XML.
                        for (int i = 0; i < certObjectHandles.Count; i++)

                        {

                            log.Info("### START LOOP ###");
                            log.Info("Read Cert number : " + (i + 1).ToString());
                            ObjectHandle objHandle = certObjectHandles[i];

                            //Attributes for getting attributes
                            List<Net.Pkcs11Interop.Common.CKA> attributes = new List<Net.Pkcs11Interop.Common.CKA>();
                            attributes.Add(Net.Pkcs11Interop.Common.CKA.CKA_ID);
                            attributes.Add(Net.Pkcs11Interop.Common.CKA.CKA_LABEL);
                            attributes.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                            //Get CKA_ID and CKA_LABEL
                            List<ObjectAttribute> idAndLabel = session.GetAttributeValue(objHandle, attributes);
                            // The attributes come back in request order: index 0 is CKA_ID, 1 is
                            // CKA_LABEL and 2 is CKA_VALUE. The ID bytes are turned into a hex
                            // string.
                            string valueId = Net.Pkcs11Interop.Common.ConvertUtils.BytesToHexString(idAndLabel[0].GetValueAsByteArray());
                            string valueLabel = idAndLabel[1].GetValueAsString();
                            idAndLabel[2].GetValueAsByteArray();

                            //For opening using to assign to second value
                            valueCkaId = valueId;
                            valueCkaLabel = valueLabel;
                            sessionValue = session;

                            //Attributes for getting byte value
                            List<Net.Pkcs11Interop.Common.CKA> valueAttribute = new List<Net.Pkcs11Interop.Common.CKA>();
                            valueAttribute.Add(Net.Pkcs11Interop.Common.CKA.CKA_VALUE);

                            //Get certificate in bytes
                            List<ObjectAttribute> objValues = session.GetAttributeValue(objHandle, valueAttribute);
                            // The certificate's DER bytes are fetched in a separate call and
                            // parsed into an X509Certificate2. Bytes that do not parse throw,
                            // which ends the whole read through the catch below.
                            byte[] valueArray = objValues[0].GetValueAsByteArray();

                            //To assign objectHandle to second value
                            objValue = objHandle;

                            //Attributes to Read Object in .NET X509Certificate
                            X509Certificate2 x509Cert2 = new X509Certificate2(valueArray);
                            log.Info("******* User Certificate Detail********");
                            log.Info("Issuer: " + x509Cert2.Issuer + "\n");
                            log.Info("Subject: " + x509Cert2.Subject + "\n");
                            log.Info("Serial Number: " + x509Cert2.SerialNumber);
                            log.Info("Valid From: " + x509Cert2.NotBefore.ToString());
                            log.Info("Valid To: " + x509Cert2.NotAfter.ToString() + "\n\n");
                            // The friendly name of the certificate's signature algorithm, such as
                            // sha256RSA, is stored as SigAlgo.
                            string SigAlgo = x509Cert2.SignatureAlgorithm.FriendlyName;

                            //parse certificate to base64
                            log.Info("Write Base64 string");
                            // The Base64 form of the DER bytes becomes CertData. Wrapped in PEM
                            // header and footer lines, it is what the verifier receives.
                            string certData = System.Convert.ToBase64String(valueArray);
                            string pemCertData = "-----BEGIN CERTIFICATE-----\r\n" + certData + "\r\n-----END CERTIFICATE-----";

                            log.Info("ENCODED: " + pemCertData);

                            string SubjectDN = x509Cert2.Subject;
                            CertHelper certHelper = new CertHelper();
                            // Maps the token type to a certificate profile: ST3 Ace, ST3/GPKI and
                            // SytaLio use the ALSAVIA mapping, GPKI uses its own, and SafeNet uses
                            // the ECourt mapping. The final else is never reached for types
                            // TokenRead accepted earlier.
                            if (tokenType == "ST3 Ace")
                            {
                                certDetails = certHelper.ALSAVIACert("ALSAVIA", SubjectDN);
                            }
                            else if (tokenType == "GPKI")
                            {
                                certDetails = certHelper.GPKICert("GPKI", SubjectDN);
                            }
                            else if (tokenType == "ST3/GPKI")
                            {
                                certDetails = certHelper.ALSAVIACert("ALSAVIA", SubjectDN);
                            }
                            else if (tokenType == "SytaLio")
                            {
                                certDetails = certHelper.ALSAVIACert("ALSAVIA", SubjectDN);
                            }
                            else if (tokenType == "SafeNet")
                            {
                                certDetails = certHelper.ECourtCert("SafeNet", SubjectDN);
                            }
                            else
                            {
                                log.Error("ERROR Not In List :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                                certDetails.ErrCode = "201";
                                certDetails.ErrMsg = "token type not yet supported";
                                return certDetails;
                            }

                            // Start and end dates come as local-time strings, and the serial
                            // number as hex text. This is the certificate's serial, which is
                            // separate from the token serial captured earlier.
                            string startdate = x509Cert2.GetEffectiveDateString();
                            string enddate = x509Cert2.GetExpirationDateString();
                            string serialNumberToken = x509Cert2.GetSerialNumberString();
                            // Takes the issuer's CN by splitting the distinguished name on commas,
                            // then each part on the equals sign, comparing keys in upper case. For
                            // example, "CN=Example CA, O=Example, C=XX" gives "Example CA". An
                            // issuer with no CN part leaves cn null.
                            string[] issuer = x509Cert2.Issuer.Split(',');
                            string cn = null;
                            string value = null;
                            for (int j = 0; j < issuer.Length; j++)
                            {
                                string[] values = issuer[j].Split('=');
                                string key = values[0].Trim().ToUpper();
                                value = values.Length > 1 ? values[1].Trim() : null;
                                if (key == "CN")
                                {
                                    cn = value;
                                    break;
                                }
                            }

                            log.Info("cn :" + cn);
                            log.Info("serialNumber :" + serialNumberToken);
                            log.Info("startdate :" + startdate);
                            log.Info("enddate :" + enddate);
                            log.Info("Cka Id : " + valueCkaId);
                            log.Info("Cka Label : " + valueCkaLabel);

                            //Call Cert Verifier
                            CertVerifierWSClient certVerifierWSClient = new CertVerifierWSClient();
                            // The PEM text goes to the certificate verifier service, whose result
                            // code decides the status word below.
                            StatusInfo certVerifierStatus = certVerifierWSClient.GetCertStatus(pemCertData);

                            log.Info("CertVerifierWSClient call status: " + certVerifierStatus.ErrCode + "-" + certVerifierStatus.ErrMsg);

                            log.Info("CertVerifierWSClient call status: " + certVerifierStatus.ErrCode + "-" + certVerifierStatus.ErrMsg);

                            string CertStatus = null;

                            // Only four verifier codes are recognised: 000 Valid, -301 Revoked,
                            // -203 Expired and -204 Invalid. Any other code is passed through as
                            // this method's result and stops the read before any XML is written.
                            if (certVerifierStatus.ErrCode == "000")
                            {
                                CertStatus = "Valid";
                            }
                            else if (certVerifierStatus.ErrCode == "-301")
                            {
                                CertStatus = "Revoked";
                            }
                            else if (certVerifierStatus.ErrCode == "-203")
                            {
                                CertStatus = "Expired";
                            }
                            else if (certVerifierStatus.ErrCode == "-204")
                            {
                                CertStatus = "Invalid";
                            }
                            else
                            {
                                //to check if any other result code 
                                log.Error("CertVerifierWSClient call status: " + certVerifierStatus.ErrCode + "-" + certVerifierStatus.ErrMsg);
                                certDetails.ErrCode = certVerifierStatus.ErrCode;
                                certDetails.ErrMsg = certVerifierStatus.ErrMsg;
                                return certDetails;
                            }

                            //Write into XML
                            certDetails.SubjectDN = SubjectDN;
                            // Revoked, expired and invalid certificates are still recorded and
                            // written, with the status word upper-cased, so Revoked becomes
                            // REVOKED.
                            certDetails.X5092 = x509Cert2;
                            certDetails.Session = sessionValue;
                            certDetails.objHandle = objValue;
                            certDetails.CertData = certData;
                            certDetails.CertSerialNo = serialNumberToken;
                            certDetails.CertIssuer = cn;
                            certDetails.SigAlgo = SigAlgo;
                            certDetails.CertValidFrom = startdate;
                            certDetails.CertValidTo = enddate;
                            certDetails.CertStatus = CertStatus.ToUpper();
                            certDetails.CertStorage = certStorage;
                            certDetails.CertResource = tokenType;
                            // NUL characters are removed from the token label, CKA_ID and
                            // CKA_LABEL. The ID and label are also lower-cased and braces are
                            // stripped from the label, so "{ABC-123}" is stored as "abc-123".
                            certDetails.TokenLabel = LabelToken.Replace(System.Convert.ToChar(0).ToString(), "");
                            certDetails.TokenSerialNumber = SerialNumberToken;
                            certDetails.CkaID = valueCkaId.ToLower().Replace(System.Convert.ToChar(0).ToString(), "");
                            certDetails.CkaLabel = String.Join("", valueCkaLabel.ToLower().Replace(System.Convert.ToChar(0).ToString(), "").Split('{', '}'));

                            //Open XML File and store cert detail
                            log.Info("WRITE XML starts");

                            //Get App Path
                            string root = System.IO.Directory.GetCurrentDirectory();

                            //Get XML Path
                            CertXMLInfoHandler certXMLInfoHandler = new CertXMLInfoHandler();
                            // The CertData setting is appended to the current directory with no
                            // separator, so it has to start with one. For example, C:\App plus
                            // \Data\cert.xml gives C:\App\Data\cert.xml.
                            string certDataPath = ConfigurationManager.AppSettings.Get("CertData");
                            StatusInfo writeXMLstatus = certXMLInfoHandler.WriteCertXML(root + certDataPath, certDetails);

                            log.Info("WRITE Status code: " + writeXMLstatus.ErrCode + "-" + writeXMLstatus.ErrMsg);

                            // Only a 000 write status produces the overall 000 "Read Token
                            // Success". A write failure replaces the codes, but the loop still
                            // goes on to the CA check.
                            if (writeXMLstatus.ErrCode == "000")
                            {
                                log.Info("WRITE XML success");
                                certDetails.ErrCode = "000";
                                certDetails.ErrMsg = "Read Token Success";
                            }
                            else
                            {
                                certDetails.ErrCode = writeXMLstatus.ErrCode;
                                certDetails.ErrMsg = writeXMLstatus.ErrMsg;
                                log.Error("WRITE XML failed: " + writeXMLstatus.ErrCode + " - " + writeXMLstatus.ErrMsg);
                            }

                            // The collection holds just this one certificate. Its extensions are
                            // printed to the console, and only Basic Constraints affects the
                            // result, by setting isCa from the certificate-authority flag. A
                            // certificate without that extension counts as not a CA.
                            var certCol = new X509Certificate2Collection(x509Cert2);
                            bool isCa = false;

                            for (int k = 0; k < certCol.Count; k++)
                            {
                                var fields = certCol[k].Extensions.GetEnumerator();
                                while (fields.MoveNext())
                                {
                                    X509Extension fld = fields.Current;

                                    Console.WriteLine(fld.Oid.FriendlyName + "(" + fld.Oid.Value + ")");

                                    if (fld.Oid.FriendlyName == "Key Usage")
                                    {
                                        Console.WriteLine(((X509KeyUsageExtension)fld).KeyUsages);
                                    }
                                    if (fld.Oid.FriendlyName == "Basic Constraints")
                                    {
                                        X509BasicConstraintsExtension ext = (X509BasicConstraintsExtension)fld;
                                        Console.WriteLine(ext.CertificateAuthority);
                                        isCa = ext.CertificateAuthority;
                                        Console.WriteLine(ext.HasPathLengthConstraint);
                                        Console.WriteLine(ext.PathLengthConstraint);
                                    }
                                    if (fld.Oid.FriendlyName == "Subject Key Identifier")
                                    {
                                        Console.WriteLine(((X509SubjectKeyIdentifierExtension)fld).SubjectKeyIdentifier);
                                    }
                                    if (fld.Oid.FriendlyName == "Enhanced Key Usage")
                                    {
                                        var oids = ((X509EnhancedKeyUsageExtension)fld).EnhancedKeyUsages;
                                        var oidsEnum = oids.GetEnumerator();

                                        while (oidsEnum.MoveNext())
                                        {
                                            System.Security.Cryptography.Oid oid = oidsEnum.Current;
                                            Console.WriteLine(oid.FriendlyName + "(" + oid.Value + ")");
                                        }
                                    }
                                }
                            }

                            log.Info("CAFlag : " + isCa);

                            // The loop ends at the first certificate the verifier reports valid
                            // that is not a CA. Otherwise the next certificate overwrites
                            // certDetails, so if none qualifies, the last one's details and codes
                            // are returned.
                            if (CertStatus == "Valid" && isCa == false)
                            {
                                break;
                            }

                            log.Info("### END LOOP ###");
                        }
                        // CloseSession runs only when the loop finishes or breaks. The early
                        // returns inside the block rely on the using block's disposal instead.
                        if (session != null)
                        {
                            session.CloseSession();
                        }


                    }
                }
                catch (Exception e)
                {
                    log.Error("error Read Token : " + e);
                    // PKCS#11 errors are recognised by the wrapper's exact exception message,
                    // ignoring case. A wrong or wrongly sized PIN gives 202, an invalid slot 203,
                    // a locked PIN 204, a missing token 205, and an already logged-in user 206.
                    // Anything else gives 207 with the raw message.
                    if (string.Equals(e.Message, "Method C_Login returned CKR_PIN_INCORRECT", StringComparison.OrdinalIgnoreCase) || string.Equals(e.Message, "Method C_Login returned CKR_PIN_LEN_RANGE", StringComparison.OrdinalIgnoreCase))
                    {
                        certDetails.ErrCode = "202";
                        certDetails.ErrMsg = "Incorrect Token Pin";
                        log.Error("ERROR PIN NO :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    }
                    else if (string.Equals(e.Message, "Method C_OpenSession returned CKR_SLOT_ID_INVALID", StringComparison.OrdinalIgnoreCase))
                    {
                        certDetails.ErrCode = "203";
                        certDetails.ErrMsg = "Incorrect Token Type";
                        log.Error("ERROR Token Type :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    }
                    else if (string.Equals(e.Message, "Method C_Login returned CKR_PIN_LOCKED", StringComparison.OrdinalIgnoreCase))
                    {
                        certDetails.ErrCode = "204";
                        certDetails.ErrMsg = "User Pin has been blocked";
                        log.Error("ERROR Locked Token :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    }
                    else if (string.Equals(e.Message, "Method C_OpenSession returned CKR_TOKEN_NOT_PRESENT", StringComparison.OrdinalIgnoreCase))
                    {
                        certDetails.ErrCode = "205";
                        certDetails.ErrMsg = "Token is not present";
                        log.Error("ERROR Token Present :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    }
                    else if (string.Equals(e.Message, "Method C_Login returned CKR_USER_ALREADY_LOGGED_IN", StringComparison.OrdinalIgnoreCase))
                    {
                        certDetails.ErrCode = "206";
                        certDetails.ErrMsg = "Session Error";
                        log.Error("ERROR Login Token :" + certDetails.ErrCode + " - " + certDetails.ErrMsg);
                    }
                    else
                    {
                        certDetails.ErrCode = "207";
                        certDetails.ErrMsg = e.Message;
                        log.Error("Error Read Token : " + e);
                    }

                    return certDetails;
                }
            }
            // Reached after the loop breaks or runs out of certificates, so the result holds the
            // last certificate processed and the codes set for it.
            return certDetails;
        }
    }
}
