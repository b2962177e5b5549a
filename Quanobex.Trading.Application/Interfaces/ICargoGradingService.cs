/*
 * Grading for one cargo manifest: read its grading matrix, save grading input for it and replace
 * its grading document URLs. Every call is keyed by manifestId.
 */
using Quanobex.Trading.Application.DTOs.Grading;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Quanobex.Trading.Application.Interfaces
{
    public interface ICargoGradingService
    {
        Task<ManifestGradingMatrixDto> GetManifestGradingMatrixAsync(int manifestId, CancellationToken ct = default);
        Task SaveManifestGradingAsync(int manifestId, SaveManifestGradingDto input, CancellationToken ct = default);
        Task UpdateGradingDocumentsAsync(int manifestId, List<string> urls, CancellationToken ct = default);
    }
}
