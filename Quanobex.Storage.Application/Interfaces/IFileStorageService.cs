/*
 * Stores an uploaded form file under a module name and loads a stored file record by id.
 */
using Microsoft.AspNetCore.Http;
using Quanobex.Storage.Core.Entities;

namespace Quanobex.Storage.Application.Interfaces;

public interface IFileStorageService
{
    Task<AppFile> UploadAsync(IFormFile file, string moduleName, CancellationToken ct = default);
    Task<AppFile> GetFileByIdAsync(int id, CancellationToken ct = default);
}
