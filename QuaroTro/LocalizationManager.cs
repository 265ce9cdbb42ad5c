/*
 * Loads the embedded JSON translations once, tracks the active language, and resolves text by key,
 * falling back to English and then to the key itself. InitializeFromSystem maps the OS UI culture
 * to a loaded language and applies any preference stored under the current user's registry key;
 * until it runs, the system language stays "en". SetLanguage and UseSystemLanguage save or clear
 * that preference and then go through SetCurrentLanguage. SetCurrentLanguage sets the thread
 * cultures, updates the language and flow direction of open windows, and notifies both the binding
 * source used by LocExtension and LanguageChanged subscribers. The lookup and language-changing
 * methods call EnsureLoaded before they touch the translation table.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Microsoft.Win32;

namespace QuaroTro
{
    public static class LocalizationManager
    {
        /// <summary>
        /// English is the last fallback for text lookups, for language keys that cannot be
        /// resolved, and for unknown culture names, and loading fails if the translations lack it.
        /// </summary>
        private const string DefaultLanguage = "en";
        /// <summary>
        /// Must match the embedded resource's manifest name exactly, or EnsureLoaded throws.
        /// </summary>
        private const string TranslationResourceName = "QuaroTro.Localization.translations.json";
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER that holds the saved language preference.
        /// </summary>
        private const string SettingsRegistryPath = @"Software\QuaroTro";
        private const string PreferredLanguageValueName = "PreferredLanguage";
        /// <summary>
        /// Inserted into the Common_VersionFormat template to build VersionText.
        /// </summary>
        private const string ApplicationVersion = "2026.12.04";
        /// <summary>
        /// Guards the one-time load in EnsureLoaded.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Maps each language key to its text table, filled from the embedded JSON. Both levels
        /// match keys case-insensitively, so "DE" and "de" find the same table.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Translations =
            new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The single instance exposed as Observable, which every LocExtension binding reads from.
        /// </summary>
        private static readonly LocalizationBindingSource ObservableSource = new LocalizationBindingSource();
        /// <summary>
        /// Lets the top-level "languages" property match whatever its casing in the JSON.
        /// </summary>
        private static readonly JsonSerializerOptions LocalizationJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };
        /// <summary>
        /// Fixed list used for display names. It is not checked against the loaded translations, so
        /// choosing an entry that has no translation table normalizes to English.
        /// </summary>
        private static readonly IReadOnlyList<SupportedLanguage> SupportedLanguages = new[]
        {
            new SupportedLanguage("en", "English"),
            new SupportedLanguage("zh-Hans", "简体中文"),
            new SupportedLanguage("zh-Hant", "繁體中文"),
            new SupportedLanguage("ja", "日本語"),
            new SupportedLanguage("ko", "한국어"),
            new SupportedLanguage("fr", "Français"),
            new SupportedLanguage("de", "Deutsch"),
            new SupportedLanguage("es", "Español"),
            new SupportedLanguage("pt", "Português"),
            new SupportedLanguage("ru", "Русский"),
            new SupportedLanguage("it", "Italiano"),
            new SupportedLanguage("ar", "العربية"),
            new SupportedLanguage("hi", "हिन्दी"),
            new SupportedLanguage("nl", "Nederlands"),
            new SupportedLanguage("pl", "Polski"),
            new SupportedLanguage("uk", "Українська"),
            new SupportedLanguage("sv", "Svenska"),
            new SupportedLanguage("da", "Dansk"),
            new SupportedLanguage("fi", "Suomi"),
            new SupportedLanguage("cs", "Čeština"),
            new SupportedLanguage("el", "Ελληνικά"),
            new SupportedLanguage("he", "עברית"),
            new SupportedLanguage("hu", "Magyar"),
            new SupportedLanguage("ro", "Română"),
            new SupportedLanguage("tr", "Türkçe"),
            new SupportedLanguage("vi", "Tiếng Việt"),
            new SupportedLanguage("id", "Bahasa Indonesia"),
            new SupportedLanguage("th", "ไทย"),
            new SupportedLanguage("hr", "Hrvatski"),
            new SupportedLanguage("sk", "Slovenčina"),
            new SupportedLanguage("sl", "Slovenščina"),
            new SupportedLanguage("ca", "Català"),
            new SupportedLanguage("nb", "Norsk Bokmål"),
            new SupportedLanguage("ms", "Bahasa Melayu"),
            new SupportedLanguage("bn", "বাংলা"),
            new SupportedLanguage("pa", "ਪੰਜਾਬੀ"),
            new SupportedLanguage("gu", "ગુજરાતી"),
            new SupportedLanguage("kn", "ಕನ್ನಡ"),
            new SupportedLanguage("mr", "मराठी"),
            new SupportedLanguage("ml", "മലയാളം"),
            new SupportedLanguage("te", "తెలుగు"),
            new SupportedLanguage("ta", "தமிழ்"),
            new SupportedLanguage("or", "ଓଡ଼ିଆ"),
            new SupportedLanguage("ur", "اردو")
        };
        /// <summary>
        /// Maps regional or alternate tags to a translation key, for example "nn" and "no" to "nb"
        /// and "zh-SG" to "zh-Hans". The candidate is lowercased before lookup, and an alias counts
        /// only when its target language is loaded.
        /// </summary>
        private static readonly Dictionary<string, string> LanguageAliases =
            new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
            {
                ["en-au"] = "en",
                ["en-ca"] = "en",
                ["en-gb"] = "en",
                ["en-us"] = "en",
                ["es-es"] = "es",
                ["es-mx"] = "es",
                ["fr-ca"] = "fr",
                ["nb"] = "nb",
                ["nn"] = "nb",
                ["no"] = "nb",
                ["pt-br"] = "pt",
                ["pt-pt"] = "pt",
                ["zh"] = "zh-Hans",
                ["zh-cn"] = "zh-Hans",
                ["zh-hans"] = "zh-Hans",
                ["zh-hans-cn"] = "zh-Hans",
                ["zh-hans-my"] = "zh-Hans",
                ["zh-hans-sg"] = "zh-Hans",
                ["zh-my"] = "zh-Hans",
                ["zh-sg"] = "zh-Hans",
                ["zh-hant"] = "zh-Hant",
                ["zh-hant-hk"] = "zh-Hant",
                ["zh-hant-mo"] = "zh-Hant",
                ["zh-hant-tw"] = "zh-Hant",
                ["zh-hk"] = "zh-Hant",
                ["zh-mo"] = "zh-Hant",
                ["zh-tw"] = "zh-Hant"
            };

        /// <summary>
        /// Set only after a successful load, so a load that throws is tried again on the next call.
        /// </summary>
        private static bool _isLoaded;
        private static string _currentLanguage = DefaultLanguage;
        /// <summary>
        /// Null means follow the system language. Otherwise it holds a normalized key that is also
        /// saved in the registry.
        /// </summary>
        private static string _preferredLanguage;
        private static CultureInfo _systemUiCulture = CultureInfo.CurrentUICulture;
        /// <summary>
        /// Stays "en" until InitializeFromSystem resolves the OS culture.
        /// </summary>
        private static string _systemLanguage = DefaultLanguage;

        public static string AppTitle => "QuaroTro";

        /// <summary>
        /// Recomputed on every read, so it follows the current language; a template such as
        /// "Version {0}" would yield "Version " followed by ApplicationVersion.
        /// </summary>
        public static string VersionText => Format("Common_VersionFormat", ApplicationVersion);

        /// <summary>
        /// Typed as object so the private source class stays hidden, while WPF bindings can still
        /// reach its indexer and properties.
        /// </summary>
        public static object Observable => ObservableSource;

        public static string CurrentLanguage => _currentLanguage;

        public static bool UsesSystemLanguage => string.IsNullOrWhiteSpace(_preferredLanguage);

        /// <summary>
        /// Raised with a null sender after SetLanguage or UseSystemLanguage, but not by
        /// InitializeFromSystem.
        /// </summary>
        public static event System.EventHandler LanguageChanged;

        public static void InitializeFromSystem()
        {
            EnsureLoaded();
            // Read before any culture is applied below, because ApplyCultureForLanguage overwrites
            // CurrentUICulture; a second call would see the culture that the first call applied.
            _systemUiCulture = CultureInfo.CurrentUICulture;
            _systemLanguage = ResolveLanguageKey(_systemUiCulture);

            var preferredLanguage = LoadPreferredLanguage();
            // A stored value that no longer matches a loaded language is ignored in favour of the
            // system language, and the registry value is left in place.
            if (!string.IsNullOrWhiteSpace(preferredLanguage) && TryNormalizeLanguageKey(preferredLanguage, out var languageKey))
            {
                _preferredLanguage = languageKey;
                _currentLanguage = languageKey;
                // On this startup path the culture and any open windows are updated, but no change
                // notification is raised.
                ApplyCultureForLanguage(languageKey);
                return;
            }

            _preferredLanguage = null;
            _currentLanguage = _systemLanguage;
            ApplyCultureForLanguage(_currentLanguage);
        }

        public static IReadOnlyList<SupportedLanguage> GetSupportedLanguages()
        {
            EnsureLoaded();
            return SupportedLanguages;
        }

        public static string GetSystemLanguage()
        {
            EnsureLoaded();
            return _systemLanguage;
        }

        public static string GetLanguageDisplayName(string languageKey)
        {
            EnsureLoaded();
            // A key that cannot be resolved shows the English name, and a resolved key missing
            // from SupportedLanguages returns the key itself.
            if (!TryNormalizeLanguageKey(languageKey, out var normalizedLanguageKey))
            {
                normalizedLanguageKey = DefaultLanguage;
            }

            foreach (var language in SupportedLanguages)
            {
                if (string.Equals(language.LanguageKey, normalizedLanguageKey, System.StringComparison.OrdinalIgnoreCase))
                {
                    return language.DisplayName;
                }
            }

            return normalizedLanguageKey;
        }

        public static void UseSystemLanguage()
        {
            EnsureLoaded();
            _preferredLanguage = null;
            SavePreferredLanguage(null);
            // Uses the system language captured by the last InitializeFromSystem call, or "en" if
            // that never ran.
            SetCurrentLanguage(_systemLanguage);
        }

        public static void SetLanguage(string languageKey)
        {
            EnsureLoaded();
            // An unknown key falls back to "en", and that fallback is what gets stored as the
            // preference.
            if (!TryNormalizeLanguageKey(languageKey, out var normalizedLanguageKey))
            {
                normalizedLanguageKey = DefaultLanguage;
            }

            _preferredLanguage = normalizedLanguageKey;
            SavePreferredLanguage(normalizedLanguageKey);
            SetCurrentLanguage(normalizedLanguageKey);
        }

        public static string GetString(string key)
        {
            EnsureLoaded();
            // Null, empty or whitespace keys give an empty string rather than being echoed back.
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            // Lookup order is current language, then English, then the key; with current "fr" and
            // a key found only in English, the English text is returned.
            if (TryGetString(_currentLanguage, key, out var value))
            {
                return value;
            }

            if (TryGetString(DefaultLanguage, key, out var fallbackValue))
            {
                return fallbackValue;
            }

            return key;
        }

        public static string Format(string key, params object[] args)
        {
            var template = GetString(key);
            // Numbers and dates in the arguments are formatted with the current culture. A missing
            // key becomes the template itself, so Format("X", 5) returns "X", and placeholders
            // that don't match the arguments make string.Format throw FormatException.
            return string.Format(CultureInfo.CurrentCulture, template, args);
        }

        private static void EnsureLoaded()
        {
            // Skips the lock once loading has succeeded; the second check inside the lock stops
            // two threads from both loading.
            if (_isLoaded)
            {
                return;
            }

            lock (SyncRoot)
            {
                if (_isLoaded)
                {
                    return;
                }

                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(TranslationResourceName);
                if (stream == null)
                {
                    throw new System.InvalidOperationException($"Embedded localization resource '{TranslationResourceName}' was not found.");
                }

                // Expected shape is an object whose "languages" property maps each language key to
                // an object of text keys and strings.
                var localizationFile = JsonSerializer.Deserialize<LocalizationFile>(stream, LocalizationJsonOptions);
                if (localizationFile == null || localizationFile.Languages.Count == 0)
                {
                    throw new System.InvalidOperationException("Localization data is empty or invalid.");
                }

                foreach (var languagePair in localizationFile.Languages)
                {
                    // Copied into a case-insensitive table so text keys match whatever their
                    // casing.
                    Translations[languagePair.Key] = new Dictionary<string, string>(languagePair.Value, System.StringComparer.OrdinalIgnoreCase);
                }

                // English must be present because every text and culture fallback relies on it.
                if (!Translations.ContainsKey(DefaultLanguage))
                {
                    throw new System.InvalidOperationException("Default localization data is missing.");
                }

                _isLoaded = true;
            }
        }

        private static bool TryGetString(string languageKey, string key, out string value)
        {
            // Blank or whitespace-only translations count as missing, so the caller moves on to
            // the next fallback.
            if (Translations.TryGetValue(languageKey, out var dictionary) &&
                dictionary.TryGetValue(key, out var localizedValue) &&
                !string.IsNullOrWhiteSpace(localizedValue))
            {
                value = localizedValue;
                return true;
            }

            value = string.Empty;
            return false;
        }

        private static void SetCurrentLanguage(string languageKey)
        {
            // State is updated first, then the culture, so that bindings refreshed by the
            // notifications below read the new language and format with the new culture.
            _currentLanguage = languageKey;
            ApplyCultureForLanguage(languageKey);
            ObservableSource.NotifyLanguageChanged();
            LanguageChanged?.Invoke(null, System.EventArgs.Empty);
        }

        private static void ApplyCultureForLanguage(string languageKey)
        {
            var culture = ResolveCultureInfo(languageKey);
            // Sets the calling thread and the process-wide defaults used by threads whose culture
            // is not set explicitly.
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Before a WPF Application exists, only the cultures are set and no windows are
            // touched.
            if (Application.Current == null)
            {
                return;
            }

            // Only windows open at this moment are updated, and right-to-left cultures such as ar,
            // he and ur flip their layout.
            var xmlLanguage = XmlLanguage.GetLanguage(culture.IetfLanguageTag);
            var flowDirection = culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            foreach (Window window in Application.Current.Windows)
            {
                window.Language = xmlLanguage;
                window.FlowDirection = flowDirection;
            }
        }

        private static CultureInfo ResolveCultureInfo(string languageKey)
        {
            try
            {
                // An unknown name throws CultureNotFoundException and falls back to the English
                // culture.
                return CultureInfo.GetCultureInfo(languageKey);
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.GetCultureInfo(DefaultLanguage);
            }
        }

        private static string ResolveLanguageKey(CultureInfo culture)
        {
            // Walks up the culture's parent chain, trying each name, until it reaches the
            // invariant culture, whose name is empty.
            for (var current = culture; !string.IsNullOrWhiteSpace(current.Name); current = current.Parent)
            {
                if (TryNormalizeLanguageKey(current.Name, out var languageKey))
                {
                    return languageKey;
                }

                // Stops at a culture that is its own parent, which would otherwise loop forever.
                if (current.Equals(current.Parent))
                {
                    break;
                }
            }

            // As a last try the two-letter ISO code is used, and after that English.
            if (TryNormalizeLanguageKey(culture.TwoLetterISOLanguageName, out var fallbackLanguageKey))
            {
                return fallbackLanguageKey;
            }

            return DefaultLanguage;
        }

        private static bool TryNormalizeLanguageKey(string cultureName, out string languageKey)
        {
            languageKey = DefaultLanguage;
            if (string.IsNullOrWhiteSpace(cultureName))
            {
                return false;
            }

            // Trims the name and turns underscores into dashes, then tries the full tag and,
            // failing that, drops the last subtag recursively. For example, "de_AT" becomes
            // "de-AT" and, with no de-AT table or alias, resolves to "de" if a de table is loaded.
            var candidate = cultureName.Trim().Replace('_', '-');
            if (TryGetSupportedLanguageKey(candidate, out languageKey))
            {
                return true;
            }

            var lastDashIndex = candidate.LastIndexOf('-');
            // Requiring an index above zero excludes a leading dash, so "-x" is never shortened to
            // an empty tag.
            if (lastDashIndex > 0)
            {
                var parentCandidate = candidate.Substring(0, lastDashIndex);
                return TryNormalizeLanguageKey(parentCandidate, out languageKey);
            }

            return false;
        }

        private static bool TryGetSupportedLanguageKey(string candidate, out string languageKey)
        {
            // Because Translations ignores case, the caller's casing is returned here, so "DE"
            // comes back as "DE".
            if (Translations.ContainsKey(candidate))
            {
                languageKey = candidate;
                return true;
            }

            var lowerCandidate = candidate.ToLowerInvariant();
            if (LanguageAliases.TryGetValue(lowerCandidate, out var aliasLanguageKey) &&
                Translations.ContainsKey(aliasLanguageKey))
            {
                languageKey = aliasLanguageKey;
                return true;
            }

            if (Translations.ContainsKey(lowerCandidate))
            {
                languageKey = lowerCandidate;
                return true;
            }

            languageKey = DefaultLanguage;
            return false;
        }

        private static string LoadPreferredLanguage()
        {
            // Returns null when either the subkey or the value is absent.
            using var key = Registry.CurrentUser.OpenSubKey(SettingsRegistryPath);
            return key?.GetValue(PreferredLanguageValueName)?.ToString();
        }

        private static void SavePreferredLanguage(string languageKey)
        {
            // Creates the subkey if needed. A blank key removes the value, and a value that is
            // already missing is not an error.
            using var key = Registry.CurrentUser.CreateSubKey(SettingsRegistryPath);
            if (string.IsNullOrWhiteSpace(languageKey))
            {
                key.DeleteValue(PreferredLanguageValueName, throwOnMissingValue: false);
                return;
            }

            key.SetValue(PreferredLanguageValueName, languageKey);
        }

        /// <summary>
        /// Deserialization target; JSON without a "languages" property keeps the empty default and
        /// makes EnsureLoaded throw.
        /// </summary>
        private sealed class LocalizationFile
        {
            [System.Text.Json.Serialization.JsonPropertyName("languages")]
            public Dictionary<string, Dictionary<string, string>> Languages { get; set; } =
                new Dictionary<string, Dictionary<string, string>>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Pairs a translation key with the native name shown for it.
        /// </summary>
        public sealed class SupportedLanguage
        {
            public SupportedLanguage(string languageKey, string displayName)
            {
                LanguageKey = languageKey;
                DisplayName = displayName;
            }

            public string LanguageKey { get; }

            public string DisplayName { get; }
        }

        /// <summary>
        /// Binding source behind Observable. Its indexer serves LocExtension paths such as "[Key]",
        /// and NotifyLanguageChanged makes WPF read them again.
        /// </summary>
        private sealed class LocalizationBindingSource : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            public string this[string key] => GetString(key);

            public string VersionText => LocalizationManager.VersionText;

            public string AppTitle => LocalizationManager.AppTitle;

            public void NotifyLanguageChanged()
            {
                // "Item[]" is the property name WPF listens for to refresh every indexer binding
                // at once.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(VersionText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AppTitle)));
            }
        }
    }
}
