// Placeholder: no icon art exists for XZip, so the window icon is a blank bitmap of one flat colour
// made in code.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace XZip.Shell;

internal static class AppIcon
{
    internal static ImageSource Image { get; } = CreatePlaceholder();

    private static BitmapSource CreatePlaceholder()
    {
        const int size = 32;
        var pixels = new int[size * size];
        // Bgr32 stores each pixel as 0x00RRGGBB in a little-endian int.
        Array.Fill(pixels, 0x1E293B);
        var bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Bgr32, null, pixels, size * sizeof(int));
        // Frozen, so every window can share it.
        bitmap.Freeze();
        return bitmap;
    }
}
