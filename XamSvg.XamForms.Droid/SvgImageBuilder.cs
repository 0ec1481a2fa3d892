/*
 * Renders an SVG resource to PNG on Android, either as an in-memory stream or as a file in the
 * temp directory. CreateFile names that file from its inputs and reuses it when it already exists;
 * otherwise it writes out what Create returns.
 */
using System;
using Android.Content;
using System.IO;
using XamSvg.Shared.Cross;

namespace XamSvg.XamForms.Droid
{
  public class SvgImageBuilder: ISvgImageBuilder
  {
    public Stream Create(string svg, double width = 0, double height = 0, string colorMapping = default (string), SvgFillMode fillMode = default (SvgFillMode))
    {
      // A name starting with "res:" passes through unchanged, and any other name, such as "logo",
      // becomes "svg/logo.svg". Width and height are truncated to whole pixels, so 10.9 becomes
      // 10.
      var bitmap = SvgFactory.GetBitmapFromEmbeddedResource(svg.StartsWith ("res:") ? svg: string.Format("svg/{0}.svg", svg), (int)width, (int)height, SvgColorMapperFactory.FromString(colorMapping));
      var result = new MemoryStream ();
      bitmap.Compress (Android.Graphics.Bitmap.CompressFormat.Png, 85, result);
      bitmap.Dispose ();
      // Compress leaves the position at the end of the stream, so it is rewound here for the
      // caller to read from the start.
      result.Seek (0, SeekOrigin.Begin);
      return result;
    }

    public string CreateFile(string svg, double width = 0, double height = 0, string colorMapping = default (string), SvgFillMode fillMode = default (SvgFillMode))
    {
      if(string.IsNullOrWhiteSpace(svg))
        throw new ArgumentNullException("svg");

      // Two calls give the same name when the svg's hash (in hex), the width, the height and the
      // mapping's hash all match. A null mapping hashes like an empty string.
      string pngPath = string.Format("xamsvg_{0:X}_{1}_{2}_{3}.png", svg.GetHashCode(), width, height, (colorMapping ?? "").GetHashCode());

      string tmpDir = System.IO.Path.GetTempPath();
      Directory.CreateDirectory(tmpDir);

      pngPath = System.IO.Path.Combine(tmpDir, pngPath);


      // A file already on disk is returned as it is, without rendering again.
      if (File.Exists(pngPath))
        return pngPath;
      

      using(var stream = this.Create(svg, width, height, colorMapping))
        using(var file = File.Create(pngPath))
        {
          stream.CopyTo(file);
          file.Close();
        }

      return pngPath;
    }
  }

}
