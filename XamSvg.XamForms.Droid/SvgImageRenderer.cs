/*
 * Shows a Forms SvgImage through a native SvgImageView on Android and forwards taps on it to the
 * element's click handlers. OnElementChanged and later property changes create or reload the view,
 * report its drawable size back to the element, and update selection, highlight, selection mode
 * and fill mode. The isFrozen flag makes the renderer ignore property changes that its own updates
 * to the element raise. The isEventAttached flag keeps the Click subscription from being added
 * twice. PrepareMenu rebuilds an activity's options menu from the Forms toolbar items, which it
 * reads by reflection, and draws icons whose file starts with "res:" from SVG.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.OS;
using Android.App;
using Android.Views;
using Android.Views.Animations;
using Java.Lang;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XFormsMenuItem = Xamarin.Forms.MenuItem;
using XamSvg.Shared.Cross;
using System.Reflection;

using Android;

[assembly: ExportRenderer(typeof(XamSvg.XamForms.SvgImage), typeof(XamSvg.XamForms.Droid.SvgImageRenderer))]
namespace XamSvg.XamForms.Droid
{
  public class SvgImageRenderer : ViewRenderer<XamSvg.XamForms.SvgImage, XamSvg.SvgImageView>
  {

    /// <summary>
    /// The native view made by CreateSvg. It is null until the first element arrives, and it is
    /// reloaded in place when the source or a colour mapping changes.
    /// </summary>
    SvgImageView svg;
    /// <summary>
    /// True while OnClick is subscribed to Control.Click. AttachClick and DetachClick check it, so
    /// the handler is not added twice and is not removed when it was never added.
    /// </summary>
    bool isEventAttached;
    /// <summary>
    /// True while this renderer is changing the element itself, so that OnElementPropertyChanged
    /// skips the notifications those changes raise.
    /// </summary>
    bool isFrozen;

    string BundleName
    {
      get { return Element.Svg; }
    }


    public SvgImageRenderer()
    {
      // Initializes the SVG library before any view is built.
      XamSvg.Setup.InitSvgLib();
    }

    public static void InitializeForms()
    {
      // Initializes the SVG library and registers SvgImageBuilder as the ISvgImageBuilder that
      // DependencyService hands out.
      XamSvg.Setup.InitSvgLib();
      Xamarin.Forms.
      DependencyService.Register<ISvgImageBuilder, SvgImageBuilder>();
    }

    protected override void OnAttachedToWindow()
    {
      // Rechecks the click subscription each time the view is attached to a window.
      SetupClick();
      base.OnAttachedToWindow();
    }


    private void SetupClick()
    {

      // Clicks are wanted only for an element that takes input, is enabled and has click
      // subscribers, and only once a native control exists to listen on.
      bool eventShouldBeAttached =
          Element != null
          && !Element.InputTransparent
          && Element.IsEnabled
          && Element.HasClickEvent
          && Control != null;


      // Acts only when the wanted state differs from the current one; otherwise the subscription
      // is left as it is.
      if (isEventAttached && !eventShouldBeAttached)
      {
        DetachClick();
      }
      else if (!isEventAttached && eventShouldBeAttached)
      { 
        AttachClick();
      }
    }


    void AttachClick()
    {
      if (!isEventAttached)
      {
        isEventAttached = true;
        Control.Click += OnClick;
      }
    }

    void DetachClick()
    {
      if (isEventAttached)
      {
        Control.Click -= OnClick;
        isEventAttached = false;
      }
    }

    void OnClick(object sender, EventArgs args)
    {
      // The element may already be gone when a click arrives; the null-conditional then skips
      // firing.
      Element?.FireClicked();
    }


    protected override void OnElementChanged(ElementChangedEventArgs<XamSvg.XamForms.SvgImage> e)
    {
      base.OnElementChanged(e);

      // Unsubscribes from the control that served the old element.
      if (e.OldElement != null)
        DetachClick();

      // Each new element gets a view of its own; CreateSvg replaces the control of an old one.
      if (Element == null)
        return;

      CreateSvg(e.NewElement);
    }


    protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      if (isFrozen)
        return;

      // This empty branch catches a VisibleSize change and does nothing with it.
      if (e.PropertyName == SvgImage.VisibleSizeProperty.PropertyName)
      {
      }
      else if (e.PropertyName == SvgImage.SvgProperty.PropertyName
               || e.PropertyName == SvgImage.ColorMappingProperty.PropertyName
               || e.PropertyName == SvgImage.ColorMappingSelectedProperty.PropertyName)
      {
        // The existing view reloads the new source or mapping. Its new drawable size is set on the
        // element while isFrozen is true, so the notification that raises is skipped; then the
        // element is told to remeasure. Without a view yet, one is created instead.
        if (svg != null)
        {
          svg.Load(BundleName, Element.ColorMapping, Element.ColorMappingSelected, Element.UseCache);
          isFrozen = true;
          Element.SetInnerSize(new Xamarin.Forms.Size(svg.DrawableWidth, svg.DrawableHeight));
          isFrozen = false;
          Element.InvalidateSize();
        }
        else
          CreateSvg(Element);
      }
      else if (e.PropertyName == VisualElement.InputTransparentProperty.PropertyName
               || e.PropertyName == VisualElement.IsEnabledProperty.PropertyName
               || e.PropertyName == SvgImage.HasClickEventProperty.PropertyName
              )
      {
        // These properties decide whether clicks are wanted, so the subscription is rechecked.
        SetupClick();
      }
      else if (e.PropertyName == SvgImage.FillModeProperty.PropertyName)
      {
        if (svg != null)
          svg.FillMode = Element.FillMode;
      }
      else if (e.PropertyName == SvgImage.IsSelectedProperty.PropertyName)
      {
        if (svg != null)
          svg.Selected = Element.IsSelected;
      }
      else if (e.PropertyName == SvgImage.IsHighlightEnabledProperty.PropertyName)
      {
        if (svg != null)
        {
          svg.IsHighlightOnPressedEnabled = Element.IsHighlightEnabled;
          // Redraws so that the new highlight setting shows at once.
          svg.Invalidate();
        }
      }
      else if (e.PropertyName == SvgImage.IsSelectionEnabledProperty.PropertyName)
      {
        if (svg != null)
        {
          svg.IsSelectionEnabled = Element.IsSelectionEnabled;
          svg.Invalidate();
        }
      }

    }


    /// <summary>
    /// Builds a new SvgImageView from the element's current state, makes it the native control,
    /// reports its drawable size and re-establishes the click subscription. The finally block
    /// clears isFrozen even if construction throws.
    /// </summary>
    private void CreateSvg(SvgImage element)
    {
      isFrozen = true;

      try
      {
        // Removes the handler from the control about to be replaced and resets isEventAttached, so
        // that SetupClick attaches to the new view.
        if (svg != null && Control != null) DetachClick();

        svg = new SvgImageView(global::Xamarin.Forms.Forms.Context, element.Svg, element.ColorMapping, element.ColorMappingSelected, element.UseCache)
        {
          Selected = element.IsSelected,
          FillMode = element.FillMode
        };

        SetNativeControl(svg);

        element.SetInnerSize(new Xamarin.Forms.Size(svg.DrawableWidth, svg.DrawableHeight));
        svg.IsHighlightOnPressedEnabled = element.IsHighlightEnabled;
        svg.IsSelectionEnabled = element.IsSelectionEnabled;

        SetupClick();
      }
      finally
      {
        isFrozen = false;
      }

    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        // Takes the Click handler off the control before the base class disposes it.
        DetachClick();
      }

      base.Dispose(disposing);
    }



    #region Generic Menu Click


    /// <summary>
    /// Wraps an Action as an Android menu click listener. Returning true marks the click as
    /// handled.
    /// </summary>
    internal class GenericMenuClickListener : Java.Lang.Object, global::Android.Views.IMenuItemOnMenuItemClickListener
    {
      readonly Action callback = null;

      public GenericMenuClickListener(Action callback)
      {
        this.callback = callback;
      }

      public bool OnMenuItemClick(IMenuItem item)
      {
        callback();
        return true;
      }

    }

    #endregion




    // The toolbar-item handler of the last PrepareMenu call, removed by the next one.
    static PropertyChangedEventHandler preparedToolbarItemChanged;

    /// <summary>
    /// Prepares the activity's menu for display.
    /// This allows SVG to come through.
    /// </summary>
    /// <param name="menu">Menu.</param>
    public static void PrepareMenu(Activity activity, IMenu menu)
    {
      // Reads private Forms members by reflection: the activity's platform, its toolbar tracker
      // and the tracker's items. If a member is not found, the lookup returns null and the next
      // call on it throws NullReferenceException.
      var platform = typeof(FormsApplicationActivity).GetField("canvas", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(activity);
      var tracker = platform.GetType().GetField("toolbarTracker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(platform);
      var toolbarItems = (tracker.GetType().GetProperty("ToolbarItems", BindingFlags.GetField | BindingFlags.Public | BindingFlags.Instance).GetValue(tracker) as IEnumerable<ToolbarItem>).ToList();

      // A change to an item's enabled state, text or icon invalidates the options menu, so Android
      // asks for it to be prepared again.
      PropertyChangedEventHandler toolbarItemChanged = (s, e) =>
      {
        if (e.PropertyName == "IsEnabled")
          activity.InvalidateOptionsMenu();

        else if (e.PropertyName == XFormsMenuItem.TextProperty.PropertyName)
          activity.InvalidateOptionsMenu();

        else if (e.PropertyName == XFormsMenuItem.IconProperty.PropertyName)
          activity.InvalidateOptionsMenu();
      };

      // Unsubscribes the handler added by the previous call, then keeps this call's for the next.
      foreach (var item in toolbarItems)
        item.PropertyChanged -= preparedToolbarItemChanged;
      preparedToolbarItemChanged = toolbarItemChanged;

      // The menu is emptied first. When the platform says the title area is hidden, it stays
      // empty.
      menu.Clear();

      var shouldShowActionBarTitleArea = (bool)platform.GetType().GetMethod("ShouldShowActionBarTitleArea", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(platform, new object[0]);
      if (!shouldShowActionBarTitleArea)
        return;

      foreach (var item in toolbarItems)
      {
        ToolbarItem tb = item;

        // Subscribes this call's handler; the next call removes it before adding its own.
        tb.PropertyChanged += toolbarItemChanged;

        IMenuItem menuItem;
        // Secondary items get only their text and no show-as-action setting. Other items always
        // show as actions, with an icon when one is found.
        if (tb.Order == ToolbarItemOrder.Secondary)
          menuItem = menu.Add(tb.Text);
        else
        {
          menuItem = menu.Add(tb.Text);

          if (!string.IsNullOrEmpty(tb.Icon) && tb.Icon.File.StartsWith("res:")) 
          {
            // A file "res:a,b" splits into the resource name "res:a" and the mapping text "b".
            // Without a comma the mapping is null.
            var iconData = tb.Icon.File.Split(',');
            var iconName = iconData[0];
            var iconFill = iconData.Length > 1 ? iconData[1] : null;

            menuItem.SetIcon(SvgFactory.GetDrawableFromEmbeddedResource(iconName, SvgColorMapperFactory.FromString(iconFill)));
          }

          else if (!string.IsNullOrEmpty(tb.Icon) && !string.IsNullOrEmpty(tb.Icon.File))
          {
            // Any other icon file is looked up as an Android drawable; when nothing is found, the
            // item gets no icon.
            var icon = ResourceManager.GetDrawable(activity.Resources, tb.Icon);
            if (icon != null)
            {
              menuItem.SetIcon(icon);
            }
          }
              
          menuItem.SetShowAsAction(ShowAsAction.Always);
        }

        // Each menu item copies the toolbar item's enabled state, and a click invokes Activate on
        // that same item through the captured tb.
        var fIsEnabled = typeof(XFormsMenuItem).GetProperty("IsEnabled", BindingFlags.GetField | BindingFlags.Instance | BindingFlags.Public).GetValue(tb);

        // Activate is not publicly exposed, so it is invoked through reflection.
        var fActivate = typeof(IMenuItemController).GetMethod("Activate");

        menuItem.SetEnabled((bool)fIsEnabled);
        menuItem.SetOnMenuItemClickListener(new GenericMenuClickListener(() => fActivate.Invoke(tb, null)));
      }
    }
  }
}
