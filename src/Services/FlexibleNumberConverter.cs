namespace ZalriTia.Services;

/// <summary>
/// Turns numbers typed in German or English notation into invariant text for
/// decimal.TryParse(..., AllowLeadingSign | AllowDecimalPoint, InvariantCulture).
/// </summary>
public static class FlexibleNumberConverter
{
    /// <summary>
    /// "1.234,50", "1,234.50" and "1234,50" give "1234.50", "12,5" gives "12.5". The separator
    /// that comes last is the decimal point, unless it repeats ("1.234.567"); every other
    /// separator is a thousands separator and is dropped. Anything but digits, '.', ',' and a
    /// leading sign, such as an exponent or a space, is rejected.
    /// </summary>
    public static bool TryNormalize(string? value, out string normalized)
    {
        normalized = "";
        string text = (value ?? "").Trim();
        string sign = text.StartsWith('-') || text.StartsWith('+') ? text[..1] : "";
        string body = text[sign.Length..];
        if (!body.All(ch => char.IsAsciiDigit(ch) || ch is '.' or ',')) return false;

        int point = body.LastIndexOfAny(['.', ',']);
        if (point >= 0 && body.Count(ch => ch == body[point]) > 1) point = -1;
        string integer = new((point < 0 ? body : body[..point]).Where(char.IsAsciiDigit).ToArray());
        string fraction = point < 0 ? "" : body[(point + 1)..];
        if (integer.Length == 0 && fraction.Length == 0) return false;

        normalized = sign + (integer.Length == 0 ? "0" : integer) + (fraction.Length > 0 ? "." + fraction : "");
        return true;
    }
}
