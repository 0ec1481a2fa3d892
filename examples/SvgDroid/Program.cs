// Does the Android platform's part for the SVG renderers: an activity, a renderer for an SvgImage,
// a PNG from SvgImageBuilder and the activity's menu from toolbar items.
using System;
using System.IO;
using Android.App;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XamSvg.Shared;
using XamSvg.XamForms;
using XamSvg.XamForms.Droid;

class MainActivity : FormsApplicationActivity
{
  /// <summary>
  /// Makes the protected LoadApplication callable from Main.
  /// </summary>
  public void Load(Application app) => LoadApplication(app);

  public override bool OnPrepareOptionsMenu(IMenu menu)
  {
    // SvgImageRenderer fills in the menu; returning true lets it be shown.
    SvgImageRenderer.PrepareMenu(this, menu);
    return true;
  }
}

static class Program
{
  static void Main(string[] args)
  {
    // The order matters: the headless services come first, then the assembly used for resources,
    // then Forms, then the SVG renderer setup.
    FormsServices.Init();
    Config.ResourceAssembly = typeof(Program).Assembly;
    var activity = new MainActivity();
    Forms.Init(activity, null);
    SvgImageRenderer.InitializeForms();

    // Selection is enabled, so setting IsSelected below switches from ColorMapping to
    // ColorMappingSelected.
    var image = new SvgImage { Svg = "res:images.badge", ColorMapping = "000000=FFFFFFFF", ColorMappingSelected = "FF0000=FF1565C0", IsSelectionEnabled = true };
    image.Clicked += (s, e) => Console.WriteLine("SvgImage clicked");
    var renderer = new SvgImageRenderer();
    // SetElement creates the native view that Control returns.
    renderer.SetElement(image);
    var view = renderer.Control;
    // The same pixel is printed before and after selection to show the colour mapping change, as
    // eight hex digits.
    Console.WriteLine($"native view {view.DrawableWidth}x{view.DrawableHeight}, pixel (6,6) {view.Drawable.Bitmap.GetPixel(6, 6):X8}");
    image.IsSelected = true;
    Console.WriteLine($"selected: pixel (6,6) {view.Drawable.Bitmap.GetPixel(6, 6):X8}");
    image.FillMode = XamSvg.Shared.Cross.SvgFillMode.Fill;
    // PerformClick reports whether a listener handled the click. It is called again after
    // IsEnabled is set to false to show the effect of the disabled state.
    var handled = view.PerformClick();
    Console.WriteLine($"fill mode {view.FillMode}; click handled: {handled}");
    image.IsEnabled = false;
    Console.WriteLine($"disabled; click handled: {view.PerformClick()}");

    // The badge is rendered at 192x128 with its own colour mapping into a file. That file is
    // copied, with overwrite allowed, to the first argument or to a file in the temp folder.
    var png = DependencyService.Get<ISvgImageBuilder>().CreateFile("res:images.badge", 192, 128, "000000=FFFFEB3B");
    var output = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "svgdroid-badge.png"));
    File.Copy(png, output, true);
    Console.WriteLine("PNG written: " + output);

    var page = new ContentPage { Title = "Tickets" };
    var checkIn = new ToolbarItem { Text = "Check in", Icon = "res:images.badge,000000=FF2E7D32" };
    checkIn.Clicked += (s, e) => Console.WriteLine("Check in activated");
    page.ToolbarItems.Add(checkIn);
    page.ToolbarItems.Add(new ToolbarItem { Text = "Settings", Order = ToolbarItemOrder.Secondary });
    // The toolbar items reach the activity's menu only after the app is loaded and the menu is
    // invalidated.
    activity.Load(new Application { MainPage = new NavigationPage(page) });
    activity.InvalidateOptionsMenu();
    var menu = activity.OptionsMenu;
    foreach (var item in menu.Items)
      Console.WriteLine($"menu item '{item.Title}' icon {item.Icon?.IntrinsicWidth}x{item.Icon?.IntrinsicHeight} {item.ShowAsAction} enabled {item.IsEnabled}");
    // Invokes the first menu entry; Check in was the first toolbar item added.
    menu.Items[0].Invoke();
  }
}
