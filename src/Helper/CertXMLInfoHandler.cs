/*
 * Saves a CertDetails to an XML file and loads one back. WriteCertXML builds a CertInfo root with
 * one child element per string field, saves it and returns a StatusInfo. ReadCertXML streams the
 * file and copies each known element's text into a new CertDetails. The element names written and
 * the case labels read must stay identical, because a name that differs on one side silently drops
 * that field. PinNumber, CertIssuedTo, UserL, EcourtCompanyInfo, the session, certificate and
 * handle objects, and the error fields are not persisted. Both methods catch every exception and
 * report it through ErrCode and ErrMsg.
 */
using System;
using System.IO;
using System.Xml;
using System.Security;

using System.Reflection;

using log4net;

namespace DranoTec.Helper
{
	public class CertXMLInfoHandler
	{
		/// <summary>
		/// Reads add 10 and then 1 to this base, so write errors report "200" and read errors
		/// report "211".
		/// </summary>
		int baseError = 200;

		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Replaces certXmlFile whole on each call, because Save creates or overwrites it and
        /// nothing from an earlier file is kept.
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
                // CertInfo is the only root. Every field below is appended to it rather than to
                // doc, since an XmlDocument allows only one root element.
                doc.AppendChild(elCertInfo);

                //storage
                XmlNode element = doc.CreateElement("CertStorage");
                // The fields are written in a fixed order, but ReadCertXML matches by name, so the
                // order does not matter to it.
                element.InnerText = certdata.CertStorage;
                elCertInfo.AppendChild(element);

                //resource
                element = doc.CreateElement("CertResource");
                element.InnerText = certdata.CertResource;
                elCertInfo.AppendChild(element);

                //create element CertPath
                element = doc.CreateElement("CertPath");
                element.InnerText = certdata.CertPath;
                elCertInfo.AppendChild(element);

                //CertStatus
                element = doc.CreateElement("CertStatus");
                element.InnerText = certdata.CertStatus;
                elCertInfo.AppendChild(element);

                //CertValidFrom
                element = doc.CreateElement("CertValidFrom");
                element.InnerText = certdata.CertValidFrom;
                elCertInfo.AppendChild(element);

                //CertValidTo
                element = doc.CreateElement("CertValidTo");
                element.InnerText = certdata.CertValidTo;
                elCertInfo.AppendChild(element);

                //CertIssuer
                element = doc.CreateElement("CertIssuer");
                element.InnerText = certdata.CertIssuer;
                elCertInfo.AppendChild(element);

                //UserFullName
                element = doc.CreateElement("UserFullName");
                element.InnerText = certdata.UserFullName;
                elCertInfo.AppendChild(element);

                //userSERIALNUMBER
                element = doc.CreateElement("userSERIALNUMBER");
                // XML element names are case-sensitive, so userSERIALNUMBER and certData must keep
                // this exact case on both sides.
                element.InnerText = certdata.userSERIALNUMBER;
                elCertInfo.AppendChild(element);

                //CertSerialNo
                element = doc.CreateElement("CertSerialNo");
                element.InnerText = certdata.CertSerialNo;
                elCertInfo.AppendChild(element);

                //UserEmail
                element = doc.CreateElement("UserEmail");
                element.InnerText = certdata.UserEmail;
                elCertInfo.AppendChild(element);

                //UserSN
                element = doc.CreateElement("UserSN");
                element.InnerText = certdata.UserSN;
                elCertInfo.AppendChild(element);

                //UserOU
                element = doc.CreateElement("UserOU");
                element.InnerText = certdata.UserOU;
                elCertInfo.AppendChild(element);

                //UserCountry
                element = doc.CreateElement("UserCountry");
                element.InnerText = certdata.UserCountry;
                elCertInfo.AppendChild(element);

                //SessionDue
                element = doc.CreateElement("SessionDue");
                element.InnerText = certdata.SessionDue;
                elCertInfo.AppendChild(element);

                //UserTitle
                element = doc.CreateElement("UserTitle");
                element.InnerText = certdata.UserTitle;
                elCertInfo.AppendChild(element);

                //UserOrg
                element = doc.CreateElement("UserOrg");
                element.InnerText = certdata.UserOrg;
                elCertInfo.AppendChild(element);

                //TokenLabel
                element = doc.CreateElement("TokenLabel");
                element.InnerText = certdata.TokenLabel;
                elCertInfo.AppendChild(element);

                //TokenSerialNumber
                element = doc.CreateElement("TokenSerialNumber");
                element.InnerText = certdata.TokenSerialNumber;
                elCertInfo.AppendChild(element);

                //CkaID
                element = doc.CreateElement("CkaID");
                element.InnerText = certdata.CkaID;
                elCertInfo.AppendChild(element);

                //CkaLabel
                element = doc.CreateElement("CkaLabel");
                element.InnerText = certdata.CkaLabel;
                elCertInfo.AppendChild(element);

                //SigAlgo
                element = doc.CreateElement("SigAlgo");
                element.InnerText = certdata.SigAlgo;
                elCertInfo.AppendChild(element);

                //certData
                element = doc.CreateElement("certData");
                // Holds the whole base64 certificate as a single text node.
                element.InnerText = certdata.CertData;
                elCertInfo.AppendChild(element);

                //subjectdn
                element = doc.CreateElement("SubjectDN");
                element.InnerText = certdata.SubjectDN;
                elCertInfo.AppendChild(element);

                // Save needs the target directory to exist. A bad path or a denied write throws
                // and ends in the catch below.
                doc.Save(certXmlFile);

                // "000" is the code ReadSoftCert checks before reporting its own success.
                result.ErrCode = "000";
                result.ErrMsg = "Success";
                return result;

            }
            catch (Exception ex)
            {
                // Any failure, whether building the document or saving it, gives ErrCode "200"
                // with the exception's message.
                result.ErrCode = errBase.ToString();
                result.ErrMsg = ex.Message;

				log.Error("Exception WriteCertXML : " + ex);
                return result;
            }
        }

        /// <summary>
        /// Reads a file in the layout WriteCertXML produces. Elements absent from the file leave
        /// their properties null.
        /// </summary>
        public CertDetails ReadCertXML(string certXmlFile)
        {
			CertDetails readCertStatus = new CertDetails();

            var errBase = baseError + 10;

            try
            {

                // XmlReader.Create throws for a missing file, which lands in the catch with code
                // "211".
                using (XmlReader reader = XmlReader.Create(certXmlFile))
                {
                    while (reader.Read())
                    {

                        // IsStartElement skips whitespace and the declaration and is true on
                        // opening tags. The CertInfo root matches no case and is passed over.
                        if (reader.IsStartElement())
                        {
                            //return only when you have START tag  
                            switch (reader.Name)
                            {
                                // Unknown element names are ignored, and an element repeated in
                                // the file overwrites the earlier value.
                                case "CertSerialNo":
                                    // ReadString returns the element's text, or an empty string
                                    // for an empty element, and leaves the reader on the end tag
                                    // for the next Read.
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

                // Fields read before the failure stay set, so a caller must check ErrCode rather
                // than test individual fields.
                readCertStatus.ErrCode = (errBase + 1).ToString();
                readCertStatus.ErrMsg = ex.Message;

                return readCertStatus;
            }

            // Success is set only after the reader reaches the end of the file without throwing.
            readCertStatus.ErrCode = "000";
            readCertStatus.ErrMsg = "Success";

            return readCertStatus;
        }
	}
}
