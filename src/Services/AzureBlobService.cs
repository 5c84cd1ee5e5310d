/*
 * Stores release files in one Azure blob container and finds the newest release by a version
 * number embedded in each blob name. The container is fixed at construction from configuration.
 * Uploads write a local file under a given name. The lookup scans every blob in the container and
 * returns the highest version with its URL.
 */
using Azure.Storage.Blobs;
using DocImageSort.Api.Services.Interfaces;
using Microsoft.Extensions.Configuration;
using System.Text.RegularExpressions;

namespace DocImageSort.Api.Services;

public sealed partial class AzureBlobService : IAzureBlobService
{
    private readonly BlobContainerClient _container;
    private readonly ILogger<AzureBlobService> _logger;

    // Matches version strings in blob names, e.g. "v2.4.1" → "2.4.1"
    [GeneratedRegex(@"v(\d+\.\d+\.\d+)", RegexOptions.IgnoreCase)]
    internal static partial Regex VersionPattern();

    public AzureBlobService(IConfiguration config, ILogger<AzureBlobService> logger)
    {
        var connectionString = config["AzureBlob:ConnectionString"]
            ?? throw new InvalidOperationException("AzureBlob:ConnectionString not configured");
        var containerName = config["AzureBlob:ContainerName"] ?? "releases";

        _container = new BlobContainerClient(connectionString, containerName);
        _logger = logger;
    }

    public async Task<string> UploadReleaseAsync(string localFilePath, string blobName, CancellationToken ct = default)
    {
        try
        {
            var blob = _container.GetBlobClient(blobName);
            // Passing overwrite: true replaces an existing blob of the same name instead of
            // failing.
            await blob.UploadAsync(localFilePath, overwrite: true, cancellationToken: ct);
            _logger.LogInformation("UploadRelease: uploaded {BlobName} → {Uri}", blobName, blob.Uri);
            return blob.Uri.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "UploadRelease failed for {BlobName}", blobName);
            // The error is logged and then rethrown, so callers still see the failure.
            throw;
        }
    }

    public async Task<(string? Version, string? DownloadUrl)> GetLatestReleaseAsync(CancellationToken ct = default)
    {
        try
        {
            Version? best = null;
            string?  bestUrl = null;

            await foreach (var item in _container.GetBlobsAsync(cancellationToken: ct))
            {
                var m = VersionPattern().Match(item.Name);
                // Only the first match in a name counts; names with no match, or whose digits
                // don't parse as a Version, are skipped.
                if (m.Success && Version.TryParse(m.Groups[1].Value, out var ver))
                {
                    // Versions compare numerically per component, so v10.0.0 beats v9.9.9; on
                    // equal versions the first blob listed is kept.
                    if (best is null || ver > best)
                    {
                        best    = ver;
                        bestUrl = _container.GetBlobClient(item.Name).Uri.ToString();
                    }
                }
            }

            if (best is not null)
                _logger.LogInformation("GetLatestRelease: found v{Version} at {Url}", best.ToString(3), bestUrl);
            else
                _logger.LogInformation("GetLatestRelease: no versioned blobs found in container");

            // ToString(3) renders major.minor.build, e.g. "2.4.1"; both values are null when no
            // blob matched.
            return (best?.ToString(3), bestUrl);
        }
        catch (Exception ex)
        {
            // Container may not exist yet — not a fatal error for the caller
            _logger.LogWarning(ex, "GetLatestRelease: could not list blobs");
            // Any failure here, including cancellation, is reported as no release rather than
            // thrown.
            return (null, null);
        }
    }
}
