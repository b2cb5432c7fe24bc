using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Pelravia.Shared;

/// <summary>
/// Decode a photo into BGRA pixels sized for the contact-picture cell, using the
/// OS's own codecs (WIC). It returns top-left-origin BGRA, so a caller draws the
/// pixels directly and never sees a native Bitmap type. Decoding can throw on a
/// file the OS will not open, and that is the caller's to catch.
/// </summary>
public static class Thumbnails
{
	public sealed record Pixels(int Width, int Height, byte[] Bgra);

	public static async Task<Pixels> DecodeAsync(string path, int maxSide)
	{
		using var stream = await FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read);
		var decoder = await BitmapDecoder.CreateAsync(stream);

		// Scale while decoding, never resample afterwards: the point of the
		// thumbnail is that a full-size phone photo never reaches a row.
		double orientedWidth = decoder.OrientedPixelWidth;
		double orientedHeight = decoder.OrientedPixelHeight;
		// Capped at 1 so small photos are never enlarged; a 4000×3000 photo with maxSide 200 gives
		// scale 0.05, so 200×150.
		var scale = Math.Min(1.0, maxSide / Math.Max(orientedWidth, orientedHeight));
		// A very thin image or a zero maxSide can round to zero, so each side stays at least one
		// pixel.
		uint width = (uint)Math.Max(1, Math.Round(orientedWidth * scale));
		uint height = (uint)Math.Max(1, Math.Round(orientedHeight * scale));

		// An EXIF orientation swaps width and height, and the transform's
		// dimensions are pre-rotation – so ask for a scale that lands after it.
		bool rotated = decoder.OrientedPixelWidth != decoder.PixelWidth;
		var transform = new BitmapTransform
		{
			ScaledWidth = rotated ? height : width,
			ScaledHeight = rotated ? width : height,
			InterpolationMode = BitmapInterpolationMode.Fant
		};

		var pixels = await decoder.GetPixelDataAsync(
			BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
		// Width and height are the oriented size; the buffer holds four bytes per pixel.
		return new Pixels((int)width, (int)height, pixels.DetachPixelData());
	}
}
