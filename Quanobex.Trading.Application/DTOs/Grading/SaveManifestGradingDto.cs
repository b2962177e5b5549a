/*
 * Batch of grading rows saved together for a manifest.
 */
namespace Quanobex.Trading.Application.DTOs.Grading;
public class SaveManifestGradingDto
{
    public List<GradingShipperRowDto> Rows { get; set; } = new();
}
