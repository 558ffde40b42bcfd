using System.IO;
using DranoTec.Helper;
using DranoTec.Helper.License;
using Xunit;

namespace DranoTec.Tests
{
    public class CertInfoTests
    {
        [Fact]
        public void CertInfoXmlReadsBackWhatWasWritten()
        {
            string file = Path.GetTempFileName();
            var written = new CertDetails { UserFullName = "ALI & SONS <LTD>", UserEmail = "a&b@example.com", UserOrg = "Signing-Example & Sons", CertStorage = "SoftCert", userSERIALNUMBER = "900101015555", CertData = "MIIB" };

            Assert.Equal("000", new CertXMLInfoHandler().WriteCertXML(file, written).ErrCode);
            CertDetails read = new CertXMLInfoHandler().ReadCertXML(file);

            Assert.Equal("000", read.ErrCode);
            Assert.Equal(written.UserFullName, read.UserFullName);
            Assert.Equal(written.UserEmail, read.UserEmail);
            Assert.Equal(written.UserOrg, read.UserOrg);
            Assert.Equal("900101015555", read.userSERIALNUMBER);
            Assert.Equal("MIIB", read.CertData);
        }

        [Fact]
        public void MissingCertInfoXmlReadsAs211()
        {
            Assert.Equal("211", new CertXMLInfoHandler().ReadCertXML(Path.Combine(Path.GetTempPath(), "no-such-certinfo.xml")).ErrCode);
        }

        [Fact]
        public void NoLicenceFileMeansNoLicence()
        {
            Assert.Equal("300", new LicenseStatus().CheckLic().ErrCode);
        }
    }
}
