/*
 * Four sealed classes each pair a Code with a DisplayName, both fixed by the constructor, so a
 * list can show the name while the code is what gets kept. The four have the same shape;
 * LanguageOption alone overrides ToString, so it shows its DisplayName wherever it is rendered as
 * plain text.
 */
namespace ZalriTia.ViewModels;

public sealed class LogoAlignmentOption
{
    public LogoAlignmentOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class PdfDesignOption
{
    public PdfDesignOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class SmtpSecurityOption
{
    public SmtpSecurityOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
}

public sealed class LanguageOption
{
    public LanguageOption(string code, string displayName)
    {
        Code = code;
        DisplayName = displayName;
    }

    public string Code { get; }
    public string DisplayName { get; }
    public override string ToString() => DisplayName;
}
