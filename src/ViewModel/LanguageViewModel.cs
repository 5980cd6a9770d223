/*
 * Keeps one shared instance that reads the translation table once, when it is created, from the
 * file beside the executable. It maps a key to its text in CurrentLanguage, which starts as "tr"
 * and raises PropertyChanged when it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using SelfUI.Base;
using SelfUI.Handlers;

namespace SelfUI.ViewModel
{
    /// <summary>
    /// The screen language and the texts of Resources/Languages/translations.json
    /// ({ "Key": { "tr": "...", "en": "..." } }).
    /// </summary>
    public class LanguageViewModel : ViewModelBase
    {
        public static LanguageViewModel Instance { get; } = new LanguageViewModel();

        private readonly Dictionary<string, Dictionary<string, string>> _translations;

        private LanguageViewModel()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "Languages", "translations.json");
                _translations = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
            }
            catch (Exception ex)
            {
                LogHandler.Log($"Translations could not be read: {ex.Message}");
            }
            // A missing or unreadable file, or one holding JSON null, leaves an empty table, so
            // Translate returns every key unchanged instead of failing.
            _translations = _translations ?? new Dictionary<string, Dictionary<string, string>>();
        }

        private string _currentLanguage = "tr";
        public string CurrentLanguage
        {
            get => _currentLanguage;
            set { _currentLanguage = value; OnPropertyChanged(); }
        }

        // A key without a text in the current language comes back as itself.
        public string Translate(string key)
        {
            if (key == null)
                return "";
            // The language is lower-cased first, so "EN" finds the "en" texts. A null language
            // looks up the empty code, and a key whose entry is null falls back to the key itself.
            if (_translations.TryGetValue(key, out var texts) && texts != null
                && texts.TryGetValue((CurrentLanguage ?? "").ToLowerInvariant(), out var text))
                return text;
            return key;
        }
    }
}
