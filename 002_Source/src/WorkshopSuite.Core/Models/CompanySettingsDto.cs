using System.Diagnostics.CodeAnalysis;

namespace WorkshopSuite.Models;

public sealed class CompanySettingsDto
{
    /// <summary>
    /// Starts as an empty string, not null, on a new instance.
    /// </summary>
    public string CompanyName { get; set; } = string.Empty;

    // Store the Logo as a Base64 string
    public string? LogoBase64 { get; set; }
}
