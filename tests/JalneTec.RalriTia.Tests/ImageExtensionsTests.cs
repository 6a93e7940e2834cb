/*
 * Checks the static ResizeImage helper on a solid red 400×200 bitmap. With the aspect ratio kept,
 * the picture is scaled to fit and placed in a transparent frame of the requested size. A zero
 * width is derived from the height, and zero for both sides throws. Without the ratio, the picture
 * is stretched over the whole target.
 */
using JalneTec.RalriTia.Extensions;
using SkiaSharp;

namespace JalneTec.RalriTia.Tests;

public class ImageExtensionsTests
{
    private static SKBitmap Red(int width, int height)
    {
        var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        bitmap.Erase(SKColors.Red);
        return bitmap;
    }

    [Fact]
    public void The_aspect_ratio_is_kept_inside_a_transparent_frame()
    {
        using var source = Red(400, 200);

        using var fitted = ImageExtensions.ResizeImage(source, 100, 100);
        Assert.Equal((100, 100), (fitted.Width, fitted.Height));
        // The 400×200 source fitted into 100×100 becomes a 100×50 band, so row 10 lies in the
        // transparent margin while the middle row is red.
        Assert.Equal(0, fitted.GetPixel(50, 10).Alpha);
        Assert.Equal(SKColors.Red, fitted.GetPixel(50, 50));

        // The zero width is derived from the height and the 2:1 source ratio: 50 × 2 = 100.
        using var derived = ImageExtensions.ResizeImage(source, 0, 50);
        Assert.Equal((100, 50), (derived.Width, derived.Height));

        Assert.Throws<ArgumentException>(() => ImageExtensions.ResizeImage(source, 0, 0));
    }

    [Fact]
    public void Without_the_aspect_ratio_the_image_is_stretched()
    {
        using var source = Red(400, 200);

        using var stretched = ImageExtensions.ResizeImage(source, 100, 100, maintainAspectRatio: false);

        Assert.Equal((100, 100), (stretched.Width, stretched.Height));
        // Row 2 would be in the margin if the ratio were kept, so red there shows the image covers
        // every row.
        Assert.Equal(SKColors.Red, stretched.GetPixel(50, 2));
    }
}
