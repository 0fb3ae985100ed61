/*
 * Formats amounts in the business currency chosen in the settings, using the current language
 * culture for the number layout but replacing its currency symbol. Codes outside the supported
 * table collapse to EUR, so Symbol can index the table without a failed lookup. The WPF converter
 * and the currency option list both go through this service.
 */
using System.Globalization;
using System.Windows.Data;

namespace ZalriTia.Services;

/// <summary>
/// Zentraler Geschäftswährungs-Service.
///
/// Die aktive Geschäftswährung dient der durchgängigen Darstellung von Beträgen.
/// </summary>
public static class CurrencyService
{
    private static readonly IReadOnlyDictionary<string, string> Symbols =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["EUR"] = "€",
            ["USD"] = "$",
            ["GBP"] = "£",
            ["CHF"] = "CHF",
            ["TRY"] = "₺"
        };

    public static string Normalize(string? code)
    {
        // Null, blank or unsupported codes fall back to EUR; a supported code is returned trimmed
        // and uppercased, so " usd " becomes "USD".
        if (string.IsNullOrWhiteSpace(code) || !Symbols.ContainsKey(code.Trim().ToUpperInvariant()))
            return "EUR";
        return code.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Reads the settings again on every access, so a changed currency takes effect on the next
    /// format.
    /// </summary>
    public static string CurrentCode => Normalize(SettingsService.Load().CurrencyCode);

    public static string Symbol(string? code = null) => Symbols[Normalize(code ?? CurrentCode)];

    public static string Format(decimal amount)
    {
        // The culture is cloned because its NumberFormat is changed next; the clone keeps the
        // culture's separators and symbol placement.
        var culture = (CultureInfo)LanguageManager.CurrentCulture.Clone();
        culture.NumberFormat.CurrencySymbol = Symbol();
        culture.NumberFormat.CurrencyDecimalDigits = 2;
        return amount.ToString("C2", culture);
    }
}

public sealed class MoneyDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        decimal amount;
        // Values that can't be converted show as zero instead of failing the binding; the culture
        // passed in by the binding is not used.
        try { amount = System.Convert.ToDecimal(value, CultureInfo.InvariantCulture); }
        catch { amount = 0m; }

        var prefix = parameter?.ToString() ?? string.Empty;
        return prefix + CurrencyService.Format(amount);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

public sealed class CurrencyOption
{
    public CurrencyOption(string code, string name)
    {
        Code = code;
        DisplayName = $"{code} – {name} ({CurrencyService.Symbol(code)})";
    }

    public string Code { get; }
    public string DisplayName { get; }
}
