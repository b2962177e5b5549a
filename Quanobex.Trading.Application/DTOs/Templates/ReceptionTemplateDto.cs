/*
 * Reception template with title, mode, default flag and its item list, which starts empty.
 */
using Quanobex.Trading.Core.Enums;

namespace Quanobex.Trading.Application.DTOs.Templates;

public class ReceptionTemplateDto
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public ReceptionMode Mode { get; set; }
    public bool IsDefault { get; set; }
    public List<ReceptionTemplateItemDto> Items { get; set; } = new();
}
