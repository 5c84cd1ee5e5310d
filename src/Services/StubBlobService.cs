/*
 * Uploads copy files into one folder, and GetLatestReleaseAsync looks through that same folder, so
 * anything uploaded is seen by the next lookup. File names carry the version, which
 * AzureBlobService.VersionPattern extracts; the highest version wins. Both methods do their work
 * synchronously and return completed tasks.
 */
using DocImageSort.Api.Services.Interfaces;

namespace DocImageSort.Api.Services;

/// <summary>
/// Local release storage for when AzureBlob:ConnectionString is empty: each release is a file in
/// the folder named by AzureBlob:ContainerName under FilesFolder:Path.
/// </summary>
public sealed class StubBlobService : IAzureBlobService
{
    private readonly string _folder;
    private readonly ILogger<StubBlobService> _logger;

    public StubBlobService(IConfiguration config, ILogger<StubBlobService> logger)
    {
        var filesPath = config["FilesFolder:Path"] ?? @"C:\DocImageSort\Files";
        // With no container name set, releases go to a "releases" subfolder of the files path.
        _folder = Path.Combine(filesPath, config["AzureBlob:ContainerName"] ?? "releases");
        _logger = logger;
    }

    public Task<string> UploadReleaseAsync(string localFilePath, string blobName, CancellationToken ct = default)
    {
        Directory.CreateDirectory(_folder);
        var target = Path.Combine(_folder, blobName);
        // A release of the same name is replaced, as the Azure upload does.
        File.Copy(localFilePath, target, overwrite: true);

        // The result is a file URI rather than an HTTP one, built from the absolute local path.
        var uri = new Uri(target).AbsoluteUri;
        _logger.LogInformation("UploadRelease (local): stored {BlobName} → {Uri}", blobName, uri);
        return Task.FromResult(uri);
    }

    public Task<(string? Version, string? DownloadUrl)> GetLatestReleaseAsync(CancellationToken ct = default)
    {
        Version? best = null;
        string?  bestUrl = null;

        if (Directory.Exists(_folder))
        {
            foreach (var file in Directory.EnumerateFiles(_folder))
            {
                var m = AzureBlobService.VersionPattern().Match(Path.GetFileName(file));
                // Version compares numerically, so 1.10.0 beats 1.9.0, although a string
                // comparison would rank it lower. Names that don't match or don't parse are
                // skipped.
                if (m.Success && Version.TryParse(m.Groups[1].Value, out var ver) && (best is null || ver > best))
                {
                    best    = ver;
                    bestUrl = new Uri(file).AbsoluteUri;
                }
            }
        }

        return Task.FromResult((best?.ToString(3), bestUrl));
    }
}
