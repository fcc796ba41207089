/*
 * Photo file name, linked to an intake only by IntakeId.
 */
using System.ComponentModel.DataAnnotations;

namespace NorveVo.Core.Models;

public class VehicleIntakePhoto
{
    [Key]
    public int PhotoId { get; set; }
    public int IntakeId { get; set; }
    public string FileName { get; set; } = string.Empty;
}
