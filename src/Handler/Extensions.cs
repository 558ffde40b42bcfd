/*
 * Adds a string extension reporting whether value occurs in text, by default ignoring case under
 * the current culture, and answering false whenever the lookup throws.
 */
using System;

namespace DranoTec.Handler
{
    public static class Extensions
    {
        public static bool CaseInsensitiveContains(this string text, string value, StringComparison stringComparison = StringComparison.CurrentCultureIgnoreCase)
        {
            bool returnedVal = false;
            try{
                returnedVal = text.IndexOf(value, stringComparison) >= 0;
            }catch(Exception e){
                Console.WriteLine(e);
            }
            return returnedVal;
        }
    }
}
