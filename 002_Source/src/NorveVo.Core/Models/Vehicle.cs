/*
 * Customer vehicle with its service records and work orders.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NorveVo.Core.Models;

public class Vehicle
{
    public int VehicleId { get; set; }
    public int CustomerId { get; set; }
    public Customer Customer { get; set; } = null!;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public int Year { get; set; }
    public string VIN { get; set; } = string.Empty;
    public string LicensePlate { get; set; } = string.Empty;
    public string? Color { get; set; }
    public string? EngineType { get; set; }
    public string? Transmission { get; set; }
    public string? Notes { get; set; }
    public int Mileage { get; set; }
    public DateTime? LastServiceDate { get; set; }

    /// <summary>
    /// For example, year 2018 with make and model filled in gives "2018" followed by both,
    /// separated by spaces; it is not stored, and the vehicle report builds the same text on its
    /// own.
    /// </summary>
    [NotMapped]
    public string DisplayName => $"{Year} {Make} {Model}";

    public ICollection<ServiceRecord> ServiceRecords { get; set; } = new List<ServiceRecord>();
    public ICollection<WorkOrder> WorkOrders { get; set; } = new List<WorkOrder>();
}
