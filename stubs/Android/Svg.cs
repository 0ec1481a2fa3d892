// Stands in for the SVG library's Android core: Setup.InitSvgLib, SvgFactory (an embedded SVG drawn
// to a Bitmap or Drawable with Svg.Skia, colours mapped) and the native SvgImageView.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using SkiaSharp;
using Svg.Skia;
using XamSvg.Shared;
using XamSvg.Shared.Cross;

namespace XamSvg
{
  public static class Setup
  {
    /// <summary>Without Config.ResourceAssembly set, SVGs are looked up in the program's assembly.</summary>
    public static void InitSvgLib()
    {
      if (Config.ResourceAssembly == null)
        Config.ResourceAssembly = Assembly.GetEntryAssembly();
    }
  }

  public static class SvgFactory
  {
    static readonly Dictionary<string, SKSvg> cache = new Dictionary<string, SKSvg>();

    /// <summary>
    /// "res:images.tick" is the resource ending in "images.tick.svg"; any other name, like
    /// "svg/tick.svg", the one ending in "svg.tick.svg". Null for a null name.
    /// </summary>
    internal static SKPicture LoadPicture(string name, bool useCache = true)
    {
      if (name == null)
        return null;
      SKSvg svg;
      lock (cache)
        if (useCache && cache.TryGetValue(name, out svg))
          return svg.Picture;
      var file = name.StartsWith("res:") ? name.Substring(4) + ".svg" : name.Replace('/', '.');
      var assembly = Config.ResourceAssembly ?? throw new InvalidOperationException("Config.ResourceAssembly is not set");
      var resource = assembly.GetManifestResourceNames().FirstOrDefault(n => n == file || n.EndsWith("." + file))
        ?? throw new ArgumentException($"no embedded SVG {file} in {assembly.GetName().Name}", nameof(name));
      svg = new SKSvg();
      using (var stream = assembly.GetManifestResourceStream(resource))
        if (svg.Load(stream) == null)
          throw new ArgumentException("not an SVG: " + resource, nameof(name));
      if (useCache)
        lock (cache)
          cache[name] = svg;
      return svg.Picture;
    }

    /// <summary>
    /// Draws the picture scaled uniformly to fit width x height, centred; a zero side follows the
    /// other, both zero keep the SVG's own size.
    /// </summary>
    internal static Bitmap Draw(SKPicture picture, int width, int height, SvgColorMapper mapper)
    {
      var rect = picture.CullRect;
      float sx = width / rect.Width, sy = height / rect.Height;
      var scale = width > 0 && height > 0 ? Math.Min(sx, sy) : width > 0 ? sx : height > 0 ? sy : 1;
      int w = width > 0 ? width : (int)Math.Ceiling(rect.Width * scale), h = height > 0 ? height : (int)Math.Ceiling(rect.Height * scale);
      var pixels = new SKBitmap(w, h);
      using (var canvas = new SKCanvas(pixels))
      {
        canvas.Clear(SKColors.Transparent);
        canvas.Translate((w - rect.Width * scale) / 2, (h - rect.Height * scale) / 2);
        canvas.Scale(scale);
        canvas.Translate(-rect.Left, -rect.Top);
        canvas.DrawPicture(picture);
      }
      if (mapper != null)
        for (int y = 0; y < h; y++)
          for (int x = 0; x < w; x++)
            pixels.SetPixel(x, y, mapper.Map((uint)pixels.GetPixel(x, y)));
      return new Bitmap(pixels);
    }

    public static Bitmap GetBitmapFromEmbeddedResource(string name, int width, int height, SvgColorMapper mapper)
      => Draw(LoadPicture(name), width, height, mapper);

    public static Drawable GetDrawableFromEmbeddedResource(string name, SvgColorMapper mapper)
      => new BitmapDrawable(null, GetBitmapFromEmbeddedResource(name, 0, 0, mapper));
  }

  /// <summary>
  /// Shows an SVG: drawn with ColorMapping, or with ColorMappingSelected while selected and
  /// selection is enabled.
  /// </summary>
  public class SvgImageView : Android.Views.View
  {
    SKPicture picture;
    string colorMapping, colorMappingSelected;

    public SvgImageView(Context context, string svg, string colorMapping, string colorMappingSelected, bool useCache) : base(context)
    {
      Load(svg, colorMapping, colorMappingSelected, useCache);
    }

    public SvgFillMode FillMode { get; set; }
    public bool IsHighlightOnPressedEnabled { get; set; }
    public bool IsSelectionEnabled { get; set; }
    public int DrawableWidth => picture == null ? 0 : (int)Math.Ceiling(picture.CullRect.Width);
    public int DrawableHeight => picture == null ? 0 : (int)Math.Ceiling(picture.CullRect.Height);

    /// <summary>What the view shows now; null without an SVG.</summary>
    public BitmapDrawable Drawable => picture == null ? null : new BitmapDrawable(null,
      SvgFactory.Draw(picture, 0, 0, SvgColorMapperFactory.FromString(Selected && IsSelectionEnabled && colorMappingSelected != null ? colorMappingSelected : colorMapping)));

    public void Load(string svg, string colorMapping, string colorMappingSelected, bool useCache)
    {
      picture = SvgFactory.LoadPicture(svg, useCache);
      this.colorMapping = colorMapping;
      this.colorMappingSelected = colorMappingSelected;
      Invalidate();
    }
  }
}
