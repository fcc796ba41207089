/*
 * Fetches report and inventory data as JSON from the local web server at ServerAddress. Each
 * public call goes through GetAsync, which creates a new HttpClient for the request and disposes
 * it afterwards.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using WorkshopSuite.Models;

namespace WorkshopSuite.Services;

/// <summary>Client of the local web server (the same server the Notification Center uses in local mode).</summary>
public static class LocalApiService
{
    /// <summary>
    /// The web defaults match camelCase property names without regard to case. The converter reads
    /// enums such as PartCategory that arrive as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Must end with a slash. Only then is a relative path such as reports/technicians appended
    /// after api/; without it, the final segment would be replaced.
    /// </summary>
    public static string ServerAddress { get; set; } = "http://localhost:5050/api/";

    public static Task<List<TechnicianReportRowDto>> GetTechnicianReportAsync() => GetAsync<List<TechnicianReportRowDto>>("reports/technicians");

    public static Task<InventorySummaryDto> GetInventorySummaryAsync() => GetAsync<InventorySummaryDto>("inventory/summary");

    public static Task<List<InventoryPartSummaryDto>> GetPartsAsync() => GetAsync<List<InventoryPartSummaryDto>>("inventory");

    private static async Task<T> GetAsync<T>(string path) where T : new()
    {
        using var client = new HttpClient { BaseAddress = new Uri(ServerAddress) };
        // A JSON null body gives an empty T instead of null. HTTP error statuses and malformed
        // JSON are not caught, so they reach the caller as exceptions.
        return await client.GetFromJsonAsync<T>(path, SerializerOptions) ?? new T();
    }
}
