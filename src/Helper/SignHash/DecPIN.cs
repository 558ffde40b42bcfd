/*
 * Hands out fixed key settings through static accessors: a pass phrase, an initialization vector,
 * and a 256 key size as text and as an integer.
 */
namespace DranoTec.Helper.SignHash
{
    public static class DecPIN
    {
        public static string passPhrase()
        {
            return "PLACEHOLDER_PASS";
        }
        public static string initVector()
        {
            return "PLACEHOLDER_IV16";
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
