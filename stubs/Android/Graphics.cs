// Stands in for Android.Graphics (Bitmap with PNG/JPEG Compress, BitmapFactory) and
// Android.Graphics.Drawables, backed by SkiaSharp bitmaps.
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
  public class Bitmap : Java.Lang.Object
  {
    public enum CompressFormat { Png, Jpeg }

    internal readonly SKBitmap Pixels;

    internal Bitmap(SKBitmap pixels)
    {
      Pixels = pixels;
    }

    public int Width => Pixels.Width;
    public int Height => Pixels.Height;

    /// <summary>The pixel as non-premultiplied ARGB.</summary>
    public int GetPixel(int x, int y) => (int)(uint)Pixels.GetPixel(x, y);

    public bool Compress(CompressFormat format, int quality, Stream stream)
    {
      using (var image = SKImage.FromBitmap(Pixels))
      using (var data = image.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality))
      {
        if (data == null)
          return false;
        data.SaveTo(stream);
        return true;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
        Pixels.Dispose();
    }
  }

  public static class BitmapFactory
  {
    /// <summary>Decodes a PNG or JPEG; null when the data is not an image.</summary>
    public static Bitmap DecodeStream(Stream stream)
    {
      var pixels = SKBitmap.Decode(stream);
      return pixels == null ? null : new Bitmap(pixels);
    }
  }
}

namespace Android.Graphics.Drawables
{
  public abstract class Drawable : Java.Lang.Object
  {
    public abstract int IntrinsicWidth { get; }
    public abstract int IntrinsicHeight { get; }
  }

  public class BitmapDrawable : Drawable
  {
    /// <summary>
    /// The resources argument is ignored, so IntrinsicWidth and IntrinsicHeight are the bitmap's
    /// pixel size; Android's BitmapDrawable takes the density from resources and scales them by it.
    /// </summary>
    public BitmapDrawable(Content.Res.Resources resources, Bitmap bitmap)
    {
      Bitmap = bitmap;
    }

    public Bitmap Bitmap { get; }
    public override int IntrinsicWidth => Bitmap.Width;
    public override int IntrinsicHeight => Bitmap.Height;
  }
}
