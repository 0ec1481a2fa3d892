// Stands in for the SVG library's cross-platform core: where SVG resources live (Config), the fill
// modes, and colour-mapping strings ("000000=FF54925b;FF0000=FF00FF00") parsed into a mapper.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace XamSvg.Shared
{
  public static class Config
  {
    /// <summary>The assembly whose embedded resources "res:" names are looked up in.</summary>
    public static Assembly ResourceAssembly { get; set; }
  }
}

namespace XamSvg.Shared.Cross
{
  public enum SvgFillMode
  {
    /// <summary>Scaled uniformly to fit the view.</summary>
    Fit,
    /// <summary>Stretched to fill the view.</summary>
    Fill
  }

  /// <summary>
  /// Replaces colours: a 6-digit source matches that RGB at any alpha, an 8-digit one that exact
  /// ARGB; a 6-digit target is opaque. The pixel's alpha scales the target's.
  /// </summary>
  public class SvgColorMapper
  {
    readonly List<(uint from, uint to, bool anyAlpha)> map = new List<(uint, uint, bool)>();

    public void Add(string from, string to)
    {
      from = from.Trim().TrimStart('#');
      map.Add((Parse(from), Parse(to), from.Length == 6));
    }

    public uint Map(uint argb)
    {
      foreach (var (from, to, anyAlpha) in map)
      {
        if (anyAlpha ? (argb & 0xFFFFFF) == (from & 0xFFFFFF) : argb == from)
          return (to >> 24) * (anyAlpha ? argb >> 24 : 255) / 255 << 24 | (to & 0xFFFFFF);
      }
      return argb;
    }

    static uint Parse(string hex)
    {
      hex = hex.Trim().TrimStart('#');
      if (hex.Length != 6 && hex.Length != 8)
        throw new FormatException("colour must have 6 or 8 hex digits: " + hex);
      var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      return hex.Length == 6 ? 0xFF000000 | value : value;
    }
  }

  public static class SvgColorMapperFactory
  {
    /// <summary>Parses "from=to" pairs separated by ';'; null or blank gives no mapper.</summary>
    public static SvgColorMapper FromString(string colorMapping)
    {
      if (string.IsNullOrWhiteSpace(colorMapping))
        return null;
      var mapper = new SvgColorMapper();
      foreach (var pair in colorMapping.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
      {
        var parts = pair.Split('=');
        if (parts.Length != 2)
          throw new FormatException("colour mapping entry must be from=to: " + pair);
        mapper.Add(parts[0], parts[1]);
      }
      return mapper;
    }
  }
}
