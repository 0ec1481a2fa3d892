/*
 * Exercises the Android SVG renderers and services directly, with no running app: the native view
 * behind SvgImageRenderer, SvgButtonRenderer, the ISvgImageBuilder service and the turning of
 * toolbar items into options menu items. The static constructor sets Forms up once and points
 * resource lookups at this test assembly, where "res:" sources are looked up. Colours are checked
 * by reading pixels of the rendered bitmaps as ARGB values.
 */
using System.IO;
using System.Linq;
using Android.App;
using Android.Graphics;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using XamSvg;
using XamSvg.Shared;
using XamSvg.Shared.Cross;
using XamSvg.XamForms;
using XamSvg.XamForms.Droid;
using Xunit;

public class RendererTests
{
  /// <summary>
  /// Opaque green and blue in ARGB, matching the colour mappings' targets.
  /// </summary>
  const uint Green = 0xFF00FF00, Blue = 0xFF0000FF;

  /// <summary>
  /// Routes the options menu through SvgImageRenderer.PrepareMenu so toolbar items can be read as
  /// menu items.
  /// </summary>
  class MenuActivity : FormsApplicationActivity
  {
    public void Load(Application app) => LoadApplication(app);
    public override bool OnPrepareOptionsMenu(IMenu menu) { SvgImageRenderer.PrepareMenu(this, menu); return true; }
  }

  static RendererTests()
  {
    FormsServices.Init();
    Config.ResourceAssembly = typeof(RendererTests).Assembly;
    Forms.Init(new Activity(), null);
    SvgImageRenderer.InitializeForms();
  }

  /// <summary>
  /// GetPixel returns a signed ARGB int; the cast lets it compare with the unsigned constants.
  /// </summary>
  static uint Pixel(SvgImageView view, int x, int y) => (uint)view.Drawable.Bitmap.GetPixel(x, y);

  [Fact]
  public void H1_NativeViewFollowsTheImageAndClicksWhileEnabled()
  {
    // ColorMappingSelected takes effect only when selection is enabled: being selected alone keeps
    // the green mapping, and enabling selection turns the pixel blue.
    var image = new SvgImage { Svg = "res:images.badge", ColorMappingSelected = "000000=FF0000FF" };
    int clicks = 0;
    image.Clicked += (s, e) => clicks++;
    var renderer = new SvgImageRenderer();
    renderer.SetElement(image);
    var view = renderer.Control;
    Assert.Equal((48, 32), (view.DrawableWidth, view.DrawableHeight));

    image.Svg = "svg/dot.svg";
    image.ColorMapping = "000000=FF00FF00";
    Assert.Equal((16, 16), (view.DrawableWidth, view.DrawableHeight));
    Assert.Equal(Green, Pixel(view, 8, 8));
    image.IsSelected = true;
    Assert.True(view.Selected);
    Assert.Equal(Green, Pixel(view, 8, 8));
    image.IsSelectionEnabled = true;
    Assert.Equal(Blue, Pixel(view, 8, 8));
    image.IsHighlightEnabled = true;
    image.FillMode = SvgFillMode.Fill;
    Assert.True(view.IsHighlightOnPressedEnabled);
    Assert.Equal(SvgFillMode.Fill, view.FillMode);

    // Of four clicks only the first and last count: a disabled or input-transparent image ignores
    // the others, so clicks ends at 2.
    view.PerformClick();
    image.IsEnabled = false;
    view.PerformClick();
    image.IsEnabled = true;
    image.InputTransparent = true;
    view.PerformClick();
    image.InputTransparent = false;
    view.PerformClick();
    Assert.Equal(2, clicks);

    // A renderer reused for another image shows that image.
    renderer.SetElement(new SvgImage { Svg = "res:images.badge" });
    Assert.Equal((48, 32), (renderer.Control.DrawableWidth, renderer.Control.DrawableHeight));
  }

  [Fact]
  public void H2_SvgButtonIsRenderedBySvgButtonRenderer()
  {
    // SvgButton must be registered to the SvgButtonRenderer handler.
    Assert.Equal(typeof(SvgButtonRenderer), Registrar.Registered.GetHandlerType(typeof(SvgButton)));
    var button = new SvgButton { Text = "Go" };
    int clicks = 0;
    button.Clicked += (s, e) => clicks++;
    var renderer = new SvgButtonRenderer();
    renderer.SetElement(button);
    renderer.Control.PerformClick();
    Assert.Equal(("Go", 1), (renderer.Control.Text, clicks));
  }

  [Fact]
  public void H3_BuilderMakesPngsAndCachesFiles()
  {
    var builder = DependencyService.Get<ISvgImageBuilder>();
    Assert.IsType<SvgImageBuilder>(builder);
    // The resource's own size is 48 by 32 when no size is given.
    var bitmap = BitmapFactory.DecodeStream(builder.Create("res:images.badge"));
    Assert.Equal((48, 32), (bitmap.Width, bitmap.Height));
    // The "dot" image is drawn at width 32 with height 0, and its centre pixel, 16,16, takes the
    // green mapping.
    Assert.Equal(Green, (uint)BitmapFactory.DecodeStream(builder.Create("dot", 32, 0, "000000=FF00FF00")).GetPixel(16, 16));

    var path = builder.CreateFile("res:images.badge", 96, 64, "FF0000=FF0000FF");
    File.WriteAllText(path, "kept");
    // The same source, size and mapping return the cached path, and the file's changed content
    // shows it isn't rewritten.
    Assert.Equal(path, builder.CreateFile("res:images.badge", 96, 64, "FF0000=FF0000FF"));
    Assert.Equal("kept", File.ReadAllText(path));
    // Leaving out the mapping gives a different cache file, drawn at the requested width of 96.
    var other = builder.CreateFile("res:images.badge", 96, 64);
    Assert.NotEqual(path, other);
    using (var file = File.OpenRead(other))
      Assert.Equal(96, BitmapFactory.DecodeStream(file).Width);
    Assert.Throws<System.ArgumentNullException>(() => builder.CreateFile(" "));
  }

  [Fact]
  public void H4_ToolbarItemsBecomeMenuItems()
  {
    var page = new ContentPage();
    // The icon string carries a colour mapping after the comma, which turns the 48 by 32 icon
    // green.
    var scan = new ToolbarItem { Text = "Scan", Icon = "res:images.badge,000000=FF00FF00" };
    int activated = 0;
    scan.Clicked += (s, e) => activated++;
    page.ToolbarItems.Add(scan);
    page.ToolbarItems.Add(new ToolbarItem { Text = "Off", Icon = "res:images.badge", IsEnabled = false });
    page.ToolbarItems.Add(new ToolbarItem { Text = "More", Icon = "res:images.badge", Order = ToolbarItemOrder.Secondary });
    var activity = new MenuActivity();
    activity.Load(new Application { MainPage = new NavigationPage(page) });
    activity.InvalidateOptionsMenu();
    var items = activity.OptionsMenu.Items.ToDictionary(i => i.Title);

    var icon = ((Android.Graphics.Drawables.BitmapDrawable)items["Scan"].Icon).Bitmap;
    Assert.Equal((48, 32, Green), (icon.Width, icon.Height, (uint)icon.GetPixel(16, 20)));
    Assert.Equal(ShowAsAction.Always, items["Scan"].ShowAsAction);
    // The secondary item shows no icon, and the disabled item's menu entry is disabled too.
    Assert.Null(items["More"].Icon);
    Assert.Equal(new[] { true, false, true }, new[] { "Scan", "Off", "More" }.Select(t => items[t].IsEnabled));
    Assert.True(items["Scan"].Invoke());
    Assert.Equal(1, activated);

    // Disabling the toolbar item updates its menu entry without invalidating the menu.
    scan.IsEnabled = false;
    Assert.False(activity.OptionsMenu.Items.Single(i => i.Title == "Scan").IsEnabled);
    // With the navigation bar hidden, the rebuilt menu has no items.
    NavigationPage.SetHasNavigationBar(page, false);
    activity.InvalidateOptionsMenu();
    Assert.Empty(activity.OptionsMenu.Items);
  }
}
