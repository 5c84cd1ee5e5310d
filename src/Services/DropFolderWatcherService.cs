using DocImageSort.Api.Services.Interfaces;

namespace DocImageSort.Api.Services;

/// <summary>
/// Watches DropFolder:Path and hands each new file, once its writer has finished, to the document
/// pipeline in a scope of its own.
/// </summary>
public class DropFolderWatcherService : BackgroundService
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<DropFolderWatcherService> _logger;
    private readonly string _dropPath;

    public DropFolderWatcherService(IServiceScopeFactory scopeFactory, IConfiguration config, ILogger<DropFolderWatcherService> logger)
    {
        _scopeFactory = scopeFactory;
        _logger       = logger;
        // The same fallback Program uses when it creates the folder.
        _dropPath     = config["DropFolder:Path"] ?? @"C:\DocImageSort\Drop";
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Program has created the folder before hosted services start.
        using var watcher = new FileSystemWatcher(_dropPath) { IncludeSubdirectories = false };
        watcher.Created += (_, e) => _ = HandleAsync(e.FullPath, stoppingToken);
        watcher.Renamed += (_, e) => _ = HandleAsync(e.FullPath, stoppingToken);
        watcher.EnableRaisingEvents = true;
        _logger.LogInformation("Drop folder watcher started on {Path}", _dropPath);

        try { await Task.Delay(Timeout.Infinite, stoppingToken); }
        catch (OperationCanceledException) { }
    }

    private async Task HandleAsync(string filePath, CancellationToken ct)
    {
        try
        {
            if (!await WaitUntilWrittenAsync(filePath, ct)) return;

            using var scope = _scopeFactory.CreateScope();
            var pipeline = scope.ServiceProvider.GetRequiredService<IDocumentPipelineService>();
            await pipeline.ProcessFileAsync(filePath, ct);
        }
        catch (Exception ex)
        {
            // One bad file must not stop the watcher.
            _logger.LogError(ex, "Drop folder: failed to process {File}", Path.GetFileName(filePath));
        }
    }

    /// <summary>
    /// A file counts as written once it opens without sharing and its size holds still between two
    /// looks. False when it disappears first.
    /// </summary>
    private static async Task<bool> WaitUntilWrittenAsync(string filePath, CancellationToken ct)
    {
        long lastLength = -1;
        for (var attempt = 0; attempt < 120; attempt++)
        {
            if (!File.Exists(filePath)) return false;
            try
            {
                using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None);
                if (stream.Length == lastLength) return true;
                lastLength = stream.Length;
            }
            catch (IOException) { lastLength = -1; }
            await Task.Delay(500, ct);
        }
        return File.Exists(filePath);
    }
}
