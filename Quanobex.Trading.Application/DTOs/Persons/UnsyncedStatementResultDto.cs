/*
 * Statement items plus two separate lists of deleted record ids, each starting empty.
 */
namespace Quanobex.Trading.Application.DTOs.Persons;

public class UnsyncedStatementResultDto
{
    public List<AccountStatementItemDto> Items { get; set; } = new();
    public List<int> DeletedPardarIds { get; set; } = new();
    public List<int> DeletedMizanIds { get; set; } = new();
}
