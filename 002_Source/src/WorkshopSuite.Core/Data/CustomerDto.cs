namespace WorkshopSuite.Data;

/// <summary>A customer as the reports' customer list shows it.</summary>
public sealed class CustomerDto
{
    public int Id { get; set; }
    /// <summary>
    /// Name defaults to empty, never null; Phone and Email may be null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Email { get; set; }
}
