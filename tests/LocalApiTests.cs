using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using DranoTec.Helper;
using DranoTec.Helper.SignHash;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Xunit;

namespace DranoTec.Tests
{
    public class LocalApiTests
    {
        private static readonly string AllowedOrigin = ConfigurationManager.AppSettings.Get("AllowedOrigins").Split(',')[0];

        /// <summary>Posts one form field to the running agent, as a web page of the given origin does.</summary>
        private static HttpResponseMessage Send(string path, string field, string value, string origin)
        {
            Setup.StartAgent();
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost:8888" + path);
                request.Content = new FormUrlEncodedContent(new Dictionary<string, string> { { field, value } });
                request.Headers.Add("Origin", origin);
                return client.SendAsync(request).Result;
            }
        }

        /// <summary>Posts as a web page of an allowed origin, which may read the answer.</summary>
        private static JObject Post(string path, string field, string value)
        {
            HttpResponseMessage response = Send(path, field, value, AllowedOrigin);
            Assert.Equal(AllowedOrigin, response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static string Auth(string ic, string pin)
        {
            return JsonConvert.SerializeObject(new Auth { ic = ic, pin = pin });
        }

        [Fact]
        public void GetCertReturnsTheConfiguredCertificate()
        {
            string certData = Setup.ConfigureSoftCert().CertData;

            JObject result = Post("/GetCert", "ic", "\"" + Setup.SoftId + "\"");

            Assert.Equal("000", (string)result["ErrCode"]);
            Assert.Equal(certData, (string)result["CertData"]);
        }

        [Fact]
        public void GetCertErrors()
        {
            Setup.ConfigureSoftCert();

            Assert.Equal("GCT2000", (string)Post("/GetCert", "ic", "\"\"")["ErrCode"]);
            Assert.Equal("GCT2001", (string)Post("/GetCert", "ic", "\"770707075555\"")["ErrCode"]);
        }

        [Fact]
        public void AWebPageOfAnotherOriginMayNotReadTheAnswer()
        {
            Setup.ConfigureSoftCert();

            HttpResponseMessage response = Send("/GetCert", "ic", "\"" + Setup.SoftId + "\"", "http://other.example");

            Assert.Equal("000", (string)JObject.Parse(response.Content.ReadAsStringAsync().Result)["ErrCode"]);
            Assert.False(response.Headers.Contains("Access-Control-Allow-Origin"));
        }

        [Fact]
        public void AuthenticateChecksPinAndIdOfTheSoftCertificate()
        {
            Setup.ConfigureSoftCert();

            Assert.Equal("000", (string)Post("/authenticate", "auth", Auth(Setup.SoftId, Setup.SoftPin))["ErrCode"]);
        }

        [Fact]
        public void AuthenticateErrors()
        {
            Setup.ConfigureSoftCert();
            Assert.Equal("AUT1008", (string)Post("/authenticate", "auth", Auth(Setup.SoftId, "wrong-pin"))["ErrCode"]);
            Assert.Equal("AUT1003", (string)Post("/authenticate", "auth", Auth("770707075555", Setup.SoftPin))["ErrCode"]);
            // A short part of the subject name is no ID.
            Assert.Equal("AUT1003", (string)Post("/authenticate", "auth", Auth("Soft", Setup.SoftPin))["ErrCode"]);

            // The verifier reports a certificate that is not yet valid as "Invalid".
            string notYetValid = Setup.SoftCert("future", DateTime.UtcNow.AddYears(1), DateTime.UtcNow.AddYears(2), 0x1003);
            Assert.Equal("INVALID", new ReadSoftCert().GetSoftCert("SafeNet", notYetValid, Setup.SoftPin).CertStatus);
            Assert.Equal("CVS1003", (string)Post("/authenticate", "auth", Auth(Setup.SoftId, Setup.SoftPin))["ErrCode"]);

            File.Delete(Setup.CertXml);
            Assert.Equal("AUT1010", (string)Post("/authenticate", "auth", Auth(Setup.SoftId, Setup.SoftPin))["ErrCode"]);
        }

        [Fact]
        public void SignPdfHashIsRefusedWithoutLicence()
        {
            Setup.ConfigureSoftCert();
            RequestSign request = Setup.Request(Setup.SoftId, Setup.Hash("one"));
            request.EncryptedCertPin = new TryClass().encrypt(Setup.SoftPin);

            Assert.Equal("SGH3071", (string)Post("/SignPDFHash", "sign", JsonConvert.SerializeObject(request))["ErrCode"]);
        }

        [Theory]
        [InlineData("SoftCert")]
        [InlineData("Token")]
        public void SignPdfSignsEachHashBehindTheLicenceCheck(string storage)
        {
            string userId = storage == "Token" ? Setup.TokenId : Setup.SoftId;
            string pin = storage == "Token" ? Setup.TokenPin : Setup.SoftPin;
            Assert.Equal("000", (storage == "Token" ? Setup.ConfigureToken() : Setup.ConfigureSoftCert()).ErrCode);
            string[] hashes = { Setup.Hash("first"), Setup.Hash("second") };
            // The request as /SignPDFHash deserializes it: the PIN arrives AES-encrypted.
            RequestSign request = JsonConvert.DeserializeObject<RequestSign>(JsonConvert.SerializeObject(Setup.Request(userId, hashes)));
            request.EncryptedCertPin = new TryClass().encrypt(pin);

            PDFInfo result = new Signing().SignPDF(request);

            Assert.Equal("000", result.ErrCode);
            Assert.Equal(2, result.PDFList.Count);
            AsymmetricKeyParameter publicKey = DotNetUtilities.FromX509Certificate(Setup.ConfiguredCertificate()).GetPublicKey();
            for (int i = 0; i < hashes.Length; i++)
            {
                ResponseListed item = result.PDFList[i];
                Assert.Equal("000", item.SigErrCode);
                Assert.Equal("doc" + i, item.PdfRef);
                Assert.False(string.IsNullOrEmpty(item.SigTimestamp));
                // RSA PKCS#1 v1.5 over the hash as a SHA-256 digest.
                ISigner verifier = SignerUtilities.GetSigner("NONEwithRSA");
                verifier.Init(false, publicKey);
                byte[] digestInfo = new DigestInfo(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), Convert.FromBase64String(hashes[i])).GetDerEncoded();
                verifier.BlockUpdate(digestInfo, 0, digestInfo.Length);
                Assert.True(verifier.VerifySignature(Convert.FromBase64String(item.SignatureData)));
            }
        }

        [Fact]
        public void SignPdfRefusesAUserIdThatIsNotTheCertificates()
        {
            Setup.ConfigureSoftCert();
            RequestSign request = Setup.Request("770707075555", Setup.Hash("first"));
            request.EncryptedCertPin = new TryClass().encrypt(Setup.SoftPin);

            Assert.Equal("111", new Signing().SignPDF(request).ErrCode);

            RequestSign otherOu = Setup.Request(Setup.SoftId, Setup.Hash("first"));
            otherOu.OU = "Other";
            otherOu.EncryptedCertPin = new TryClass().encrypt(Setup.SoftPin);
            Assert.Equal("111", new Signing().SignPDF(otherOu).ErrCode);
        }

        [Fact]
        public void SignPdfSignsWithTheCertificatesKeyTypeWhateverItsIssuerSignedWith()
        {
            string hash = Setup.Hash("first");

            // A soft certificate for an EC key, issued by an RSA key: ECDSA over the hash.
            Assert.Equal("000", Setup.ConfigureEcSoftCert().ErrCode);
            RequestSign request = Setup.Request(Setup.SoftId, hash);
            request.EncryptedCertPin = new TryClass().encrypt(Setup.SoftPin);
            ResponseListed soft = new Signing().SignPDF(request).PDFList.Single();
            Assert.Equal("000", soft.SigErrCode);
            ISigner verifier = SignerUtilities.GetSigner("NONEwithECDSA");
            verifier.Init(false, DotNetUtilities.FromX509Certificate(Setup.ConfiguredCertificate()).GetPublicKey());
            verifier.BlockUpdate(Convert.FromBase64String(hash), 0, 32);
            Assert.True(verifier.VerifySignature(Convert.FromBase64String(soft.SignatureData)));

            // The token's EC key (CKA_ID 02), whose certificate the token's RSA key issued (tests/run.sh).
            Setup.ConfigureToken();
            var handler = new CertXMLInfoHandler();
            CertDetails configured = handler.ReadCertXML(Setup.CertXml);
            configured.CertData = Convert.ToBase64String(File.ReadAllBytes("token-ec-cert.der"));
            handler.WriteCertXML(Setup.CertXml, configured);
            PDFInfo token = new SignHashToken().SignPDF(Setup.Request(Setup.TokenId, hash), Setup.TokenType, Setup.TokenPin);
            Assert.Equal("000", token.PDFList.Single().SigErrCode);
            Assert.Equal("EC", token.PvtKeyAlgo);
        }
    }
}
