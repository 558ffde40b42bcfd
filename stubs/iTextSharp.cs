// Stand-in for iTextSharp's time-stamp client types (iTextSharp.text.pdf.security): the program only
// constructs a TSAClientBouncyCastle; the timestamps it uses come from the timestamp SOAP service.
namespace iTextSharp.text.pdf.security
{
    public interface ITSAClient { }

    public class TSAClientBouncyCastle : ITSAClient
    {
        public TSAClientBouncyCastle(string url, string username, string password) { }
    }
}
