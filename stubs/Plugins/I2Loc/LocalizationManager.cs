// Stand-in for I2 Localization (I2.Loc): the current language and the names of languages by code. Language
// names come from the system's culture data; the chosen language is kept in the player prefs like the library does.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace I2.Loc
{
    public static class LocalizationManager
    {
        private const string PrefsKey = "I2 Language";
        private const string DefaultLanguageCode = "en";

        private static HashSet<string> knownCultures;

        // The cultures the system knows (ICU would make up one for any code, so unknown codes are told apart here).
        private static HashSet<string> KnownCultures
        {
            get
            {
                if (knownCultures == null)
                {
                    HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
                    {
                        if (!string.IsNullOrEmpty(culture.Name))
                        {
                            names.Add(culture.Name);
                        }
                    }
                    knownCultures = names;
                }
                return knownCultures;
            }
        }

        /// <summary>The language in use: the one chosen last, or English at first.</summary>
        public static string CurrentLanguageCode
        {
            get
            {
                string saved = PlayerPrefs.GetString(PrefsKey, string.Empty);
                return GetLanguageFromCode(saved, false) != null ? saved : DefaultLanguageCode;
            }
            set
            {
                if (GetLanguageFromCode(value, false) == null)
                {
                    return;
                }
                PlayerPrefs.SetString(PrefsKey, value);
            }
        }

        /// <summary>
        /// The English name of the language with that code ("fr" gives "French"), or null for an unknown code.
        /// Without an exact match, a regional code ("pt-BR") gives the name of its language ("Portuguese").
        /// </summary>
        public static string GetLanguageFromCode(string code, bool exactMatch = true)
        {
            if (string.IsNullOrEmpty(code) || !KnownCultures.Contains(code))
            {
                return null;
            }
            CultureInfo culture = CultureInfo.GetCultureInfo(code);
            if (!exactMatch && !culture.IsNeutralCulture && culture.Parent != null && !culture.Parent.Equals(CultureInfo.InvariantCulture))
            {
                culture = culture.Parent;
            }
            return culture.EnglishName;
        }
    }
}
