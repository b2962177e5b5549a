/*
 * Declares one asynchronous query that returns active locations as id-title lookup items.
 */
using Quanobex.Identity.Application.DTOs;

namespace Quanobex.Identity.Application.Interfaces;

public interface IIdentityLookupService
{
    Task<List<LookupItemDto>> GetActiveLocationsAsync();
}
