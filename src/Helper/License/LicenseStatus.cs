/*
 * Decides whether the application is licensed and publishes the outcome in static state. CheckLic
 * has ReadLicense pull the encrypted key out of an XML file, decrypts it, and parses the JSON into
 * LicenseInfo. It then classifies the end date into a status code and copies both the decoded
 * limits and that status into the static CheckLicense class, where other code reads them. Failures
 * are mapped to codes by exact exception message. Every path, including the catch, writes
 * LicStatus and LicStatusMsg.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;

namespace DranoTec.Helper.License
{
    public class LicenseStatus
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public StatusInfo CheckLic()
        {
            StatusInfo objStatus = new StatusInfo();
            try
            {
                string passPhrase = KeyProperties.passPhrase();
                string initVector = KeyProperties.initVector();
                string skeySize = KeyProperties.skeySize();
                int keySize = KeyProperties.keySize();

                ReadLicense Read = new ReadLicense();
                string CurPath = Directory.GetCurrentDirectory();
                // The configured file name is appended directly to the working directory with no
                // separator added, so the setting itself has to supply the leading path separator.
                string FileName = System.Configuration.ConfigurationManager.AppSettings.Get("License");
                LicenseKey Lic = Read.ReadLicXML(CurPath + FileName);
                // Only "000" means the file was read; ReadLicXML reports failure as "100", which
                // falls to the no-license branch here.
                if (Lic.ErrCode == "000")
                {
                    EncryptDecryptHelper myEncrypt = new EncryptDecryptHelper(initVector, keySize);
                    // The stored key is decrypted with the pass phrase, and the plaintext is
                    // parsed as JSON; a decrypt or parse failure throws to the catch below.
                    LicenseInfo LicInfo = JsonConvert.DeserializeObject<LicenseInfo>(myEncrypt.DecryptString(Lic.Key, passPhrase));

                    // The decoded values are logged and copied into CheckLicense before the date
                    // is judged, so they stay set even when the license turns out expired.
                    log.Info("license Key : " + Lic.Key);
                    log.Info("Date End : " + LicInfo.DateEnd.ToString());
                    log.Info("Storage : " + LicInfo.StorageType.ToString());
                    log.Info("Local Sign : " + LicInfo.LocalSign.ToString());
                    log.Info("Sign Limit : " + LicInfo.SignLimit.ToString());

                    //save to class
                    CheckLicense.StorageType = LicInfo.StorageType;
                    CheckLicense.DateEnd = LicInfo.DateEnd;
                    CheckLicense.SignLimit = LicInfo.SignLimit;
                    CheckLicense.LocalSign = LicInfo.LocalSign;

                    //for unlimited lic
                    DateTime unlimit = new DateTime(7777, 7, 7);
                    // The sentinel 7777-07-07 marks a license with no end. It is tested first
                    // because it is also later than now and would otherwise get the dated message.
                    if (LicInfo.DateEnd == unlimit)
                    {
                        objStatus.ErrCode = "100";
                        objStatus.ErrMsg = "Unlimited License";

                        log.Info("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                    }
                    else if (LicInfo.DateEnd > DateTime.Now)
                    {
                        // A dated license whose end is still ahead gets the same code "100" as an
                        // unlimited one; only the message differs.
                        objStatus.ErrCode = "100";
                        objStatus.ErrMsg = "License is valid until " + LicInfo.DateEnd.ToString("dd/MM/yyyy");

                        log.Info("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                    }
                    else if (LicInfo.DateEnd < DateTime.Now)
                    {
                        // An end date already past gives "200".
                        objStatus.ErrCode = "200";
                        objStatus.ErrMsg = "License are already expired";

                        log.Info("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                    }
                    else
                    {
                        // Reached only when DateEnd equals DateTime.Now exactly, to the tick.
                        objStatus.ErrCode = "300";
                        objStatus.ErrMsg = "SytaLio app has no license";

                        log.Info("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                    }
                }
                else
                {
                    // A license file that could not be read is reported as no license, with code
                    // "300".
                    objStatus.ErrCode = "300";
                    objStatus.ErrMsg = "SytaLio app has no license";

                    log.Error("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                }

                //save to class
                CheckLicense.LicStatus = Convert.ToInt32(objStatus.ErrCode);
                // Together with the line above, this publishes the result; LicStatus holds ErrCode
                // as an integer, so "200" becomes 200.
                CheckLicense.LicStatusMsg = objStatus.ErrMsg;
            }
            catch (Exception ex)
            {
                // Exceptions are told apart by exact message text. The padding message from a
                // failed decrypt is treated as no license (300), and the Base-64 length message as
                // an invalid key.
                if (string.Equals(ex.Message, "Padding is invalid and cannot be removed."))
                {
                    objStatus.ErrCode = "300";
                    objStatus.ErrMsg = "SytaLio app has no license";
                }
                else if (string.Equals(ex.Message, "Invalid length for a Base-64 char array or string."))
                {
                    objStatus.ErrCode = "010";
                    objStatus.ErrMsg = "License key is invalid";
                }
                else
                {
                    // Any other failure keeps its own message under "010", and only this branch
                    // logs the full exception.
                    objStatus.ErrCode = "010";
                    objStatus.ErrMsg = ex.Message;

                    log.Error("CheckLicense Exception : " + ex);
                }
                log.Error("License Result : " + objStatus.ErrCode + " - " + objStatus.ErrMsg);
                //save to class
                CheckLicense.LicStatus = Convert.ToInt32(objStatus.ErrCode);
                // Convert.ToInt32("010") yields 10, so an invalid key leaves LicStatus at 10.
                CheckLicense.LicStatusMsg = objStatus.ErrMsg;
            }
            return objStatus;
        }

    }

    /// <summary>
    /// Target of the decrypted JSON payload; its property names are what the JSON keys bind to.
    /// </summary>
    public class LicenseInfo
    {
        public DateTime DateEnd { get; set; }
        public int StorageType { get; set; }
        public int LocalSign { get; set; }
        public int SignLimit { get; set; }
    }

    //Save To Class
    public class CheckLicense
    {
        /// <summary>
        /// Process-wide static license state, written by CheckLic and readable anywhere. Each
        /// public property wraps a private static auto-property. Nothing resets these, so every
        /// value keeps its last write until CheckLic runs again.
        /// </summary>
        private static DateTime _dateEnd { get; set; }
        public static DateTime DateEnd
        {
            get { return _dateEnd; }
            set { _dateEnd = value; }
        }

        private static int _stoType { get; set; }
        public static int StorageType
        {
            get { return _stoType; }
            set { _stoType = value; }
        }

        private static int _localSign { get; set; }
        public static int LocalSign
        {
            get { return _localSign; }
            set { _localSign = value; }
        }

        private static int _signLimit { get; set; }
        public static int SignLimit
        {
            get { return _signLimit; }
            set { _signLimit = value; }
        }

        /// <summary>
        /// After CheckLic this is 100, 200, 300 or 10; before CheckLic has run it is the int
        /// default, 0.
        /// </summary>
        private static int _LicStt { get; set; }
        public static int LicStatus
        {
            get { return _LicStt; }
            set { _LicStt = value; }
        }

        private static string _LicSttMsg { get; set; }
        public static string LicStatusMsg
        {
            get { return _LicSttMsg; }
            set { _LicSttMsg = value; }
        }
    }
}
