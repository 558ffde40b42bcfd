using System;
using System.Linq;
using System.Net;
using DranoTec.Helper;
using DranoTec.Helper.SignHash.Pkcs7Signature;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Xunit;

namespace DranoTec.Tests
{
    public class WebSocketTests
    {
        private static string SignRequest(string userId, string pin, params string[] hashes)
        {
            RequestSign request = Setup.Request(userId, hashes);
            request.Pin = pin;
            return JsonConvert.SerializeObject(request);
        }

        [Theory]
        [InlineData("SoftCert")]
        [InlineData("EcSoftCert")]
        [InlineData("Token")]
        public void EachHashGetsAPkcs7Signature(string storage)
        {
            Setup.StartAgent();
            string userId = storage == "Token" ? Setup.TokenId : Setup.SoftId;
            string pin = storage == "Token" ? Setup.TokenPin : Setup.SoftPin;
            Assert.Equal("000", (storage == "Token" ? Setup.ConfigureToken() : storage == "EcSoftCert" ? Setup.ConfigureEcSoftCert() : Setup.ConfigureSoftCert()).ErrCode);
            string[] hashes = { Setup.Hash("first"), Setup.Hash("second") };

            JObject result = Setup.SendOverWss(SignRequest(userId, pin, hashes));

            Assert.Equal("000", (string)result["ErrCode"]);
            var signatures = (JArray)result["SignatureList"];
            Assert.Equal(2, signatures.Count);
            var certificate = DotNetUtilities.FromX509Certificate(Setup.ConfiguredCertificate());
            for (int i = 0; i < hashes.Length; i++)
            {
                Assert.Equal("000", (string)signatures[i]["SigErrCode"]);
                Assert.False(string.IsNullOrEmpty((string)signatures[i]["SigTimestampToken"]));
                byte[] signature = Convert.FromBase64String(WebUtility.UrlDecode((string)signatures[i]["SignatureData"]));
                var signedData = new CmsSignedData(new CmsProcessableByteArray(Convert.FromBase64String(hashes[i])), signature);
                Assert.True(signedData.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single().Verify(certificate));
            }
        }

        [Fact]
        public void SigningErrors()
        {
            Setup.StartAgent();
            Setup.ConfigureSoftCert();
            string hash = Setup.Hash("first");

            Assert.Equal("SGH3001", (string)Setup.SendOverWss("")["ErrCode"]);
            Assert.Equal("SGH3001", (string)Setup.SendOverWss(SignRequest(Setup.SoftId, "", hash))["ErrCode"]);
            Assert.Equal("SGH3023", (string)Setup.SendOverWss(SignRequest(Setup.SoftId, "wrong-pin", hash))["ErrCode"]);
            JObject foreignId = Setup.SendOverWss(SignRequest("770707075555", Setup.SoftPin, hash));
            Assert.Equal("SGH3050", (string)foreignId["ErrCode"]);
            Assert.Contains("not same as configured certificate", (string)foreignId["ErrMsg"]);
            RequestSign otherOu = Setup.Request(Setup.SoftId, hash);
            otherOu.Pin = Setup.SoftPin;
            otherOu.OU = "Other";
            Assert.Contains("not same as configured certificate", (string)Setup.SendOverWss(JsonConvert.SerializeObject(otherOu))["ErrMsg"]);

            Setup.ConfigureToken();
            Assert.Equal("SGH3009", (string)Setup.SendOverWss(SignRequest(Setup.TokenId, "000000", hash))["ErrCode"]);
        }

        [Fact]
        public void Pkcs7IsVerifiedWithTheSignersCertificateWhereTheChainFollowsIt()
        {
            AsymmetricCipherKeyPair issuerKeys = Keys(), signerKeys = Keys();
            X509Certificate issuer = Certificate("CN=Test CA", "CN=Test CA", issuerKeys.Public, issuerKeys.Private);
            X509Certificate signer = Certificate("CN=Test CA", "CN=Signer", signerKeys.Public, issuerKeys.Private);
            var generator = new CmsSignedDataGenerator();
            generator.AddSigner(signerKeys.Private, signer, CmsSignedDataGenerator.EncryptionRsa, CmsSignedDataGenerator.DigestSha256);
            generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { signer, issuer })));
            string hash = Setup.Hash("first");
            CmsSignedData signature = generator.Generate(new CmsProcessableByteArray(Convert.FromBase64String(hash)), false);

            Assert.True(new Pkcs7SignHashToken().verifySignature(Convert.ToBase64String(signature.ContentInfo.GetDerEncoded()), hash).isValid);
        }

        private static AsymmetricCipherKeyPair Keys()
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 1024));
            return keyGenerator.GenerateKeyPair();
        }

        private static X509Certificate Certificate(string issuer, string subject, AsymmetricKeyParameter publicKey, AsymmetricKeyParameter issuerKey)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509Name(issuer));
            generator.SetSubjectDN(new X509Name(subject));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(publicKey);
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", issuerKey));
        }
    }
}
