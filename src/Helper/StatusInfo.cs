/*
 * Carries a result code and message between the verifier client, the XML writer and ReadSoftCert.
 * ErrCode "000" means success.
 */
namespace DranoTec.Helper
{
    public class StatusInfo
    {
        public string ErrMsg { get; internal set; }
        public string ErrCode { get; internal set; }
        public string CertData { get; internal set; }
        public string SignedHash { get; internal set; }
        public string PvtKeyAlgo { get; internal set; }
        public bool isValid { get; internal set; }
        public byte[] ByteSignedHash { get; internal set; }
        public string sig_algo { get; internal set; }
        public byte[] hash_byte { get; internal set; }
        public string TsToken { get; internal set; }
    }
}
