using System;
using System.Text;
using System.Security.Cryptography;
using Object = System.Object;
using I2.Loc;

/// <summary>
/// Static helpers over I2 Localization's current language; "en" is treated as the default language.
/// </summary>
public class LocalizationService
{
    public static string CurrentLanguageCode { get { return LocalizationManager.CurrentLanguageCode; } }
    public static bool IsCurrentDefault { get { return IsDefault(CurrentLanguageCode); } }

    public static bool IsDefault(string languageCode)
    {
        return languageCode == "en";
    }

    public static string GetLanguageName(string languageCode)
    {
        return LocalizationManager.GetLanguageFromCode(languageCode, false);
    }

    /// <summary>
    /// Only switches when the code maps to a known language name; an unknown code leaves the
    /// current language unchanged and returns false.
    /// </summary>
    public static Boolean SetLanguageCode(String languageCode)
    {
        String languageName = LocalizationManager.GetLanguageFromCode(languageCode, false);
        if (!String.IsNullOrEmpty(languageName))
        {
            LocalizationManager.CurrentLanguageCode = languageCode;
            PreferenceStore.Instance.locale = languageCode;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Created lazily on first hash and reused afterwards; the instance is shared by all callers of
    /// GetMd5Hash.
    /// </summary>
    private static MD5 md5Hash;

    public static String GetMd5Hash(String input)
    {
        if (md5Hash == null)
        {
            md5Hash = MD5.Create();
        }
        byte[] data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(input));

        // Create a new Stringbuilder to collect the bytes
        // and create a string.
        StringBuilder sBuilder = new StringBuilder();

        // Loop through each byte of the hashed data 
        // and format each one as a hexadecimal string.
        for (int i = 0; i < data.Length; i++)
        {
            // "x2" gives two lowercase hex digits per byte, so the 16-byte MD5 digest becomes a
            // 32-character string.
            sBuilder.Append(data[i].ToString("x2"));
        }

        // Return the hexadecimal string.
        return sBuilder.ToString();
    }

}
