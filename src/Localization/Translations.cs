/*
 * Looks up translated strings from lang.json in the driver's base directory. The file is loaded
 * once into a shared static instance under a lock, and Reload drops that instance so the next
 * lookup reads the file again. Get lowercases the requested code, tries that language, then the
 * default language, and finally returns the key itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TeldaBex.Localization
{
    public class Translations
    {
        static Translations translations = null;
        static object lockObject = new object();

        public string DefaultLanguage { get; set; }
        public List<Language> Languages { get; set; }

        private static Translations Load()
        {
            lock (lockObject)
            {
                // Null until the first lookup or after Reload; a read or parse failure throws and
                // leaves it null, so the next call tries again.
                if (translations == null)
                {
                    var json = File.ReadAllText(Path.Combine(DriverUtil.BaseDir, "lang.json"));
                    translations = Newtonsoft.Json.JsonConvert.DeserializeObject<Translations>(json);
                }

                return translations;
            }
        }

        string GetValue(string key, string languageCode)
        {
            string result = null;

            if (languageCode != null)
            {
                // Codes are compared exactly, so a requested code, which Get lowercases, only
                // matches codes stored in lowercase; the default code is used as stored.
                var language = Languages.FirstOrDefault(x => x.Code == languageCode);
                if (language != null)
                {
                    // If a key appears more than once in a language, the first pair wins.
                    result = language.Values.FirstOrDefault(x => x.Key == key)?.Value;
                }
            }

            return result;
        }

        public static void Reload()
        {
            lock (lockObject)
            {
                translations = null;
            }

        }

        public static string Get(string key, string languageCode = null)
        {
            languageCode = languageCode?.ToLower();
            var loadedTranslations = Load();
            var result = loadedTranslations.GetValue(key, languageCode);
            if (result == null)
            {
                result = loadedTranslations.GetValue(key, loadedTranslations.DefaultLanguage);
            }
            // Example: Get("issuer", "DE") tries "de", then DefaultLanguage, then returns
            // "issuer".
            return result ?? key;
        }


    }

    public class ValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

}
