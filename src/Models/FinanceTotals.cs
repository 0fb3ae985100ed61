/*
 * Immutable results of a document's money calculation: subtotal, discount, net, VAT and gross
 * amounts, plus one TaxBreakdown per VAT rate.
 */
namespace ZalriTia.Models;

public sealed class TaxBreakdown
{
    public decimal VatRate    { get; init; }
    public decimal NetAmount  { get; init; }
    public decimal VatAmount  { get; init; }
    public decimal GrossAmount => Services.MoneyMath.RoundMoney(NetAmount + VatAmount);
}

public sealed class FinanceTotals
{
    public decimal SubtotalAmount { get; init; }
    public decimal DiscountAmount { get; init; }
    public decimal DiscountPercent { get; init; }
    public decimal NetAmount { get; init; }
    public decimal VatAmount { get; init; }
    public decimal GrossAmount { get; init; }
    public IReadOnlyList<TaxBreakdown> Taxes { get; init; } = Array.Empty<TaxBreakdown>();
    public bool HasMixedVatRates => Taxes.Count > 1;
    /// <summary>
    /// A single header rate exists only when exactly one rate occurs; no rates or mixed rates give
    /// 0.
    /// </summary>
    public decimal HeaderVatRate => Taxes.Count == 1 ? Taxes[0].VatRate : 0m;
}
