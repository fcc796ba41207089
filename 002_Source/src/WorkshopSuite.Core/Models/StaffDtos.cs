/*
 * Data shapes for staff: the result of a login, a list row, a full record, the input for creating
 * or editing a staff member, and small bodies for setting a password and returning a technician
 * PIN. The login and list shapes carry Role as text, while the detail and upsert shapes use the
 * StaffRole enum. A value moving between them has to be converted.
 */
using NorveVo.Core.Models;

namespace WorkshopSuite.Models;

public sealed class StaffLoginResult
{
    public int StaffId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
}

public sealed class StaffSummaryDto
{
    public int StaffId { get; set; }
    public string StaffNumber { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string Role { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    /// <summary>
    /// A separate flag from IsActive, so the two can differ for the same person.
    /// </summary>
    public bool CanLogin { get; set; }
    public DateTime HireDate { get; set; }
    /// <summary>
    /// A decimal hourly pay figure. The technician report sums labor hours and revenue separately
    /// and does not use this value.
    /// </summary>
    public decimal HourlyRate { get; set; }
}

public sealed class StaffDetailDto
{
    public int StaffId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string StaffNumber { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Username { get; set; }
    public StaffRole Role { get; set; }
    public DateTime HireDate { get; set; }
    public bool IsActive { get; set; }
    public bool CanLogin { get; set; }
    public decimal HourlyRate { get; set; }
}

/// <summary>
/// Holds no password. SetPasswordRequest carries a new password separately.
/// </summary>
public sealed class StaffUpsertDto
{
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    /// <summary>
    /// Nullable, so a staff member can be saved without a username.
    /// </summary>
    public string? Username { get; set; }
    public StaffRole Role { get; set; }
    public decimal HourlyRate { get; set; }
    public DateTime HireDate { get; set; }
    public bool IsActive { get; set; }
    public bool CanLogin { get; set; }
}

public sealed class SetPasswordRequest
{
    public string NewPassword { get; set; } = string.Empty;
}

public sealed class GenerateTechnicianPinResponse
{
    /// <summary>
    /// Kept as text, so any leading zeros in the PIN are preserved.
    /// </summary>
    public string Pin { get; set; } = string.Empty;
}
