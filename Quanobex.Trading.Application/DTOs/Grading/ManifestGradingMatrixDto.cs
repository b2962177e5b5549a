namespace Quanobex.Trading.Application.DTOs.Grading;

/// <summary>
/// The grading matrix of a manifest: its parameters and one row per shipper line.
/// </summary>
public class ManifestGradingMatrixDto
{
    public int ManifestId { get; set; }
    public string ManifestCode { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string VehiclePlate { get; set; } = string.Empty;
    public List<string> GradingDocumentUrls { get; set; } = new();
    public List<GradingParameterDto> Parameters { get; set; } = new();
    public bool IsSettledInLegacy { get; set; }
    public List<GradingShipperRowDto> Rows { get; set; } = new();
}

/// <summary>
/// A grading parameter and its option values.
/// </summary>
public class GradingParameterDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public List<decimal> Options { get; set; } = new();
}
