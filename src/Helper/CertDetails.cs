/*
 * Holds one certificate's parsed details and the outcome of reading it, as properties settable
 * only within the assembly. CertHelper fills the DN fields, ReadSoftCert adds the certificate
 * data, status and codes, and CertXMLInfoHandler saves and reloads most of the string fields.
 */
using System.Security.Cryptography.X509Certificates;
using Net.Pkcs11Interop.HighLevelAPI;


namespace DranoTec.Helper
{
    public class CertDetails
    {
        public string CertData { get; internal set; }
        /// <summary>
        /// Holds the upper-cased CN of the subject DN, or null when the DN has no CN.
        /// </summary>
        public string UserFullName { get; internal set; }
        public string CertIssuer { get; internal set; }
        public string CertIssuedTo { get; internal set; }
        public string CertSerialNo { get; internal set; }
        public string CertValidFrom { get; internal set; }
        public string CertValidTo { get; internal set; }
        public string CertStatus { get; internal set; }
        public string SessionDue { get; internal set; }
        public string UserTitle { get; internal set; }
        public string UserOrg { get; internal set; }
        public string UserEmail { get; internal set; }
        public string CertStorage { get; internal set; }
        /// <summary>
        /// "000" marks success. Any other value is an error code, with ErrMsg as its text.
        /// </summary>
        public string ErrCode { get; internal set; }
        public string ErrMsg { get; internal set; }
        /// <summary>
        /// ReadSoftCert copies the PIN it was given here. CertXMLInfoHandler does not write it to
        /// the XML file.
        /// </summary>
        public string PinNumber { get; internal set; }
        public string UserCountry { get; internal set; }
        public string CertResource { get; internal set; }
        public string UserSN { get; internal set; }
        public string UserOU { get; internal set; }
        /// <summary>
        /// Holds the SERIALNUMBER attribute of the subject DN, not the certificate's own serial,
        /// which goes in CertSerialNo.
        /// </summary>
        public string userSERIALNUMBER { get; internal set; }
        public string EcourtCompanyInfo { get; internal set; }


        public string UserL { get; internal set; }

        /* SmartCard */
        public string TokenLabel { get; internal set; }
        public string TokenSerialNumber { get; internal set; }
        public string CkaID { get; internal set; }
        public string CkaLabel { get; internal set; }


        public string CertPath { get; internal set; }
        /// <summary>
        /// CertXMLInfoHandler does not write this property or the next two, so they are lost in an
        /// XML round trip.
        /// </summary>
        public Session Session { get; internal set; }
        public X509Certificate2 X5092 { get; internal set; }
        public ObjectHandle objHandle { get; internal set; }

        public string SubjectDN { get; internal set; }

        public string SigAlgo { get; internal set; }

    }
}
