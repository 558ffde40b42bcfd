/*
 * Loads a PKCS#12 soft certificate with its PIN, adds its certificate to the current user's
 * personal store, and builds a CertDetails from the subject and issuer DNs. It then asks the
 * verifier web service for the certificate's status and saves the details to an XML file named in
 * app settings. GetSoftCert checks the parameters and turns exceptions thrown while opening the
 * file into codes 202, 203 and 204. SoftCertRead returns 201 for an unknown type, the service's
 * code for an unmapped status, 206 for other errors, and the XML writer's code on a failed save.
 * ErrCode "000" means every step succeeded.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

using System.Security.AccessControl;
using System.Security.Principal;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System.Reflection;
using log4net;
using DranoTec.Handler;

namespace DranoTec.Helper
{
	internal class ReadSoftCert
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public CertDetails GetSoftCert(string softCertType, string certPath, string pin)
        {
            // Validation runs first, but its result is used only after logging. The PIN is logged
            // only by its length, or 0 when null.
            var ret_validate = ValidateParameter(softCertType, certPath, pin);

            log.Info("certStorage : " + softCertType);
            log.Info("certPath : " + certPath);
            log.Info("pin : " + (pin == null ? 0 : pin.Length));

            CertDetails certData = new CertDetails();

            if (ret_validate == false)
            {
                // Returned before any file access when any of the three parameters is null or
                // empty.
                certData.ErrCode = "200";
                certData.ErrMsg = "Missing required parameter";

                log.Error("ERROR Validate Parameter :" + certData.ErrCode + " - " + certData.ErrMsg);
                return certData;
            }

            try
            {
                certData = SoftCertRead(softCertType, certPath, pin);
            }
            catch (Exception e)
            {
                // A missing file is told apart by the exception's type, a wrong PIN by the wording of
                // BouncyCastle's PKCS#12 integrity check.
                if (e is FileNotFoundException)
                {
                    certData.ErrCode = "202";
                    certData.ErrMsg = "System cannot find SoftCert, please configure your digital certificate in SytaLio Desktop";

                    log.Error("ERROR SoftCert File :" + certData.ErrCode + " - " + certData.ErrMsg);
                }
                else if (e.Message.CaseInsensitiveContains("MAC invalid - wrong password", StringComparison.CurrentCultureIgnoreCase))
                {
                    certData.ErrCode = "203";
                    certData.ErrMsg = "Incorrect SoftCert Pin";

                    log.Error("ERROR SoftCert Type :" + certData.ErrCode + " - " + certData.ErrMsg);
                }
                else
                {
                    // Any other failure, such as a damaged file, passes the exception message
                    // through as 204.
                    certData.ErrCode = "204";
                    certData.ErrMsg = e.Message;

                    log.Error("Error Read SoftCert : " + e);
                }

                return certData;

            }
            return certData;
        }

        /// <summary>
        /// Whitespace-only values pass, since only null and empty strings are rejected.
        /// </summary>
        public bool ValidateParameter(string softCertType, string certPath, string pinNumber)
        {
			log.Info("Validate Parameter : certResource , certPath & pinNumber");

			if (string.IsNullOrEmpty(softCertType))
            {
                return false;
            }

            if (string.IsNullOrEmpty(certPath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(pinNumber))
            {
                return false;
            }

            return true;
        }

		public CertDetails SoftCertRead(string softCertType, string certPath, string pin)
		{

            CertDetails certData = new CertDetails();

            // The bytes are not used. The call throws FileNotFoundException for a missing path
            // before the store is opened, and GetSoftCert maps that to 202.
            File.ReadAllBytes(certPath);

			/* Directly from FileStream to Store*/
			//start

			Pkcs12Store store;
			using (FileStream certStream = new FileStream (certPath, FileMode.Open, FileAccess.Read))
			{
				// The PKCS#12 store checks its integrity with the PIN, so a wrong PIN throws here
				// and reaches GetSoftCert's 203 branch.
				store = new Pkcs12Store (certStream, pin.ToCharArray());
			}
			string keyAlias = string.Empty;

			// The first alias with a private key wins. If there is none, keyAlias stays empty.
			foreach (string alias in store.Aliases)
			{
				if (store.IsKeyEntry(alias) && store.GetKey(alias).Key.IsPrivate)
				{
					keyAlias = alias;
					break;
				}
			}

			//end


			using (X509Certificate2 x509cert = new X509Certificate2(DotNetUtilities.ToX509Certificate(store.GetCertificate(keyAlias).Certificate)))
			{

				// StoreName.My with no location opens the current user's personal store. Only the
				// certificate is added: it is rebuilt from the BouncyCastle certificate alone, so
				// no private key goes with it.
				X509Store x509Store = new X509Store(StoreName.My);

				// Open for read-write
				x509Store.Open(OpenFlags.ReadWrite);

				x509Store.Add(x509cert);
				x509Store.Close();

				log.Info("\r\n************* User Certificate Detail P12 Format ***********************\r\n");

					log.Info("Issuer: " + x509cert.Issuer + "\n");
					log.Info("Subject: " + x509cert.Subject + "\n");
					log.Info("Subject: " + x509cert.SerialNumber + "\n");
					log.Info("Valid From: " + x509cert.NotBefore.ToString() + "\n");
					log.Info("Valid To: " + x509cert.NotAfter.ToString() + "\n");


					byte[] rawDataCert = x509cert.GetRawCertData();

					// write base 64 string 
					log.Info("Write Base64 string");

					// CertData keeps this bare base64, while the verifier receives the PEM form
					// built below.
					string certBase64 = Convert.ToBase64String(rawDataCert);

					// Builds the PEM form, with the whole base64 text on one line between the
					// markers.
					string certString = "-----BEGIN CERTIFICATE-----\n" + certBase64 + "\n-----END CERTIFICATE-----";


					log.Info("ENCODED : " + certString);

					// write base 64 ended

					var subjectdn = x509cert.Subject;

					// The helper returns a fresh CertDetails, which replaces the empty one created
					// above.
					CertHelper certReadHelper = new CertHelper();


                    // Errors from here on, including the service call and the XML write, are
                    // caught below as 206 rather than by GetSoftCert.
                    try
                    {		


                        // Types are matched exactly and case-sensitively. "ST3 Ace", "ST3/GPKI"
                        // and "SytaLio" all use ALSAVIA parsing.
                        if (softCertType == "ST3 Ace")
                        {
                            certData = certReadHelper.ALSAVIACert("ALSAVIA", subjectdn);
                        }
                        else if (softCertType == "GPKI")
                        {
                            certData = certReadHelper.GPKICert("GPKI", subjectdn);
                        }
						else if (softCertType == "ST3/GPKI")
						{
							certData = certReadHelper.ALSAVIACert("ALSAVIA", subjectdn);
						}
						else if (softCertType == "SytaLio")
						{
							certData = certReadHelper.ALSAVIACert("ALSAVIA", subjectdn);
						}
						else if (softCertType == "SafeNet")
						{
							//certEcourtCert
							certData = certReadHelper.ECourtCert("SafeNet", subjectdn);
						}
                        else
                        {
                            log.Error("ERROR Not In List :" + certData.ErrCode + " - " + certData.ErrMsg);

                            // Returned before the status check and the XML write, with only these
                            // two fields set.
                            certData.ErrCode = "201";
                            certData.ErrMsg = "SoftCert type not yet supported";

                            return certData;
                        }


		                //ISSUER DN PARSE
		                 string[] subjData = x509cert.Issuer.Split(',');
		                 string certIssuedBy = null;
		                 string value = null;

		                 // The issuer DN is split on every comma and equals sign, and the loop
		                 // stops at the first CN. A component without '=' has no value.
		                 for (int s = 0; s < subjData.Length; s++)
		                 {

		                     var parts = subjData[s].Split('=');
		                     var key = parts[0].Trim().ToUpper();
		                     value = parts.Length > 1 ? parts[1].Trim() : null;

		                     if (key == "CN")
		                     {
		                         certIssuedBy = value;

		                         break;
		                     }

		                 }

                        // SerialNumber is the certificate serial as a hex string. The two date
                        // strings are in local time and the current culture's format.
                        var serialNumber = x509cert.SerialNumber;

                         var validFrom = x509cert.GetEffectiveDateString();
                         var validTo = x509cert.GetExpirationDateString();


		                log.Info("IssuerCN :" + certIssuedBy);
		                log.Info("serialNumber :" + serialNumber);
		                log.Info("Startdate :" + validFrom);
		                log.Info("Enddate :" + validTo);


						// start check cert revoked

						CertVerifierWSClient certChecker = new CertVerifierWSClient();

						StatusInfo readCertStatus = certChecker.GetCertStatus(certString);

						log.Info("CertVerifierWSClient call status: " + readCertStatus.ErrCode + "-" + readCertStatus.ErrMsg);

						string certStatus = null;

						// Maps service codes: "000" to Valid, "-301" to Revoked, "-203" to
						// Expired, and "-204" to the service's own message. A Revoked or Expired
						// result still ends with ErrCode "000" if the XML save succeeds, so
						// callers must read CertStatus as well as ErrCode.
						if (readCertStatus.ErrCode == "000")
						{
							certStatus = "Valid";
						}
						else if (readCertStatus.ErrCode == "-301")
						{
							certStatus = "Revoked";
						}
						else if (readCertStatus.ErrCode == "-203")
						{
							certStatus = "Expired";
						}
						else if (readCertStatus.ErrCode == "-204")
						{
							certStatus = readCertStatus.ErrMsg;
						}
						else
						{
							// Any other code returns the service's code and message unchanged,
							// with no subject, issuer or status fields set and no XML written.
							certData.ErrCode = readCertStatus.ErrCode;
							certData.ErrMsg = readCertStatus.ErrMsg;

							log.Info("CertVerifierWSClient call status: " + readCertStatus.ErrCode + "-" + readCertStatus.ErrMsg);

							return certData;
						}


						//end


                        certData.SubjectDN = subjectdn;
                        certData.CertIssuer = certIssuedBy;
                        certData.CertData = certBase64;
                        certData.CertSerialNo = serialNumber;
                        certData.CertValidFrom = validFrom;
                        certData.CertValidTo = validTo;
                        certData.PinNumber = pin;
                        // Upper-cased, so "Valid" is stored as "VALID".
                        certData.CertStatus = certStatus.ToUpper();
                        certData.CertResource = "SoftCert";
                        certData.CertStorage = "SoftCert";
                        certData.CertPath = certPath;


                        //Update XML / CERT INFO MANAGEMENT
                        log.Info("WRITE XML starts");

                        // The setting is appended to the working directory with no separator
                        // added, so it must start with one, as in "/certinfo.xml".
                        var CurrentDir = Directory.GetCurrentDirectory();

                        CertXMLInfoHandler certReadXML = new CertXMLInfoHandler();
                        var getCertDataValue = System.Configuration.ConfigurationManager.AppSettings.Get("CertData");

                        var xmlData = certReadXML.WriteCertXML(CurrentDir + getCertDataValue, certData);
                               
		


                        // This is the only path to success. A failed save passes on WriteCertXML's
                        // "200" and its message.
                        if (xmlData.ErrCode == "000")
                        {
                            certData.ErrCode = "000";
                            certData.ErrMsg = "Read SoftCert Success";

                            log.Info("WRITE XML success");
                        }
                        else
                        {
                            certData.ErrCode = xmlData.ErrCode;
                            certData.ErrMsg = xmlData.ErrMsg;

                            log.Error("WRITE XML failed: " + xmlData.ErrCode + " - " + xmlData.ErrMsg);
                        }


                    }
                    catch (Exception e)
                    {
                        // Fields already set on certData stay set, so only ErrCode tells whether
                        // the result is complete.
                        certData.ErrCode = "206";
                        certData.ErrMsg = e.Message;

						log.Error("Error Read SoftCert : " + e);

                    }


                    x509cert.Dispose();

            }

            return certData;
		}

        /// <summary>
        /// Loads a certificate file and adds it to the local machine's TrustedPublisher store.
        /// </summary>
        private static void InstallCertificate(string cerFileName)
        {
            //Instantiate an X509 Certificate
            X509Certificate2 x509cert = new X509Certificate2(cerFileName);

            X509Store store = new X509Store(StoreName.TrustedPublisher, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);

            store.Add(x509cert);

            store.Close();
        }
	}
}
