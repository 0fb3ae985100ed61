using ZalriTia.Models;

namespace ZalriTia.Services;

/// <summary>
/// Money arithmetic for documents: two decimal places, line nets rounded per line, VAT rounded
/// per rate.
/// </summary>
public static class MoneyMath
{
    /// <summary>
    /// Midpoint away from zero, like SQLite ROUND() in the cents backfill: 0.125 gives 0.13.
    /// </summary>
    public static decimal RoundMoney(decimal value) =>
        Math.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// 123.45 gives 12345.
    /// </summary>
    public static long ToCents(decimal value) => (long)(RoundMoney(value) * 100m);

    public static decimal FromCents(long cents) => cents / 100m;

    /// <summary>
    /// baseAmount is the amount before the discount (net plus discount): 1000 with a discount of
    /// 100 gives 10. A base of zero or less gives 0.
    /// </summary>
    public static decimal CalculateDiscountPercent(decimal baseAmount, decimal discountAmount) =>
        baseAmount <= 0m ? 0m : discountAmount / baseAmount * 100m;

    /// <summary>
    /// Subtotal is the sum of the rounded line nets; the discount amount is taken off each VAT
    /// rate in proportion to its net, and VAT is rounded once per rate. Negative lines
    /// (cancellations) are summed like any other.
    /// </summary>
    public static FinanceTotals Calculate(
        IEnumerable<(decimal Quantity, decimal UnitPrice, decimal VatRate)> lines, decimal discountAmount)
    {
        var list = lines.ToList();
        var discounts = AllocateByVatRate(list, -discountAmount).ToDictionary(part => part.VatRate, part => part.UnitPrice);
        var taxes = list
            .GroupBy(line => line.VatRate)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var rateNet = group.Sum(line => RoundMoney(line.Quantity * line.UnitPrice))
                    + discounts.GetValueOrDefault(group.Key);
                return new TaxBreakdown { VatRate = group.Key, NetAmount = rateNet, VatAmount = RoundMoney(rateNet * group.Key / 100m) };
            })
            .ToList();
        var subtotal = list.Sum(line => RoundMoney(line.Quantity * line.UnitPrice));
        var net = taxes.Sum(tax => tax.NetAmount);
        var vat = taxes.Sum(tax => tax.VatAmount);
        return new FinanceTotals
        {
            SubtotalAmount = subtotal,
            DiscountAmount = RoundMoney(discountAmount),
            DiscountPercent = CalculateDiscountPercent(subtotal, discountAmount),
            NetAmount = net,
            VatAmount = vat,
            GrossAmount = net + vat,
            Taxes = taxes
        };
    }

    /// <summary>
    /// Splits amount over the VAT rates of the lines in proportion to each rate's net, rounded to
    /// cents; the last rate takes the remainder, so the parts always add up to the amount. Rates
    /// whose part is zero are left out; no lines give no parts.
    /// </summary>
    public static IEnumerable<(decimal VatRate, decimal UnitPrice)> AllocateByVatRate(
        IEnumerable<(decimal Quantity, decimal UnitPrice, decimal VatRate)> lines, decimal amount)
    {
        var nets = lines
            .GroupBy(line => line.VatRate)
            .OrderBy(group => group.Key)
            .Select(group => (VatRate: group.Key, Net: group.Sum(line => RoundMoney(line.Quantity * line.UnitPrice))))
            .ToList();
        var total = nets.Sum(rate => rate.Net);
        var rest = RoundMoney(amount);
        var parts = new List<(decimal VatRate, decimal UnitPrice)>();
        for (int i = 0; i < nets.Count; i++)
        {
            var part = i == nets.Count - 1 ? rest : total == 0m ? 0m : RoundMoney(amount * nets[i].Net / total);
            rest -= part;
            if (part != 0m) parts.Add((nets[i].VatRate, part));
        }
        return parts;
    }
}
