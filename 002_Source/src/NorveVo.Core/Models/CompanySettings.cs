/*
 * One row of company details, outgoing mail settings and tenant storage settings, kept in the
 * CompanySettings table. Every field except the key, port, SSL flag and LastUpdated may be null.
 * The port of 587 and SSL on are only the defaults of a newly built object; rows read from the
 * database carry their stored values.
 */
namespace NorveVo.Core.Models;

public class CompanySettings
{
    public int CompanySettingsId { get; set; }
    public string? CompanyName { get; set; }
    public string? LogoBase64 { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }
    public string? PostalCode { get; set; }
    public string? Phone { get; set; }
    public string? GstHstRegistrationNumber { get; set; }

    public string? SmtpServer { get; set; }
    public int SmtpPort { get; set; } = 587;
    public bool SmtpUseSsl { get; set; } = true;
    public string? SmtpUsername { get; set; }
    public string? SmtpPassword { get; set; }
    public string? SmtpFromEmail { get; set; }

    public string? TenantSlug { get; set; }
    public string? TenantOnboardingCode { get; set; }
    public string? TenantStatus { get; set; }
    public string? TenantBillingStatus { get; set; }
    public string? TenantCanonicalHost { get; set; }
    public string? TenantStorageMode { get; set; }
    public string? TenantStorageBucket { get; set; }
    public string? TenantStorageKeyPrefix { get; set; }
    public string? TenantStorageRegion { get; set; }
    public DateTime LastUpdated { get; set; }
}
