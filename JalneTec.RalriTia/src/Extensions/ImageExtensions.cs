using SkiaSharp;

namespace JalneTec.RalriTia.Extensions;

/// <summary>
/// Extensions for handling SkiaSharp SKBitmap images.
/// </summary>
public static class ImageExtensions
{
    /// <summary>
    /// Resizes an image to the specified dimensions.
    /// </summary>
    /// <param name="image">The original image to resize.</param>
    /// <param name="newWidth">The desired width of the resized image.</param>
    /// <param name="newHeight">The desired height of the resized image.</param>
    /// <param name="maintainAspectRatio">Whether to maintain the aspect ratio of the image.</param>
    /// <returns>The resized image.</returns>
    public static SKBitmap ResizeImage(SKBitmap image, int newWidth, int newHeight, bool maintainAspectRatio = true)
    {
        // Improved quality for scaling images
        var samplingOptions = new SKSamplingOptions(SKCubicResampler.Mitchell);

        // When the aspect ratio is kept, the output is always exactly newWidth x newHeight. The
        // image is scaled to fit inside it and centred, and any uncovered area stays transparent.
        // Example: a 400x200 source into 100x100 gives scale 0.25, so a 100x50 image is drawn at y
        // offset 25.
        if (maintainAspectRatio)
        {

            // A zero dimension is derived from the other one and the source ratio. Example: an
            // 800x600 source with newHeight 300 gives newWidth 400.
            if (newWidth == 0 && newHeight > 0)
            {
                // Calculate width based on the aspect ratio
                newWidth = (int)((double)newHeight * image.Width / image.Height);
            }
            else if (newHeight == 0 && newWidth > 0)
            {
                // Calculate height based on the aspect ratio
                newHeight = (int)((double)newWidth * image.Height / image.Width);
            }
            else if (newWidth == 0 && newHeight == 0)
            {
                throw new ArgumentException("Both newWidth and newHeight cannot be zero.");
            }

            // Determine the scaling factor to maintain aspect ratio
            var scale = Math.Min((double)newWidth / image.Width, (double)newHeight / image.Height);

            // Calculate the new width and height
            var newWidthScaled = (int)(image.Width * scale);
            // Truncation can leave the drawn size a pixel short of the target, so the centring
            // offsets below may be fractional, such as 0.5.
            var newHeightScaled = (int)(image.Height * scale);

            // Create a new empty bitmap to hold the resized image
            var resizedImage = new SKBitmap(newWidth, newHeight, SKColorType.Rgba8888, SKAlphaType.Premul);

            using (var canvas = new SKCanvas(resizedImage))
            {
                // Clear the canvas with a transparent background
                canvas.Clear(SKColors.Transparent);

                // Resize the original image
                using var skImage = SKImage.FromBitmap(image);  // Convert SKBitmap to SKImage
                using var paint = new SKPaint
                {
                    IsAntialias = true  // Enable anti-aliasing for smooth edges
                };

                // Calculate offsets to center the image in the target area
                var xOffset = (newWidth - newWidthScaled) / 2f;
                var yOffset = (newHeight - newHeightScaled) / 2f;

                // Center the resized image on the new canvas
                var destRect = SKRect.Create(xOffset, yOffset, newWidthScaled, newHeightScaled);  // Destination rectangle for positioning

                // Draw the image using the provided sampling options
                canvas.DrawImage(skImage, destRect, samplingOptions, paint);

                // Finalize the drawing process
                canvas.Flush();

                // The caller owns the returned bitmap and must dispose it.
                return resizedImage;
            }
        }
        else
        {
            // Directly resize the image without aspect ratio consideration
            var imageInfo = new SKImageInfo(newWidth, newHeight, image.ColorType, image.AlphaType);
            // This branch keeps the source colour and alpha type. The branch above always produces
            // premultiplied Rgba8888.
            return image.Resize(imageInfo, samplingOptions);
        }
    }
}
