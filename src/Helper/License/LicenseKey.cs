/*
 * Holds the license key read from file, plus an error code and message.
 */
namespace DranoTec.Helper.License
{
    public class LicenseKey
    {
        public string Key { get; internal set; }
        public string ErrCode { get; internal set; }
        public string ErrMsg { get; internal set; }
    }
}
