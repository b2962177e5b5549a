using Quanobex.Storage.Core.Entities;

namespace Quanobex.Storage.Application.Interfaces;

public interface IStorageTokenService
{
    Task<string> GenerateDownloadLinkAsync(int fileId, TimeSpan expireIn, bool isSingleUse = false, CancellationToken ct = default);
    /// <summary>Returns null for an unknown, expired or spent token.</summary>
    Task<AppFile> ValidateAndGetFileAsync(string token, CancellationToken ct = default);
}
