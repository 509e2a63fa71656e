/*
 * Splits strings into fixed-length pieces and turns underscore-separated upper-case names into
 * joined title-case words.
 */
using UnityEngine;

namespace JALMELIO.Extension
{
    /// <summary>
    /// String functional extensions.
    /// </summary>
    public static class StringExtension
    {
        public static string[] Chop(this string str, int length)
        {
            int remLength = str.Length;
            // Rounds the division up: 10 characters with length 4 give (10 + 3) / 4 = 3 pieces.
            int strCount = (remLength + length - 1) / length;
            string[] arr = new string[strCount];
            
            for(int i = 0; i < strCount; i++)
            {
                // The last piece takes only what is left: with 10 and 4, remLength is 2 on the
                // third pass, so Substring(8, 2).
                arr[i] = str.Substring((i * length), Mathf.Min(length, remLength));
                remLength -= length;
            }

            return arr;
        }

        // Converts "SUPER_MAJOR" to "SuperMajor"
        public static string ToCamelCase(this string str)
        {
            str = str.Replace('_', ' ');

            // Lower-casing first is needed because ToTitleCase leaves all-caps words unchanged;
            // "super major" becomes "Super Major".
            str = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(str.ToLower());

            return str.Replace(" ", string.Empty);
        }
    }
}
