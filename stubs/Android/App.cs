// Stands in for Android's Context, Resources (drawables read from a folder), Activity (its options
// menu, re-prepared on InvalidateOptionsMenu) and Bundle.
using System.IO;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;

namespace Android.Content
{
  public class Context : Java.Lang.Object
  {
    /// <summary>Drawables come from Resources/drawable beside the program.</summary>
    public Resources Resources { get; } = new Resources(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Resources", "drawable"));
  }
}

namespace Android.Content.Res
{
  public class Resources : Java.Lang.Object
  {
    readonly string folder;

    public Resources(string folder)
    {
      this.folder = folder;
    }

    /// <summary>The drawable named like "icon" or "icon.png"; null when there is none.</summary>
    public Drawable GetDrawable(string name)
    {
      var path = System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(name) + ".png");
      if (!File.Exists(path))
        return null;
      using (var file = File.OpenRead(path))
      {
        var bitmap = BitmapFactory.DecodeStream(file);
        return bitmap == null ? null : new BitmapDrawable(this, bitmap);
      }
    }
  }
}

namespace Android.App
{
  public class Activity : Content.Context
  {
    /// <summary>The menu the action bar shows.</summary>
    public MenuBuilder OptionsMenu { get; } = new MenuBuilder();

    public virtual bool OnPrepareOptionsMenu(IMenu menu) => true;

    public void InvalidateOptionsMenu() => OnPrepareOptionsMenu(OptionsMenu);
  }
}

namespace Android.OS
{
  /// <summary>Saved instance state handed to Forms.Init; nothing here saves any.</summary>
  public sealed class Bundle : Java.Lang.Object
  {
  }
}
