using System;
using System.IO;
using DranoTec.Helper;
using Xunit;

namespace DranoTec.Tests
{
    public class ReadCertTests
    {
        [Fact]
        public void SoftCertificateIsReadVerifiedAndWritten()
        {
            File.Delete(Setup.CertXml);

            CertDetails details = Setup.ConfigureSoftCert();

            Assert.Equal("000", details.ErrCode);
            Assert.Equal("VALID", details.CertStatus);
            CertDetails xml = new CertXMLInfoHandler().ReadCertXML(Setup.CertXml);
            Assert.Equal("SoftCert", xml.CertStorage);
            Assert.Equal(Setup.SoftId, xml.userSERIALNUMBER);
            Assert.Equal("SOFT USER", xml.UserFullName);
            Assert.Equal("soft&user@example.com", xml.UserEmail);
            Assert.Equal("Signing-Example & Sons", xml.UserOrg);
            Assert.Equal("Test CA", xml.CertIssuer);
            Assert.Equal(Setup.ValidSoftCert, xml.CertPath);
        }

        [Fact]
        public void TokenIsDetectedReadVerifiedAndWritten()
        {
            File.Delete(Setup.CertXml);

            Assert.Equal(Setup.TokenType, TokenPresent.Token().ErrMsg);
            CertDetails details = Setup.ConfigureToken();

            Assert.Equal("000", details.ErrCode);
            Assert.Equal("VALID", details.CertStatus);
            CertDetails xml = new CertXMLInfoHandler().ReadCertXML(Setup.CertXml);
            Assert.Equal("Token", xml.CertStorage);
            Assert.Equal(Setup.TokenType, xml.CertResource);
            Assert.Equal(Setup.TokenId, xml.userSERIALNUMBER);
            Assert.Equal("TOKEN USER", xml.UserFullName);
            Assert.Equal("Desktop", xml.TokenLabel.Trim());
            Assert.Equal("01", xml.CkaID);
        }

        [Fact]
        public void SoftCertificateErrors()
        {
            Assert.Equal("203", new ReadSoftCert().GetSoftCert("SafeNet", Setup.ValidSoftCert, "wrong-pin").ErrCode);
            Assert.Equal("202", new ReadSoftCert().GetSoftCert("SafeNet", Path.Combine(Path.GetTempPath(), "no-such-cert.p12"), Setup.SoftPin).ErrCode);
            Assert.Equal("200", new ReadSoftCert().GetSoftCert("SafeNet", Setup.ValidSoftCert, "").ErrCode);
        }

        [Fact]
        public void VerifierStatusOfRevokedExpiredAndNotYetValidCertificates()
        {
            string revoked = Setup.SoftCert("revoked", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1), Setup.RevokedSerial);
            string expired = Setup.SoftCert("expired", DateTime.UtcNow.AddYears(-2), DateTime.UtcNow.AddYears(-1), 0x1002);
            string notYetValid = Setup.SoftCert("future", DateTime.UtcNow.AddYears(1), DateTime.UtcNow.AddYears(2), 0x1003);

            Assert.Equal("REVOKED", new ReadSoftCert().GetSoftCert("SafeNet", revoked, Setup.SoftPin).CertStatus);
            Assert.Equal("EXPIRED", new ReadSoftCert().GetSoftCert("SafeNet", expired, Setup.SoftPin).CertStatus);
            Assert.Equal("INVALID", new ReadSoftCert().GetSoftCert("SafeNet", notYetValid, Setup.SoftPin).CertStatus);
        }

        [Fact]
        public void TokenErrors()
        {
            Assert.Equal("202", new ReadTokenCert().GetTokenCert("Token", Setup.TokenType, "000000").ErrCode);
            Assert.Equal("201", new ReadTokenCert().GetTokenCert("Token", "Unknown", Setup.TokenPin).ErrCode);
            // A token type without a library setting
            Assert.Equal("207", new ReadTokenCert().GetTokenCert("Token", "GPKI", Setup.TokenPin).ErrCode);

            // Where the working directory holds no token library, no token is found.
            string programDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(Path.GetTempPath());
            try
            {
                Assert.Equal("205", TokenPresent.Token().ErrCode);
            }
            finally
            {
                Directory.SetCurrentDirectory(programDirectory);
            }
        }
    }
}
