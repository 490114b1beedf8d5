/*
 * Swaps the application's merged string resource dictionary at runtime to change the language, and
 * looks up strings by key from the application resources.
 */
using System;
using System.Linq;
using System.Windows;

namespace CalbeVio.Services
{
    public static class LanguageManager
    {
        public static string CurrentLanguage { get; private set; } = "es";

        public static void ChangeLanguage(string languageCode)
        {
            // Any code other than these three falls back to "es", so only three resource paths can
            // ever be built; for example, "fr" loads Strings.es.xaml.
            if (languageCode != "es" && languageCode != "en" && languageCode != "pt")
                languageCode = "es";

            string resourcePath = "/Resources/Strings." + languageCode + ".xaml";

            ResourceDictionary newLanguageDictionary =
                new ResourceDictionary { Source = new Uri(resourcePath, UriKind.Relative) };

            // Only the first merged dictionary whose source contains "Strings." is removed before
            // the new one is added, so repeated calls replace the language dictionary instead of
            // stacking them.
            ResourceDictionary currentLanguageDictionary =
                Application.Current.Resources.MergedDictionaries
                    .FirstOrDefault(d =>
                        d.Source != null && d.Source.OriginalString.Contains("Strings."));

            if (currentLanguageDictionary != null)
            {
                Application.Current.Resources.MergedDictionaries.Remove(
                    currentLanguageDictionary);
            }

            Application.Current.Resources.MergedDictionaries.Add(newLanguageDictionary);

            CurrentLanguage = languageCode;
        }

        public static string Get(string key)
        {
            // A key with no resource comes back as the key itself, so a missing translation shows
            // its key instead of null.
            return Application.Current.TryFindResource(key)?.ToString() ?? key;
        }
    }
}
