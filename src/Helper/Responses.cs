/*
 * Shapes of a signing response: an overall error code and message, the user, the signer's subject
 * DN and certificate text, and one ResponseListed per PDF. Each ResponseListed carries its own
 * error code, signature data, timestamp and token.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DranoTec.Helper
{
    public class Responses
    {
        public string ErrCode { get; set; }
        public string ErrMsg { get; set; }
        public string UserId { get; set; }
        public List<ResponseListed> SignatureList { get; set; }
        
        public string SubjectDN { get; set; }
        public string X509Certificate { get; set; }


    }

    public class ResponseListed
    {
        public string SigErrCode { get; set; }
        public string SigErrMsg { get; set; }

        public string PdfRef { get; set; }
        public string SignatureData { get; set; }
        public string SigTimestamp { get; set; }
        public string SigTimestampToken { get; set; }
    }
}
