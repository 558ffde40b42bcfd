/*
 * Turns an X.509 subject DN string into a CertDetails, with one method per token family. Each
 * method splits the DN on commas and each component on '=', trims and upper-cases the key, and for
 * every wanted key scans the components and keeps the first value with that key. Only components
 * with exactly one '=' count. The methods differ in the keys they look for and the fields they
 * fill. None of them sets ErrCode or ErrMsg, so the caller decides the outcome, and the tokenType
 * argument is only logged.
 */
using log4net;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Math;

using System;
using System.Reflection;
using System.Security.Cryptography;

using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;


namespace DranoTec.Helper
{
    class CertHelper
    {
        /// <summary>
        /// Gives each class its own logger, named after the declaring type found by reflection when
        /// the type is initialized.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //for GPKI
        public CertDetails GPKICert(string tokenType, string subjectdn)
        {

			// Fills UserCountry, UserSN, userSERIALNUMBER and UserFullName from C, SN,
			// SERIALNUMBER and CN. For "CN=Test User, SERIALNUMBER=880101, C=MY" this gives
			// UserFullName "TEST USER", userSERIALNUMBER "880101", UserCountry "MY" and a null
			// UserSN.
			log.Info(" GPKICert : " + tokenType);

            CertDetails certData = new CertDetails();


            // The outer loop runs once per entry, so this order only sets the order of scanning,
            // not which value wins.
            string[] wantedKeys = { "C", "SN", "SERIALNUMBER", "CN" };

            string gpki_c = null;
            string gpki_surname = null;
            string gpki_serialnumber = null;
            string gpki_cn = null;


            for (int j = 0; j < wantedKeys.Length; j++)
            {

                // The same split is redone on every pass of the outer loop and gives the same
                // array each time.
                string[] subjData = subjectdn.Split(',');
                string value = null;

                // A DN with no comma yields nothing. gpki_cn then stays null, and so does the full name.
                if (subjData.Length > 1)
                {
                    for (int s = 0; s < subjData.Length; s++)
                    {

                        // A value that itself holds '=' gives three or more parts and is skipped.
                        // A comma inside a value, escaped or not, still splits the component in
                        // two, because Split knows nothing of DN escaping.
                        var parts = subjData[s].Split('=');

                        if (parts.Length == 2)
                        {
                            // Trim removes the space after each comma, so " cn=Test" matches CN.
                            // The value keeps its own case.
                            var key = parts[0].Trim().ToUpper();
                            value = parts[1].Trim();

                            // The key is already upper-cased, so the ignore-case comparison
                            // changes nothing for these ASCII keys.
                            if (string.Equals(key, wantedKeys[j], StringComparison.OrdinalIgnoreCase))
                            {
                                if (string.Equals(key, "C", StringComparison.OrdinalIgnoreCase))
                                {
                                    gpki_c = value;
                                    // Break ends the scan for this key at the first match, so with
                                    // two C components the first one wins.
                                    break;
                                }

                                if (string.Equals(key, "SN", StringComparison.OrdinalIgnoreCase))
                                {
                                    gpki_surname = value;
                                    break;
                                }

                                if (string.Equals(key, "SERIALNUMBER", StringComparison.OrdinalIgnoreCase))
                                {
                                    gpki_serialnumber = value;
                                    break;
                                }

                                if (string.Equals(key, "CN", StringComparison.OrdinalIgnoreCase))
                                {
                                    gpki_cn = value;
                                    break;
                                }

                            }
                        }
                    }
                }
            }

            certData.UserCountry = gpki_c;
            certData.UserSN = gpki_surname;
            certData.userSERIALNUMBER = gpki_serialnumber;
            // Null when the DN has no CN.
            certData.UserFullName = gpki_cn?.ToUpper();

            // Concatenating null gives an empty string, so a missing attribute logs nothing after
            // the colon.
            log.Info("gpki_c :" + gpki_c);
            log.Info("gpki_surname :" + gpki_surname);
            log.Info("gpki_serialnumber :" + gpki_serialnumber);
            log.Info("gpki_cn :" + gpki_cn);

            return certData;
        }

        //for Ecourt/SafeNet
        public CertDetails ECourtCert(string tokenType, string subjectdn)
        {
			// Fills userSERIALNUMBER, UserEmail, UserFullName and UserOrg from SERIALNUMBER, E,
			// CN, OU and O.
			log.Info(" ECourtCert : " + tokenType);

            CertDetails certData = new CertDetails();

            string[] wantedKeys = { "SERIALNUMBER", "E", "CN", "OU", "O", "L" };

            string ecourt_L = null;

            string ecourt_SERIALNUMBER = null;
            string ecourt_E = null;
            string ecourt_CN = null;
            string ecourt_OU = null;
            string ecourt_O = null;

            for (int j = 0; j < wantedKeys.Length; j++)
            {

                string[] subjData = subjectdn.Split(',');
                string value = null;

                if (subjData.Length > 1)
                {
                    for (int s = 0; s < subjData.Length; s++)
                    {

                        var parts = subjData[s].Split('=');

                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim().ToUpper();
                            value = parts[1].Trim();

                            // Ordinal equality on the upper-cased key keeps the O pass from
                            // matching OU components, and the reverse.
                            if (key == wantedKeys[j])
                            {
                                if (string.Equals(key, "SERIALNUMBER", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_SERIALNUMBER = value;
                                    break;
                                }

                                if (string.Equals(key, "E", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_E = value;
                                    break;
                                }

                                if (string.Equals(key, "CN", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_CN = value;
                                    break;
                                }

                                if (key == "OU")
                                {
                                    ecourt_OU = value;
                                    break;
                                }

                                if (key == "O")
                                {
                                    ecourt_O = value;
                                    break;
                                }

                                if (key == "L")
                                {
                                    ecourt_L = value;
                                    break;
                                }


                            }
                        }
                    }
                }
            }

            certData.userSERIALNUMBER = ecourt_SERIALNUMBER;
            certData.UserEmail = ecourt_E;
            // Null when no CN was found.
            certData.UserFullName = ecourt_CN?.ToUpper();

            // Null parts join as empty strings. OU=Finance with O=Example Bank gives
            // "Finance-Example Bank", O=Example Bank alone gives "-Example Bank", and neither
            // gives "-".
            certData.UserOrg = ecourt_OU + "-" + ecourt_O;

            log.Info("ecourt_L : " + ecourt_L);

            log.Info("ecourt_SERIALNUMBER :" + ecourt_SERIALNUMBER);
            log.Info("ecourt_E :" + ecourt_E);
            log.Info("ecourt_CN :" + ecourt_CN?.ToUpper());
            log.Info("ecourt_OU :" + ecourt_OU);
            log.Info("ecourt_O :" + ecourt_O);


            return certData;
        }

        //for mykey
        public CertDetails MykeyCert(string tokenType, string subjectdn)
        {
            // Fills UserEmail, userSERIALNUMBER, UserFullName and UserCountry from E,
            // SERIALNUMBER, CN and C.
            log.Info(" MykeyCert : " + tokenType);

            CertDetails certData = new CertDetails();

            string[] wantedKeys = { "E", "SERIALNUMBER", "CN", "C" };

            string mykeyEmail = null;

            string mykey_SERIALNUMBER = null;
            string mykeyCN = null;
            string mykeyC = null;

            for (int j = 0; j < wantedKeys.Length; j++)
            {

                string[] subjData = subjectdn.Split(',');
                string value = null;

				// Logged once per wanted key, so the component count appears four times per call.
				log.Info("partsdn :" + subjData.Length);

				if (subjData.Length > 1)
                {
                    for (int s = 0; s < subjData.Length; s++)
                    {

                        var parts = subjData[s].Split('=');

						// Logs the part count of every component, which shows which ones were
						// skipped for not having exactly two parts.
						log.Info("length: " + parts.Length);

						if (parts.Length == 2)
                        {
                            var key = parts[0].Trim().ToUpper();
                            value = parts[1].Trim();

                            // Plain == works here because the key was upper-cased and every wanted
                            // key is upper-case. A mixed-case entry in wantedKeys would never
                            // match.
                            if (key == wantedKeys[j])
                            {
                                // Logs each matched value before it is stored.
                                log.Info(value);

                                if (key == "E")
                                {
                                    mykeyEmail = value;
                                    break;
                                }

                                if (key == "SERIALNUMBER")
                                {
                                    mykey_SERIALNUMBER = value;
                                    break;
                                }

                                if (key == "CN")
                                {
                                    mykeyCN = value;
                                    break;
                                }

                                if (key == "C")
                                {
                                    mykeyC = value;
                                    break;
                                }
                            }
                        }
                    }
                }
            }

            certData.UserEmail = mykeyEmail;
            certData.userSERIALNUMBER = mykey_SERIALNUMBER;
            // Null when no CN was found.
            certData.UserFullName = mykeyCN?.ToUpper();
            certData.UserCountry = mykeyC;

            log.Info("MykeyCert_E :" + mykeyEmail);
            log.Info("MykeyCert_SERIALNUMBER :" + mykey_SERIALNUMBER);
            log.Info("MykeyCert_CN :" + mykeyCN);
            log.Info("MykeyCert_C :" + mykeyC);


            return certData;
        }

        //for ALSAVIACert
        public CertDetails ALSAVIACert(string tokenType, string subjectdn)
        {
            // Fills the same four fields as ECourtCert from the same six keys.
            log.Info(" ECourtCert : " + tokenType);

            CertDetails certData = new CertDetails();

            string[] wantedKeys = { "SERIALNUMBER", "E", "CN", "OU", "O", "L" };

            string ecourt_L = null;

            string ecourt_SERIALNUMBER = null;
            string ecourt_E = null;
            string ecourt_CN = null;
            string ecourt_OU = null;
            string ecourt_O = null;

            // Same parsing as ECourtCert: the first match per key, components without exactly one
            // '=' skipped, and no full name when CN is missing.
            for (int j = 0; j < wantedKeys.Length; j++)
            {

                string[] subjData = subjectdn.Split(',');
                string value = null;

                if (subjData.Length > 1)
                {
                    for (int s = 0; s < subjData.Length; s++)
                    {

                        var parts = subjData[s].Split('=');

                        if (parts.Length == 2)
                        {
                            var key = parts[0].Trim().ToUpper();
                            value = parts[1].Trim();

                            if (key == wantedKeys[j])
                            {
                                if (string.Equals(key, "SERIALNUMBER", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_SERIALNUMBER = value;
                                    break;
                                }

                                if (string.Equals(key, "E", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_E = value;
                                    break;
                                }

                                if (string.Equals(key, "CN", StringComparison.OrdinalIgnoreCase))
                                {
                                    ecourt_CN = value;
                                    break;
                                }

                                if (key == "OU")
                                {
                                    ecourt_OU = value;
                                    break;
                                }

                                if (key == "O")
                                {
                                    ecourt_O = value;
                                    break;
                                }

                                if (key == "L")
                                {
                                    ecourt_L = value;
                                    break;
                                }


                            }
                        }
                    }
                }
            }

            certData.userSERIALNUMBER = ecourt_SERIALNUMBER;
            certData.UserEmail = ecourt_E;
            // Stores the upper-cased CN, or null when the DN has no CN component.
            certData.UserFullName = ecourt_CN?.ToUpper();

            // Built as in ECourtCert, so a DN with neither OU nor O still yields "-".
            certData.UserOrg = ecourt_OU + "-" + ecourt_O;

            log.Info("ecourt_L : " + ecourt_L);

            log.Info("ecourt_SERIALNUMBER :" + ecourt_SERIALNUMBER);
            log.Info("ecourt_E :" + ecourt_E);
            log.Info("ecourt_CN :" + ecourt_CN?.ToUpper());
            log.Info("ecourt_OU :" + ecourt_OU);
            log.Info("ecourt_O :" + ecourt_O);


            return certData;
        }
    }
}
