// Stand-in for the outside certificate verifier (MTIDCertVerifierWS) and timestamp (TimeStampWS) SOAP
// services, on HttpListener. Usage: Services.exe <url prefix, e.g. http://localhost:8390/> [revoked serials file]
// Both operations are answered on any path under the prefix, told apart by the request's element.
// verifier: "000" valid, "-203" expired, "-204" not yet valid, "-301" serial number listed in the revoked
// file (hex, one a line), "-100" a certificate that cannot be read. timestamp: "000", the current time as
// "dd-MM-yyyy HH:mm:ss" and an RFC 3161 time-stamp token over the given hash (SHA-256), signed with a key
// and certificate made at start.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace Services
{
    static class Program
    {
        const string Ns = "https://eip.calsavex.gov.my/services";

        static string revokedFile;
        static TimeStampTokenGenerator tokenGenerator;
        static long serial;

        static void Main(string[] args)
        {
            revokedFile = args.Length > 1 ? args[1] : null;
            tokenGenerator = MakeTokenGenerator();

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Verifier and timestamp services listening on " + args[0]);
            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Services: " + ex);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        static TimeStampTokenGenerator MakeTokenGenerator()
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=Timestamp stand-in");
            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(BigInteger.One);
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            certificateGenerator.SetPublicKey(keys.Public);
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            X509Certificate certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private));

            var generator = new TimeStampTokenGenerator(keys.Private, certificate, NistObjectIdentifiers.IdSha256.Id, "1.2.3.4.1");
            generator.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { certificate })));
            return generator;
        }

        static void Answer(HttpListenerContext context)
        {
            XDocument request = XDocument.Load(context.Request.InputStream);
            XElement operation = request.Descendants().First(e => e.Name.LocalName == "VerifyCertRequest" || e.Name.LocalName == "getTimeStampRequest");
            XElement data = operation.Element("data");
            string body;
            if (operation.Name.LocalName == "VerifyCertRequest")
            {
                string[] result = Verify((string)data.Element("x509Certificate"));
                body = "<VerifyCertResponse xmlns=\"" + Ns + "\"><errCode xmlns=\"\">" + result[0] + "</errCode><errMsg xmlns=\"\">"
                    + SecurityElement.Escape(result[1]) + "</errMsg></VerifyCertResponse>";
            }
            else
            {
                byte[] hash = Convert.FromBase64String((string)data.Element("PdfHash"));
                DateTime now = DateTime.Now;
                var tsRequest = new TimeStampRequestGenerator().Generate(NistObjectIdentifiers.IdSha256.Id, DigestUtilities.CalculateDigest("SHA-256", hash));
                TimeStampToken token = tokenGenerator.Generate(tsRequest, BigInteger.ValueOf(++serial), now.ToUniversalTime());
                body = "<getTimeStampResponse xmlns=\"" + Ns + "\"><errCode xmlns=\"\">000</errCode><errMsg xmlns=\"\">" + now.ToString("dd-MM-yyyy HH:mm:ss")
                    + "</errMsg><timestampToken xmlns=\"\">" + Convert.ToBase64String(token.GetEncoded()) + "</timestampToken></getTimeStampResponse>";
            }

            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + body + "</soap:Body></soap:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string[] Verify(string pem)
        {
            X509Certificate certificate;
            try
            {
                certificate = (X509Certificate)new PemReader(new StringReader(pem)).ReadObject();
            }
            catch (Exception ex)
            {
                return new[] { "-100", "Unable to read certificate: " + ex.Message };
            }
            if (certificate == null)
            {
                return new[] { "-100", "Unable to read certificate: no PEM certificate" };
            }
            string serialNumber = certificate.SerialNumber.ToString(16);
            if (revokedFile != null && File.Exists(revokedFile)
                && File.ReadAllLines(revokedFile).Any(line => line.Trim().TrimStart('0').Equals(serialNumber.TrimStart('0'), StringComparison.OrdinalIgnoreCase)))
            {
                return new[] { "-301", "Revoked" };
            }
            if (certificate.NotAfter < DateTime.UtcNow)
            {
                return new[] { "-203", "Expired" };
            }
            if (certificate.NotBefore > DateTime.UtcNow)
            {
                return new[] { "-204", "Invalid" };
            }
            return new[] { "000", "Valid" };
        }
    }
}
