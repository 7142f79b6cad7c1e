/*
 * Builds plain receipt text in four sections: header, one formatted line per item, a fixed summary
 * block, then footer, with blank lines between them. Each section goes through TokenFormatter with
 * a token dictionary. Header, summary and footer share one dictionary of header and summary
 * values. Each item line sees only its own product fields.
 */
using System.Text;
using LordeVio.Core.Abstractions;
using LordeVio.Core.Printing;

namespace LordeVio.Infrastructure.Hardware.Printing;

public static class ReceiptTemplateEngine
{
    public static string Render(ReceiptTemplate template, ReceiptModel model)
    {
        var sb = new StringBuilder();
        // ToDictionary throws on a duplicate key, so header and summary token names must stay
        // distinct.
        var baseTokens = HeaderTokens(model).Concat(SummaryTokens(model))
                                            .ToDictionary(kv => kv.Key, kv => kv.Value);

        AppendFormatted(sb, template.HeaderText, baseTokens);
        sb.AppendLine();

        // Item lines get only LineTokens, so a company or total token in LineFormat renders as
        // empty.
        foreach (var l in model.Lines)
            AppendFormatted(sb, template.LineFormat, LineTokens(l));

        sb.AppendLine();
        AppendFormatted(sb, SummaryBlock(model), baseTokens);
        sb.AppendLine();
        AppendFormatted(sb, template.FooterText, baseTokens);

        return sb.ToString();
    }

    /// <summary>
    /// The summary layout is fixed in code, not taken from the template. Amounts are right-aligned
    /// in ten characters with two decimals, so 12.5 becomes "     12.50".
    /// </summary>
    private static string SummaryBlock(ReceiptModel m) => string.Join("\n",
        "Ara Toplam: {Subtotal,10:0.00}",
        "KDV: {VatTotal,10:0.00}",
        "GENEL TOPLAM: {GrandTotal,10:0.00}",
        "Odeme: {PaymentMethod}",
        "{FiscalReceiptNo}");

    private static void AppendFormatted(StringBuilder sb, string template,
        IReadOnlyDictionary<string, object?> tokens)
    {
        // A null or empty section adds nothing, not even a blank line.
        if (string.IsNullOrEmpty(template)) return;
        var line = TokenFormatter.Format(template, tokens);
        sb.AppendLine(line);
    }

    private static Dictionary<string, object?> HeaderTokens(ReceiptModel m) => new()
    {
        ["CompanyName"]    = m.CompanyName,
        ["CompanyAddress"] = m.CompanyAddress,
        ["InvoiceNo"]      = m.InvoiceNo,
        ["DateTime"]       = m.DateTime,
        ["CashierName"]    = m.CashierName,
    };

    private static Dictionary<string, object?> LineTokens(ReceiptLineModel l) => new()
    {
        ["ProductName"] = l.ProductName,
        ["Quantity"]    = l.Quantity,
        ["UnitPrice"]   = l.UnitPrice,
        ["LineTotal"]   = l.LineTotal,
    };

    /// <summary>
    /// The receipt number is prefixed here, so a missing number leaves only an empty summary line.
    /// </summary>
    private static Dictionary<string, object?> SummaryTokens(ReceiptModel m) => new()
    {
        ["Subtotal"]        = m.Subtotal,
        ["VatTotal"]        = m.VatTotal,
        ["GrandTotal"]      = m.GrandTotal,
        ["PaymentMethod"]   = m.PaymentMethod,
        ["FiscalReceiptNo"] = string.IsNullOrEmpty(m.FiscalReceiptNo) ? "" : "Fis No: " + m.FiscalReceiptNo,
    };
}
