/*
 * Returns the base path for uploads, fetched asynchronously.
 */
namespace Quanobex.Storage.Core.Interfaces;

public interface IStorageSettingsProvider
{
    Task<string> GetUploadBasePathAsync();
}
