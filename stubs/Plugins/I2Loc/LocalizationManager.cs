// Stand-in for I2 Localization (I2.Loc): the current language and the names of languages by code. Language
// names come from the system's culture data; the chosen language is kept in the player prefs like the library does.
using System;
using System.Globalization;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private const string PrefsKey = "I2 Language";
        private const string DefaultLanguageCode = "en";

        private static string currentLanguageCode;

        /// <summary>The language in use: the one chosen last, or English at first.</summary>
        public static string CurrentLanguageCode
        {
            get
            {
                if (currentLanguageCode == null)
                {
                    string saved = PlayerPrefs.GetString(PrefsKey, string.Empty);
                    currentLanguageCode = GetLanguageFromCode(saved, false) != null ? saved : DefaultLanguageCode;
                }
                return currentLanguageCode;
            }
            set
            {
                if (GetLanguageFromCode(value, false) == null)
                {
                    return;
                }
                currentLanguageCode = value;
                PlayerPrefs.SetString(PrefsKey, value);
            }
        }

        /// <summary>
        /// The English name of the language with that code ("fr" gives "French"), or null for an unknown code.
        /// Without an exact match, a regional code ("pt-BR") gives the name of its language ("Portuguese").
        /// </summary>
        public static string GetLanguageFromCode(string code, bool exactMatch = true)
        {
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            CultureInfo culture;
            try
            {
                culture = CultureInfo.GetCultureInfo(code);
            }
            catch (CultureNotFoundException)
            {
                return null;
            }
            if (culture.Equals(CultureInfo.InvariantCulture) || culture.ThreeLetterISOLanguageName == "ivl")
            {
                return null;
            }
            if (!exactMatch && !culture.IsNeutralCulture && culture.Parent != null && !culture.Parent.Equals(CultureInfo.InvariantCulture))
            {
                culture = culture.Parent;
            }
            return culture.EnglishName;
        }
    }
}
