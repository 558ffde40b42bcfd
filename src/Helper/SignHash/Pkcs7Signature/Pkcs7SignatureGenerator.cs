/*
 * Opens a logged-in read-only PKCS#11 session in the constructor, finds exactly one private key
 * and the certificate with the same CKA_ID, and keeps them for later calls. GenerateSignature
 * builds the whole CMS structure in managed code and sends to the token only the hash of the
 * signed attributes, wrapped in a DigestInfo for RSA. The library and session stay open until
 * Dispose, which logs out, closes the session and unloads the library. A constructor that fails
 * disposes what it opened before rethrowing. GetAllCertificates and signing both need the session,
 * so they work only before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace DranoTec.Helper.SignHash.Pkcs7Signature
{
    /// <summary>
    /// Makes CMS (PKCS#7) signatures with a private key that stays on a PKCS#11 token. The token is found by
    /// serial number (or label), the key by CKA_ID (or CKA_LABEL), and the certificate by the key's CKA_ID.
    /// </summary>
    public class Pkcs7SignatureGenerator : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private readonly Pkcs11 pkcs11;
        private readonly Session session;
        private readonly ObjectHandle privateKeyHandle;
        private readonly byte[] signingCertificate;
        private readonly SignatureScheme signatureScheme;

        /// <summary>
        /// Throws if no token matches, if the key search finds anything but exactly one key, or if
        /// no certificate shares the key's CKA_ID. In each case the catch releases everything
        /// opened so far.
        /// </summary>
        public Pkcs7SignatureGenerator(string libraryPath, string tokenSerial, string tokenLabel, string pin, string keyLabel, string keyId,
            HashAlgorithm hashAlgorithm, SignatureScheme signatureScheme, string algo)
        {
            this.signatureScheme = signatureScheme;

            // AppType.MultiThreaded has the library initialized with OS locking allowed, which it
            // needs when called from more than one thread. It is created before the try, so
            // Dispose can always rely on pkcs11 being set.
            pkcs11 = new Pkcs11(libraryPath, AppType.MultiThreaded);
            try
            {
                Slot slot = pkcs11.GetSlotList(SlotsType.WithTokenPresent).FirstOrDefault(s =>
                {
                    TokenInfo tokenInfo = s.GetTokenInfo();
                    // An empty tokenSerial switches matching to the label, and both sides are
                    // trimmed. With tokenSerial empty and tokenLabel null no slot can match, so
                    // the constructor throws. When several slots match, the first one wins.
                    return string.IsNullOrEmpty(tokenSerial) ? tokenInfo.Label.Trim() == tokenLabel?.Trim() : tokenInfo.SerialNumber.Trim() == tokenSerial.Trim();
                });
                if (slot == null)
                {
                    throw new Exception("Token with serial \"" + tokenSerial + "\" and label \"" + tokenLabel + "\" was not found");
                }

                session = slot.OpenSession(SessionType.ReadOnly);
                // Login comes before the key search because private key objects are visible only
                // to a logged-in user. A read-only session is enough because signing creates no
                // objects.
                session.Login(CKU.CKU_USER, pin);

                // A non-empty keyId is hex text turned into bytes, so "0A1B" gives 0x0A 0x1B, and
                // it takes precedence over keyLabel.
                ObjectAttribute keyAttribute = string.IsNullOrEmpty(keyId)
                    ? new ObjectAttribute(CKA.CKA_LABEL, keyLabel)
                    : new ObjectAttribute(CKA.CKA_ID, ConvertUtils.HexStringToBytes(keyId));
                List<ObjectHandle> keys = session.FindAllObjects(new List<ObjectAttribute> { new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), keyAttribute });
                // Zero matches and several matches both throw, and the message carries the count.
                if (keys.Count != 1)
                {
                    throw new Exception("Unable to find/identify private key (" + keys.Count + " found)");
                }
                privateKeyHandle = keys[0];

                // The certificate is looked up by the CKA_ID read back from the key itself. This
                // works whether the key was found by label or by ID. When several certificates
                // match, the first is taken.
                byte[] ckaId = session.GetAttributeValue(privateKeyHandle, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray();
                List<ObjectHandle> certificates = session.FindAllObjects(new List<ObjectAttribute> { new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), new ObjectAttribute(CKA.CKA_ID, ckaId) });
                if (certificates.Count == 0)
                {
                    throw new Exception("Unable to find the certificate of the private key");
                }
                // CKA_VALUE of an X.509 certificate object is its DER encoding.
                signingCertificate = session.GetAttributeValue(certificates[0], new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray();
                log.Info("Signing key found, algorithm " + algo);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public byte[] GetSigningCertificate()
        {
            return signingCertificate;
        }

        /// <summary>
        /// Returns the DER of every certificate object visible in the session, not only the
        /// signer's, in the order the token lists them.
        /// </summary>
        public List<byte[]> GetAllCertificates()
        {
            return session.FindAllObjects(new List<ObjectAttribute> { new ObjectAttribute(CKA.CKA_CLASS, CKO.CKO_CERTIFICATE) })
                .Select(handle => session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE })[0].GetValueAsByteArray())
                .ToList();
        }

        /// <summary>
        /// Returns a DER ContentInfo with SignedData over the SHA-256 of data: signed attributes content type,
        /// signing time and message digest, signed on the token, and the chain's certificates. When detached,
        /// the data itself is left out.
        /// </summary>
        public byte[] GenerateSignature(byte[] data, bool detached, X509Certificate signingCertificate, ICollection<X509Certificate> certPath, DateTime signingTime)
        {
            string hashOid = OID.SHA256; // HashAlgorithm.SHA256, the only one
            byte[] digest = DigestUtilities.CalculateDigest(hashOid, data);

            // The DerSet built from this vector sorts its elements in DER order. The signature
            // covers exactly that encoding, and the same signedAttributes object goes into
            // SignerInfo, so what verifiers rebuild matches what was signed.
            Asn1EncodableVector attributes = new Asn1EncodableVector();
            attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(OID.PKCS9AtContentType), new DerSet(new DerObjectIdentifier(OID.PKCS7IdData))));
            attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(OID.PKCS9AtSigningTime), new DerSet(new Org.BouncyCastle.Asn1.Cms.Time(signingTime))));
            attributes.Add(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(OID.PKCS9AtMessageDigest), new DerSet(new DerOctetString(digest))));
            DerSet signedAttributes = new DerSet(attributes);
            // As CMS requires, the token signs the hash of the DER-encoded attribute SET, not the
            // data. The data's own hash travels inside the message-digest attribute.
            byte[] attributesDigest = DigestUtilities.CalculateDigest(hashOid, signedAttributes.GetDerEncoded());

            AlgorithmIdentifier digestAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(hashOid), DerNull.Instance);
            AlgorithmIdentifier signatureAlgorithm;
            byte[] signature;
            // The enum has two schemes, so ECC_PKCS1_v1_5 is the one that takes the ECDSA branch.
            if (signatureScheme == SignatureScheme.RSASSA_PKCS1_v1_5)
            {
                signatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(OID.PKCS1RsaEncryption), DerNull.Instance);
                // CKM_RSA_PKCS only pads, so the DigestInfo is built here. For SHA-256 it is 51
                // bytes: 19 bytes of algorithm header and 32 bytes of hash.
                byte[] digestInfo = new DigestInfo(digestAlgorithm, attributesDigest).GetDerEncoded();
                signature = session.Sign(new Mechanism(CKM.CKM_RSA_PKCS), privateKeyHandle, digestInfo);
            }
            else
            {
                // The token answers r || s; CMS carries ECDSA-Sig-Value ::= SEQUENCE { r INTEGER, s INTEGER }.
                signatureAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(OID.ECDSAWithSHA256));
                // CKM_ECDSA signs the given hash as it is. For a P-256 key rs is 64 bytes: r is
                // bytes 0-31 and s is bytes 32-63. Sign 1 reads each half as a positive number,
                // and DerInteger adds a leading zero byte where the top bit is set.
                byte[] rs = session.Sign(new Mechanism(CKM.CKM_ECDSA), privateKeyHandle, attributesDigest);
                int half = rs.Length / 2;
                signature = new DerSequence(
                    new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, 0, half)),
                    new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, rs, half, half))).GetDerEncoded();
            }

            // The signer is named by the issuer and serial of the certificate passed in, not by
            // the one read from the token. The two must be the same, or verifiers will not find
            // the key. There are no unsigned attributes.
            SignerInfo signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signingCertificate.IssuerDN, signingCertificate.SerialNumber)),
                digestAlgorithm, signedAttributes, signatureAlgorithm, new DerOctetString(signature), null);

            Asn1EncodableVector certificates = new Asn1EncodableVector();
            // The certificates are embedded exactly as given, so the signing certificate is
            // included only if certPath contains it.
            foreach (X509Certificate certificate in certPath)
            {
                certificates.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(certificate.GetEncoded())));
            }

            // When detached, eContent is omitted and a verifier must supply the data itself. The
            // SignedData carries no CRLs.
            ContentInfo content = new ContentInfo(new DerObjectIdentifier(OID.PKCS7IdData), detached ? null : new DerOctetString(data));
            SignedData signedData = new SignedData(new DerSet(digestAlgorithm), content, new DerSet(certificates), null, new DerSet(signerInfo));
            return new ContentInfo(new DerObjectIdentifier(OID.PKCS7IdSignedData), signedData).GetDerEncoded();
        }

        /// <summary>
        /// Also called by the failing constructor, so session can be null. A failed Logout is only
        /// logged, so the session still closes and the library is still unloaded.
        /// </summary>
        public void Dispose()
        {
            if (session != null)
            {
                try
                {
                    session.Logout();
                }
                catch (Exception ex)
                {
                    log.Info("Logout : " + ex.Message);
                }
                session.CloseSession();
            }
            pkcs11.Dispose();
        }
    }
}
