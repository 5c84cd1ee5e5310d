namespace DocImageSort.Api.Services.Interfaces;

public interface IHeicConversionService
{
    /// <summary>
    /// Returns the path of the file to carry on with: the JPEG for a converted HEIC/HEIF photo,
    /// else the path given.
    /// </summary>
    Task<string> ConvertIfHeicAsync(string filePath, CancellationToken cancellationToken = default);
}
