using System;
using System.IO;
using System.Xml;
using System.Security;

using System.Reflection;

using log4net;

namespace DranoTec.Helper
{
	/// <summary>
	/// Writes and reads a flat XML file with a CertInfo root and one child element per field.
	/// </summary>
	public class CertXMLInfoHandler
	{
		/// <summary>
		/// Base for error codes: writing fails with 200 and reading with 211.
		/// </summary>
		int baseError = 200;

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds a fresh document every time and overwrites the file. A null field becomes an
        /// empty element. Returns "000" on success or 200 with the exception message.
        /// </summary>
        public StatusInfo WriteCertXML(string certXmlFile, CertDetails certdata)
        {
            var errBase = baseError;
			StatusInfo result = new StatusInfo();

            try
            {



                // Create the XmlDocument.
                XmlDocument doc = new XmlDocument();



                //create element CerInfo
                XmlNode elCertInfo = doc.CreateElement("CertInfo");
                doc.AppendChild(elCertInfo);

                //storage
                XmlNode elEmail = doc.CreateElement("CertStorage");
                elEmail.InnerText = certdata.CertStorage;
                elCertInfo.AppendChild(elEmail);

                //resource
                elEmail = doc.CreateElement("CertResource");
                elEmail.InnerText = certdata.CertResource;
                elCertInfo.AppendChild(elEmail);

                //create element CertPath
                elEmail = doc.CreateElement("CertPath");
                elEmail.InnerText = certdata.CertPath;
                elCertInfo.AppendChild(elEmail);

                //CertStatus
                elEmail = doc.CreateElement("CertStatus");
                elEmail.InnerText = certdata.CertStatus;
                elCertInfo.AppendChild(elEmail);

                //CertValidFrom
                elEmail = doc.CreateElement("CertValidFrom");
                elEmail.InnerText = certdata.CertValidFrom;
                elCertInfo.AppendChild(elEmail);

                //CertValidTo
                elEmail = doc.CreateElement("CertValidTo");
                elEmail.InnerText = certdata.CertValidTo;
                elCertInfo.AppendChild(elEmail);

                //CertIssuer
                elEmail = doc.CreateElement("CertIssuer");
                elEmail.InnerText = certdata.CertIssuer;
                elCertInfo.AppendChild(elEmail);

                //UserFullName
                elEmail = doc.CreateElement("UserFullName");
                elEmail.InnerText = certdata.UserFullName;
                elCertInfo.AppendChild(elEmail);

                //userSERIALNUMBER
                elEmail = doc.CreateElement("userSERIALNUMBER");
                elEmail.InnerText = certdata.userSERIALNUMBER;
                elCertInfo.AppendChild(elEmail);

                //CertSerialNo
                elEmail = doc.CreateElement("CertSerialNo");
                elEmail.InnerText = certdata.CertSerialNo;
                elCertInfo.AppendChild(elEmail);

                //UserEmail
                elEmail = doc.CreateElement("UserEmail");
                elEmail.InnerText = certdata.UserEmail;
                elCertInfo.AppendChild(elEmail);

                //UserSN
                elEmail = doc.CreateElement("UserSN");
                elEmail.InnerText = certdata.UserSN;
                elCertInfo.AppendChild(elEmail);

                //UserOU
                elEmail = doc.CreateElement("UserOU");
                elEmail.InnerText = certdata.UserOU;
                elCertInfo.AppendChild(elEmail);

                //UserCountry
                elEmail = doc.CreateElement("UserCountry");
                elEmail.InnerText = certdata.UserCountry;
                elCertInfo.AppendChild(elEmail);

                //SessionDue
                elEmail = doc.CreateElement("SessionDue");
                elEmail.InnerText = certdata.SessionDue;
                elCertInfo.AppendChild(elEmail);

                //UserTitle
                elEmail = doc.CreateElement("UserTitle");
                elEmail.InnerText = certdata.UserTitle;
                elCertInfo.AppendChild(elEmail);

                //UserOrg
                elEmail = doc.CreateElement("UserOrg");
                elEmail.InnerText = certdata.UserOrg;
                elCertInfo.AppendChild(elEmail);

                //TokenLabel
                elEmail = doc.CreateElement("TokenLabel");
                elEmail.InnerText = certdata.TokenLabel;
                elCertInfo.AppendChild(elEmail);

                //TokenSerialNumber
                elEmail = doc.CreateElement("TokenSerialNumber");
                elEmail.InnerText = certdata.TokenSerialNumber;
                elCertInfo.AppendChild(elEmail);

                //CkaID
                elEmail = doc.CreateElement("CkaID");
                elEmail.InnerText = certdata.CkaID;
                elCertInfo.AppendChild(elEmail);

                //CkaLabel
                elEmail = doc.CreateElement("CkaLabel");
                elEmail.InnerText = certdata.CkaLabel;
                elCertInfo.AppendChild(elEmail);

                //SigAlgo
                elEmail = doc.CreateElement("SigAlgo");
                elEmail.InnerText = certdata.SigAlgo;
                elCertInfo.AppendChild(elEmail);

                //certData
                elEmail = doc.CreateElement("certData");
                elEmail.InnerText = certdata.CertData;
                elCertInfo.AppendChild(elEmail);

                //subjectdn
                elEmail = doc.CreateElement("SubjectDN");
                elEmail.InnerText = certdata.SubjectDN;
                elCertInfo.AppendChild(elEmail);

                // Saving replaces any existing file at that path.
                doc.Save(certXmlFile);

                result.ErrCode = "000";
                result.ErrMsg = "Success";
                return result;

            }
            catch (Exception ex)
            {
                result.ErrCode = errBase.ToString();
                result.ErrMsg = ex.Message;

				log.Error("Exception WriteCertXML : " + ex);
                return result;
            }
        }

        /// <summary>
        /// Reads elements by name and ignores unknown ones. If a name repeats, the last value wins.
        /// PinNumber is never written, so it stays null here.
        /// </summary>
        public CertDetails ReadCertXML(string certXmlFile)
        {
			CertDetails readCertStatus = new CertDetails();

            var errBase = baseError + 10;

            try
            {

                using (XmlReader reader = XmlReader.Create(certXmlFile))
                {
                    while (reader.Read())
                    {

                        if (reader.IsStartElement())
                        {
                            //return only when you have START tag  
                            switch (reader.Name.ToString())
                            {
                                case "CertSerialNo":
                                    // ReadString returns the element's text and moves the reader
                                    // past it.
                                    readCertStatus.CertSerialNo = reader.ReadString();
                                    break;
                                case "CertValidFrom":
                                    readCertStatus.CertValidFrom = reader.ReadString();
                                    break;
                                case "CertValidTo":
                                    readCertStatus.CertValidTo = reader.ReadString();
                                    break;
                                case "CertIssuer":
                                    readCertStatus.CertIssuer = reader.ReadString();
                                    break;
                                case "UserFullName":
                                    readCertStatus.UserFullName = reader.ReadString();
                                    break;
                                case "userSERIALNUMBER":
                                    readCertStatus.userSERIALNUMBER = reader.ReadString();
                                    break;
                                case "UserEmail":
                                    readCertStatus.UserEmail = reader.ReadString();
                                    break;
                                case "UserSN":
                                    readCertStatus.UserSN = reader.ReadString();
                                    break;
                                case "UserOU":
                                    readCertStatus.UserOU = reader.ReadString();
                                    break;
                                case "UserCountry":
                                    readCertStatus.UserCountry = reader.ReadString();
                                    break;
                                case "SessionDue":
                                    readCertStatus.SessionDue = reader.ReadString();
                                    break;
                                case "UserTitle":
                                    readCertStatus.UserTitle = reader.ReadString();
                                    break;
                                case "UserOrg":
                                    readCertStatus.UserOrg = reader.ReadString();
                                    break;
                                case "CertStatus":
                                    readCertStatus.CertStatus = reader.ReadString();
                                    break;
                                case "CertStorage":
                                    readCertStatus.CertStorage = reader.ReadString();
                                    break;
                                case "CertResource":
                                    readCertStatus.CertResource = reader.ReadString();
                                    break;
                                case "CertPath":
                                    readCertStatus.CertPath = reader.ReadString();
                                    break;
                                case "TokenLabel":
                                    readCertStatus.TokenLabel = reader.ReadString();
                                    break;
                                case "TokenSerialNumber":
                                    readCertStatus.TokenSerialNumber = reader.ReadString();
                                    break;
                                case "CkaID":
                                    readCertStatus.CkaID = reader.ReadString();
                                    break;
                                case "CkaLabel":
                                    readCertStatus.CkaLabel = reader.ReadString();
                                    break;
                                case "SigAlgo":
                                    readCertStatus.SigAlgo = reader.ReadString();
                                    break;
                                case "certData":
                                    readCertStatus.CertData = reader.ReadString();
                                    break;
                                case "SubjectDN":
                                    readCertStatus.SubjectDN = reader.ReadString();
                                    break;
                            }
                        }

                    }
                }

            }
            catch (Exception ex)
            {
				log.Error("Exception ReadCertXML : " + ex);

                // 210 + 1 gives 211 for any read or parse failure.
                readCertStatus.ErrCode = (errBase + 1).ToString();
                readCertStatus.ErrMsg = ex.Message;

                return readCertStatus;
            }

            // Success is set only after the whole file was read without an exception.
            readCertStatus.ErrCode = "000";
            readCertStatus.ErrMsg = "Success";

            return readCertStatus;
        }
	}
}
