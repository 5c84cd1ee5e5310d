/*
 * Takes one file through the pipeline; DropFolderWatcherService calls it once per file.
 */
namespace DocImageSort.Api.Services.Interfaces;

public interface IDocumentPipelineService
{
    Task ProcessFileAsync(string filePath, CancellationToken cancellationToken = default);
}
