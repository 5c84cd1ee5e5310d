using DocImageSort.Api.Services.Interfaces;

namespace DocImageSort.Api.Services;

/// <summary>
/// Runs a dropped file through the pipeline's stages. HEIC conversion is the only stage with work
/// to do in this version.
/// </summary>
public class DocumentPipelineService : IDocumentPipelineService
{
    private readonly IHeicConversionService _heic;
    private readonly ILogger<DocumentPipelineService> _logger;

    public DocumentPipelineService(IHeicConversionService heic, ILogger<DocumentPipelineService> logger)
    {
        _heic   = heic;
        _logger = logger;
    }

    public async Task ProcessFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var path = await _heic.ConvertIfHeicAsync(filePath, cancellationToken);
        _logger.LogInformation("Pipeline: processed {File}", Path.GetFileName(path));
    }
}
