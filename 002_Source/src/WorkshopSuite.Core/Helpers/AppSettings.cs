/*
 * Report settings held in one shared instance through Current. The sections are get-only, so their
 * values are changed in place. The defaults are "$" as the currency symbol, 0 for
 * ProfitSharePercentage and null for ProfitShareTax.
 */
namespace WorkshopSuite.Helpers;

/// <summary>Display and PDF settings of the reports.</summary>
public sealed class AppSettings
{
    public static AppSettings Current { get; } = new();

    public DisplaySettings Display { get; } = new();
    public FeeSettings Fees { get; } = new();
    public PdfSettings Pdf { get; } = new();

    public sealed class DisplaySettings
    {
        public string? CurrencySymbol { get; set; } = "$";
    }

    public sealed class FeeSettings
    {
        public int ProfitSharePercentage { get; set; }
    }

    public sealed class PdfSettings
    {
        public string? ProfitShareTax { get; set; }
    }
}
