/*
 * Identifies one stored intake photo by id, file name and optional media type.
 */
namespace WorkshopSuite.Models;

public sealed class IntakePhotoDto
{
    public int PhotoId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? ContentType { get; set; }
}
