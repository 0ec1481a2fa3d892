// Stands in for the SVG control's Xamarin.Forms side: the SvgImage view (its bindable properties,
// Clicked, the inner size the platform renderer reports) and SvgButton.
using System;
using Xamarin.Forms;
using XamSvg.Shared.Cross;

namespace XamSvg.XamForms
{
  public class SvgImage : View
  {
    public static readonly BindableProperty SvgProperty = BindableProperty.Create(nameof(Svg), typeof(string), typeof(SvgImage));
    public static readonly BindableProperty ColorMappingProperty = BindableProperty.Create(nameof(ColorMapping), typeof(string), typeof(SvgImage));
    public static readonly BindableProperty ColorMappingSelectedProperty = BindableProperty.Create(nameof(ColorMappingSelected), typeof(string), typeof(SvgImage));
    public static readonly BindableProperty UseCacheProperty = BindableProperty.Create(nameof(UseCache), typeof(bool), typeof(SvgImage), true);
    public static readonly BindableProperty FillModeProperty = BindableProperty.Create(nameof(FillMode), typeof(SvgFillMode), typeof(SvgImage), SvgFillMode.Fit);
    public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(nameof(IsSelected), typeof(bool), typeof(SvgImage), false);
    public static readonly BindableProperty IsHighlightEnabledProperty = BindableProperty.Create(nameof(IsHighlightEnabled), typeof(bool), typeof(SvgImage), false);
    public static readonly BindableProperty IsSelectionEnabledProperty = BindableProperty.Create(nameof(IsSelectionEnabled), typeof(bool), typeof(SvgImage), false);
    static readonly BindablePropertyKey HasClickEventPropertyKey = BindableProperty.CreateReadOnly(nameof(HasClickEvent), typeof(bool), typeof(SvgImage), false);
    public static readonly BindableProperty HasClickEventProperty = HasClickEventPropertyKey.BindableProperty;
    static readonly BindablePropertyKey VisibleSizePropertyKey = BindableProperty.CreateReadOnly(nameof(VisibleSize), typeof(Size), typeof(SvgImage), Size.Zero);
    public static readonly BindableProperty VisibleSizeProperty = VisibleSizePropertyKey.BindableProperty;

    public string Svg { get { return (string)GetValue(SvgProperty); } set { SetValue(SvgProperty, value); } }
    public string ColorMapping { get { return (string)GetValue(ColorMappingProperty); } set { SetValue(ColorMappingProperty, value); } }
    public string ColorMappingSelected { get { return (string)GetValue(ColorMappingSelectedProperty); } set { SetValue(ColorMappingSelectedProperty, value); } }
    public bool UseCache { get { return (bool)GetValue(UseCacheProperty); } set { SetValue(UseCacheProperty, value); } }
    public SvgFillMode FillMode { get { return (SvgFillMode)GetValue(FillModeProperty); } set { SetValue(FillModeProperty, value); } }
    public bool IsSelected { get { return (bool)GetValue(IsSelectedProperty); } set { SetValue(IsSelectedProperty, value); } }
    public bool IsHighlightEnabled { get { return (bool)GetValue(IsHighlightEnabledProperty); } set { SetValue(IsHighlightEnabledProperty, value); } }
    public bool IsSelectionEnabled { get { return (bool)GetValue(IsSelectionEnabledProperty); } set { SetValue(IsSelectionEnabledProperty, value); } }
    public bool HasClickEvent { get { return (bool)GetValue(HasClickEventProperty); } }
    /// <summary>The size the layout gave the image.</summary>
    public Size VisibleSize { get { return (Size)GetValue(VisibleSizeProperty); } }

    Size innerSize;
    EventHandler clicked;

    /// <summary>Raised on a tap; HasClickEvent tells the renderer whether anyone listens.</summary>
    public event EventHandler Clicked
    {
      add { clicked += value; SetValue(HasClickEventPropertyKey, clicked != null); }
      remove { clicked -= value; SetValue(HasClickEventPropertyKey, clicked != null); }
    }

    public void FireClicked()
    {
      clicked?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>The drawn SVG's own size, set by the platform renderer; measuring keeps its aspect.</summary>
    public void SetInnerSize(Size size)
    {
      innerSize = size;
    }

    public void InvalidateSize()
    {
      InvalidateMeasure();
    }

    protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
    {
      if (innerSize.Width <= 0 || innerSize.Height <= 0)
        return base.OnMeasure(widthConstraint, heightConstraint);
      var scale = Math.Min(widthConstraint / innerSize.Width, heightConstraint / innerSize.Height);
      return new SizeRequest(double.IsInfinity(scale) ? innerSize : innerSize * scale);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
      base.OnSizeAllocated(width, height);
      SetValue(VisibleSizePropertyKey, new Size(width, height));
    }
  }

  /// <summary>A button drawn by the platform's button renderer.</summary>
  public class SvgButton : Button
  {
  }

  /// <summary>Renders a named SVG to PNG for shared code (the platform registers its builder).</summary>
  public interface ISvgImageBuilder
  {
    System.IO.Stream Create(string svg, double width = 0, double height = 0, string colorMapping = default(string), SvgFillMode fillMode = default(SvgFillMode));
    string CreateFile(string svg, double width = 0, double height = 0, string colorMapping = default(string), SvgFillMode fillMode = default(SvgFillMode));
  }
}
