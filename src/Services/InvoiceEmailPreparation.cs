using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Bündelt alles, was für den Mailversand einer Rechnung gebraucht wird — Rechnung,
/// Kunde, Versand-Konfiguration und Mail-Entwurf.
/// </summary>
/// <param name="Invoice">Die ausgewählte Rechnung.</param>
/// <param name="Customer">Der zugehörige Kunde der Rechnung.</param>
/// <param name="Settings">Die aktuelle Versand-Konfiguration.</param>
/// <param name="Draft">Der Mail-Entwurf.</param>
public sealed record InvoiceEmailPreparation(
    Invoice Invoice,
    Customer? Customer,
    AppSettingItem Settings,
    DocumentEmailDraft Draft);
