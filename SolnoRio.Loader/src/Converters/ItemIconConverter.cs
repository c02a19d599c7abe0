using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SolnoRio.Loader.Core.GameData;

namespace SolnoRio.Loader.Converters;

/// <summary>An item number to the item's icon, through its icon id in the game data; <c>null</c> for an item without one.</summary>
public sealed class ItemIconConverter : IValueConverter
{
    /// <summary>The game data the icons come from: empty until the dashboard sets the loaded client's.</summary>
    public static GameNames Names { get; set; } = GameNames.Empty;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var names = Names;
        if (value is not int vnum || names.Icon(vnum) is not { } id || names.Icons?.Read(id) is not { } image)
            return null;

        var bitmap = new WriteableBitmap(new PixelSize(image.Width, image.Height), new Vector(96, 96),
            PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using (var buffer = bitmap.Lock())
        {
            for (var row = 0; row < image.Height; row++)
                Marshal.Copy(image.Bgra, row * image.Width * 4, buffer.Address + row * buffer.RowBytes, image.Width * 4);
        }
        return bitmap;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
