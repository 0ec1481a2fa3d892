// Stands in for the Xamarin.Forms Android platform: Forms.Init/Context, ExportRenderer, the renderer bases
// (ViewRenderer, ButtonRenderer), ElementChangedEventArgs, FormsApplicationActivity with the
// non-public canvas/toolbarTracker/ShouldShowActionBarTitleArea, and ResourceManager.
using System;
using System.ComponentModel;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;
using AContext = Android.Content.Context;

namespace Xamarin.Forms
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class ExportRendererAttribute : HandlerAttribute
  {
    public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
    {
    }
  }

  public static class Forms
  {
    public static AContext Context { get; private set; }

    /// <summary>Keeps the activity as the context and registers every exported renderer.</summary>
    public static void Init(AContext activity, global::Android.OS.Bundle bundle)
    {
      Context = activity;
      Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
    }
  }
}

namespace Xamarin.Forms.Platform.Android
{
  public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
  {
    public ElementChangedEventArgs(TElement oldElement, TElement newElement)
    {
      OldElement = oldElement;
      NewElement = newElement;
    }

    public TElement OldElement { get; }
    public TElement NewElement { get; }
  }

  public class ViewRenderer<TElement, TNative> : AView where TElement : View where TNative : AView
  {
    public ViewRenderer() : this(Forms.Context)
    {
    }

    public ViewRenderer(AContext context) : base(context)
    {
    }

    public TElement Element { get; private set; }
    public TNative Control { get; private set; }

    /// <summary>Shows the element: its property changes reach OnElementPropertyChanged.</summary>
    public void SetElement(TElement element)
    {
      var old = Element;
      if (old != null)
        old.PropertyChanged -= ElementPropertyChanged;
      Element = element;
      if (element != null)
        element.PropertyChanged += ElementPropertyChanged;
      OnElementChanged(new ElementChangedEventArgs<TElement>(old, element));
    }

    void ElementPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

    protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
    {
    }

    protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
    }

    protected void SetNativeControl(TNative control) => Control = control;

    protected override void Dispose(bool disposing)
    {
      if (disposing && Element != null)
        Element.PropertyChanged -= ElementPropertyChanged;
      base.Dispose(disposing);
    }
  }

  /// <summary>A native button showing the element's text; a tap clicks the element.</summary>
  public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
  {
    protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
    {
      if (Control == null && e.NewElement != null)
      {
        var button = new global::Android.Widget.Button(Context);
        button.Click += (s, a) => ((IButtonController)Element)?.SendClicked();
        SetNativeControl(button);
      }
      if (Control != null)
        Control.Text = e.NewElement?.Text;
    }

    protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Only Text is followed here, whereas the Xamarin.Forms renderer also follows the button's
      // font, colours and image.
      if (e.PropertyName == Button.TextProperty.PropertyName)
        Control.Text = Element.Text;
    }
  }

  public class FormsApplicationActivity : global::Android.App.Activity
  {
    Platform canvas;

    /// <summary>
    /// Only the toolbar tracker is built here; unlike Xamarin.Forms, nothing becomes the activity's
    /// content view.
    /// </summary>
    protected void LoadApplication(Application application) => canvas = new Platform(this, application);
  }

  /// <summary>
  /// Tracks the application's main page: its toolbar items, and whether the action bar shows
  /// (the current page has a navigation bar); a change of items invalidates the options menu.
  /// </summary>
  sealed class Platform
  {
    readonly ToolbarTracker toolbarTracker = new ToolbarTracker();

    public Platform(global::Android.App.Activity activity, Application application)
    {
      toolbarTracker.Target = application.MainPage;
      toolbarTracker.CollectionChanged += (s, e) => activity.InvalidateOptionsMenu();
      application.PropertyChanged += (s, e) =>
      {
        if (e.PropertyName == nameof(Application.MainPage))
          toolbarTracker.Target = application.MainPage;
      };
    }

    bool ShouldShowActionBarTitleArea()
    {
      var page = toolbarTracker.Target;
      while (page is NavigationPage navigation)
        page = navigation.CurrentPage;
      return page != null && toolbarTracker.Target is NavigationPage && NavigationPage.GetHasNavigationBar(page);
    }
  }

  public static class ResourceManager
  {
    /// <summary>
    /// The name is looked up as a PNG file in the drawable folder, not as a compiled resource id as
    /// Xamarin.Forms does; a missing or undecodable file gives null.
    /// </summary>
    public static global::Android.Graphics.Drawables.Drawable GetDrawable(this global::Android.Content.Res.Resources resource, string name)
      => resource.GetDrawable(name);
  }
}
