/*
 * Supplies fixed encryption settings: a passphrase, an initialization vector, and a 256-bit key
 * size given both as text and as an integer.
 */
using System.Web;

namespace DranoTec.Helper
{
    public static class KeyProperties
    {
        public static string passPhrase()
        {
            return "YOUR_PASSPHRASE";
        }
        public static string initVector()
        {
            return "YOUR_IV_16_CHARS";
        }
        public static string skeySize()
        {
            return "256";
        }
        public static int keySize()
        {
            return 256;
        }

    }
}
