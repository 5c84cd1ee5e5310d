using DocImageSort.Api.Services.Interfaces;
using ImageMagick;

namespace DocImageSort.Api.Services;

public class HeicConversionService : IHeicConversionService
{
    private static readonly HashSet<string> HeicExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".heic", ".heif"
    };

    private const int MaxDimension = 2400;

    private readonly ILogger<HeicConversionService> _logger;

    public HeicConversionService(ILogger<HeicConversionService> logger)
    {
        _logger = logger;
    }

    public async Task<string> ConvertIfHeicAsync(string filePath, CancellationToken cancellationToken = default)
    {
        var ext = Path.GetExtension(filePath);
        if (!HeicExtensions.Contains(ext))
            return filePath; // Not HEIC — return as-is

        // photo.HEIC becomes photo.jpg in the same folder; a photo.jpg already there is kept and
        // the new one becomes photo (1).jpg, photo (2).jpg and so on.
        var jpegPath = Path.ChangeExtension(filePath, ".jpg");
        for (var n = 1; File.Exists(jpegPath); n++)
            jpegPath = $"{Path.ChangeExtension(filePath, null)} ({n}).jpg";

        try
        {
            // The token is only checked before the work starts, so a conversion already running
            // finishes. A cancellation goes to the catch below, which returns the original path.
            await Task.Run(() =>
            {
                using var image = new MagickImage(filePath);

                // Resize if either dimension exceeds max, preserving aspect ratio
                if (image.Width > MaxDimension || image.Height > MaxDimension)
                {
                    // Fits the image inside a 2400x2400 box with its ratio kept, so 4032x3024
                    // becomes 2400x1800.
                    image.Resize(new MagickGeometry(MaxDimension, MaxDimension)
                    {
                        IgnoreAspectRatio = false
                    });
                }

                image.Format = MagickFormat.Jpeg;
                image.Quality = 85;
                image.Write(jpegPath);
            }, cancellationToken);

            // Delete the original HEIC file after successful conversion
            File.Delete(filePath);

            _logger.LogInformation("HEIC converted to JPEG: {File}", Path.GetFileName(jpegPath));
            return jpegPath;
        }
        catch (Exception ex)
        {
            // Conversion failed — proceed with the original file rather than
            // discarding it.
            _logger.LogWarning(ex, "HEIC conversion failed for {File} — proceeding with original",
                Path.GetFileName(filePath));

            // Clean up partial JPEG if it was created
            if (File.Exists(jpegPath) && jpegPath != filePath)
            {
                // A failed delete here must not hide the conversion error or stop the original
                // path from being returned.
                try { File.Delete(jpegPath); } catch { /* best effort */ }
            }

            return filePath;
        }
    }
}
