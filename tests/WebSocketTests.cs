using System;
using System.Linq;
using System.Net;
using DranoTec.Helper;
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
        [InlineData("Token")]
        public void EachHashGetsAPkcs7Signature(string storage)
        {
            Setup.StartAgent();
            string userId = storage == "Token" ? Setup.TokenId : Setup.SoftId;
            string pin = storage == "Token" ? Setup.TokenPin : Setup.SoftPin;
            Assert.Equal("000", (storage == "Token" ? Setup.ConfigureToken() : Setup.ConfigureSoftCert()).ErrCode);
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

            Setup.ConfigureToken();
            Assert.Equal("SGH3009", (string)Setup.SendOverWss(SignRequest(Setup.TokenId, "000000", hash))["ErrCode"]);
        }
    }
}
