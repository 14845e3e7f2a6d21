/*
 * Declares an asynchronous contract to save and later read back the last opened file path.
 */
namespace PrineRio.Services;

public interface ISettingsService
{
    Task<string?> GetLastOpenedFilePathAsync();
    Task SaveLastOpenedFilePathAsync(string filePath);
}
