/*
 * Plain property bags for JSON input: ReadJSON carries PDF locations plus ic, hash, auth and sign
 * strings, and Auth pairs ic with pin.
 */
namespace DranoTec.Helper
{
    public class ReadJSON
    {
        public string[] PDFLocations { get; set; }
        public string ic { get; set; }
        public string hash { get; set; }
        public string auth { get; set; }
        public string sign { get; set; }
    }

    public class Auth
    {
        public string ic { get; set; }
        public string pin { get; set; }
    }
}
