/*
 * Looks up fixed English report texts by key. The table holds the report's titles, column headings
 * and messages. The PDF dialog filter entry is a list of description and pattern pairs separated
 * by "|".
 */
namespace WorkshopSuite.Helpers;

/// <summary>The reports' texts, in the language of the rest of the program.</summary>
public static class LocalizationHelper
{
    private static readonly Dictionary<string, string> Texts = new()
    {
        ["NoReportData"] = "No transactions for this period",
        ["ExportPdfDialogFilter"] = "PDF documents (*.pdf)|*.pdf|All files (*.*)|*.*",
        ["FinancialReportTitle"] = "Financial Report",
        ["FromDate"] = "From",
        ["ToDateValue"] = "To",
        ["TotalRevenue"] = "Total revenue",
        ["PartsRevenue"] = "Parts revenue",
        ["LaborRevenue"] = "Labor revenue",
        ["AvgTicket"] = "Average ticket",
        ["FinancialTransactions"] = "Transaction",
        ["Date"] = "Date",
        ["Amount"] = "Amount",
        ["Description"] = "Description",
        ["TransactionIdColumn"] = "Transaction ID",
        ["CustomerName"] = "Customer",
        ["TechnicianColumn"] = "Technician",
        ["ReportCalculationDate"] = "All dates",
        ["PageIndexVarious"] = "Page",
        ["PdfExportSuccess"] = "The PDF report was created.",
        ["PdfExportError"] = "The PDF report could not be created.",
        ["PleaseSelectCustomer"] = "Please select a customer."
    };

    /// <summary>
    /// Keys are matched exactly with case, and an unknown key gives null rather than throwing, so
    /// callers must handle a missing text.
    /// </summary>
    public static string? Get(string key) => Texts.GetValueOrDefault(key);
}
