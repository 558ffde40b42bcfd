/*
 * Opens a license XML file and takes the text of its LicenseKey element, reporting through
 * ErrCode: "000" on success, or "100" with the exception message when opening or parsing fails.
 */
using log4net;
using System;
using System.IO;
using System.Xml;

namespace DranoTec.Helper.License
{
    public class ReadLicense
    {
       
        public LicenseKey ReadLicXML(string LicenseFile)
        {
            LicenseKey objLic = new LicenseKey();
            try
            {
                using (XmlReader reader = XmlReader.Create(LicenseFile))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            switch (reader.Name.ToString())
                            {
                                case "LicenseKey":
                                    // Every LicenseKey element is read, so with several the last
                                    // one wins; with none, Key stays null and the result is still
                                    // "000".
                                    objLic.Key = reader.ReadString();
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Here "100" means failure, unlike its meaning in CheckLic.
                objLic.ErrCode = "100";
                objLic.ErrMsg = ex.Message;
                return objLic;
            }
            objLic.ErrCode = "000";
            objLic.ErrMsg = "Success";
            return objLic;
        }
    }
}
