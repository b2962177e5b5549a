namespace Quanobex.Trading.Application.DTOs.Drivers;

/// <summary>
/// Submitting a freight payment draft: the requested amounts per item and the documents.
/// </summary>
public class SubmitFreightPaymentDto
{
    public List<string>? DocumentUrls { get; set; }
    public List<FreightPaymentItemDto> Items { get; set; } = new();
}
