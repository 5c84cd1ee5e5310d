/*
 * Uploads release files and finds the latest release's version and URL, each possibly null.
 */
namespace DocImageSort.Api.Services.Interfaces;

public interface IAzureBlobService
{
    Task<string> UploadReleaseAsync(string localFilePath, string blobName, CancellationToken ct = default);
    Task<(string? Version, string? DownloadUrl)> GetLatestReleaseAsync(CancellationToken ct = default);
}
