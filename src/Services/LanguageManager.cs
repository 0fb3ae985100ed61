using System.Windows;

namespace ZalriTia.Services;

/// <summary>
/// Statische Sprachschaltung: Lädt das Ressourcen-Dictionary der gewählten Sprache und stellt
/// lokalisierte Texte bereit.
/// </summary>
/// <remarks>
/// Die Übersetzungen liegen als XAML-Dictionarys vor.
/// <c>Application.Current.TryFindResource(key)</c> fällt auf das aktuell
/// gemergte Wörterbuch zurück, deshalb genügt ein Wechsel des <c>MergedDictionaries</c>-Eintrags.
/// </remarks>
public static class LanguageManager
{
    /// <summary>
    /// Load builds file names from this prefix, and the removal filter matches
    /// "Resources/Languages/Strings.", so both must stay in step.
    /// </summary>
    private const string LanguageFolder = "pack://application:,,,/ZalriTia;component/Resources/Languages/";

    private static readonly HashSet<string> SupportedLanguages = new(StringComparer.OrdinalIgnoreCase)
    {
        "de", "en", "tr", "fr", "it"
    };

    /// <summary>Aktuell geladener Sprachcode (Kleinschreibung).</summary>
    public static string CurrentLanguageCode { get; private set; } = "de";

    /// <summary>Culture passend zur geladenen Sprache (Zahlen-/Datums-/Währungsformatierung).</summary>
    public static System.Globalization.CultureInfo CurrentCulture { get; private set; } = System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    /// <summary>Wird ausgelöst, nachdem eine neue Sprache erfolgreich geladen wurde.</summary>
    public static event EventHandler? LanguageChanged;

    /// <summary>Prüft, ob ein Sprachcode zur Anwendung passt.</summary>
    /// <param name="languageCode">Sprachcode wie <c>de</c>, <c>en</c>, <c>tr</c>.</param>
    public static bool IsSupported(string? languageCode)
        => !string.IsNullOrWhiteSpace(languageCode) && SupportedLanguages.Contains(languageCode);

    /// <summary>
    /// Lädt das Sprach-Ressourcen-Dictionary, setzt es global als einzige aktive Sprache und
    /// benachrichtigt gebundene Oberflächen über <see cref="LanguageChanged"/>.
    /// </summary>
    /// <param name="languageCode">Ziel-Sprachcode; unbekannte/fehlende Codes fallen auf Deutsch.</param>
    public static void Load(string? languageCode)
    {
        var code = NormalizeLanguageCode(languageCode);
        try
        {
            var uri = new Uri(LanguageFolder + "Strings." + code + ".xaml", UriKind.Absolute);
            // Setting Source loads the file at once, so a missing or broken dictionary throws
            // here, before any old language is removed.
            var dictionary = new ResourceDictionary { Source = uri };
            var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            // Nur eine Sprach-Ressource gleichzeitig: ältere Sprach-Dictionarys entfernen.
            foreach (var stale in mergedDictionaries
                .Where(merged => merged.Source is not null
                                 && merged.Source.OriginalString.Contains("Resources/Languages/Strings.", StringComparison.OrdinalIgnoreCase))
                .ToList())
            {
                // ToList takes a snapshot first, because removing entries while enumerating the
                // live collection would throw.
                mergedDictionaries.Remove(stale);
            }

            mergedDictionaries.Add(dictionary);
            CurrentLanguageCode = code;
            CurrentCulture = GetCulture(code);
            // This applies to threads that have not set their own culture.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = CurrentCulture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = CurrentCulture;
            // Raised only after a successful load; the sender is null because the class is static.
            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception exception)
        {
            MessageBox.Show(Format("LanguageLoadError", exception.Message), "ZalriTia", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Holt einen lokalisierten Text zur laufenden Oberfläche per Ressourcen-Schlüssel.</summary>
    /// <param name="resourceKey">Eindeutiger Text-Schlüssel der Sprachdateien.</param>
    public static string GetString(string resourceKey)
    {
        if (string.IsNullOrWhiteSpace(resourceKey)) return string.Empty;
        // A missing key returns the key itself, so untranslated texts stay visible instead of
        // blank.
        return Application.Current.TryFindResource(resourceKey)?.ToString() ?? resourceKey;
    }

    /// <summary>Formatiert einen parametrisierten Text aus Sprachressourcen.</summary>
    public static string Format(string resourceKey, params object?[] values)
    {
        var template = GetString(resourceKey);
        try
        {
            // Example: "{0:N2}" with 1234.5 gives "1.234,50" under de-DE and "1,234.50" under
            // en-GB.
            return string.Format(CurrentCulture, template, values);
        }
        catch (FormatException)
        {
            // Ein fehlerhaft übersetzter Formatstring liefert die unformatierte Vorlage.
            return template;
        }
    }

    private static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode)) return "de";
        // Input such as " EN " becomes "en"; anything unsupported falls back to "de".
        var code = languageCode.Trim().ToLowerInvariant();
        return IsSupported(code) ? code : "de";
    }

    /// <summary>
    /// English uses the British culture, for example dd/MM/yyyy dates.
    /// </summary>
    private static System.Globalization.CultureInfo GetCulture(string languageCode)
        => languageCode switch
        {
            "en" => System.Globalization.CultureInfo.GetCultureInfo("en-GB"),
            "tr" => System.Globalization.CultureInfo.GetCultureInfo("tr-TR"),
            "fr" => System.Globalization.CultureInfo.GetCultureInfo("fr-FR"),
            "it" => System.Globalization.CultureInfo.GetCultureInfo("it-IT"),
            _ => System.Globalization.CultureInfo.GetCultureInfo("de-DE")
        };
}
