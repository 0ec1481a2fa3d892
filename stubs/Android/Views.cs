// Stands in for Android.Views (View with Click, menus and menu items) and Android.Widget.Button.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Views
{
  public class View : Java.Lang.Object
  {
    public View(Context context)
    {
      Context = context;
    }

    public Context Context { get; }
    public virtual bool Selected { get; set; }
    /// <summary>Set by Invalidate: the view must be drawn again.</summary>
    public bool IsDirty { get; private set; }

    public event EventHandler Click;

    /// <summary>A tap: raises Click; false when no one listens.</summary>
    public bool PerformClick()
    {
      Click?.Invoke(this, EventArgs.Empty);
      return Click != null;
    }

    public void Invalidate() => IsDirty = true;

    protected virtual void OnAttachedToWindow()
    {
    }
  }

  public enum ShowAsAction { Never = 0, IfRoom = 1, Always = 2 }

  public interface IMenuItemOnMenuItemClickListener
  {
    bool OnMenuItemClick(IMenuItem item);
  }

  public interface IMenuItem
  {
    IMenuItem SetIcon(Drawable icon);
    IMenuItem SetEnabled(bool enabled);
    void SetShowAsAction(ShowAsAction actionEnum);
    IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener listener);
  }

  public interface IMenu
  {
    IMenuItem Add(string title);
    void Clear();
  }

  /// <summary>The options menu an activity shows.</summary>
  public class MenuBuilder : Java.Lang.Object, IMenu
  {
    public List<MenuItemImpl> Items { get; } = new List<MenuItemImpl>();

    public IMenuItem Add(string title)
    {
      var item = new MenuItemImpl(title);
      Items.Add(item);
      return item;
    }

    public void Clear() => Items.Clear();
  }

  public class MenuItemImpl : Java.Lang.Object, IMenuItem
  {
    IMenuItemOnMenuItemClickListener listener;

    public MenuItemImpl(string title)
    {
      Title = title;
    }

    public string Title { get; }
    public Drawable Icon { get; private set; }
    public bool IsEnabled { get; private set; } = true;
    public ShowAsAction ShowAsAction { get; private set; }

    public IMenuItem SetIcon(Drawable icon) { Icon = icon; return this; }
    public IMenuItem SetEnabled(bool enabled) { IsEnabled = enabled; return this; }
    public void SetShowAsAction(ShowAsAction actionEnum) => ShowAsAction = actionEnum;
    public IMenuItem SetOnMenuItemClickListener(IMenuItemOnMenuItemClickListener listener) { this.listener = listener; return this; }

    /// <summary>A tap on the item: a disabled item ignores it.</summary>
    public bool Invoke() => IsEnabled && listener != null && listener.OnMenuItemClick(this);
  }
}

namespace Android.Views.Animations
{
  /// <summary>Imported by the renderers, nothing in it is called; this keeps the namespace.</summary>
  internal abstract class Animation
  {
  }
}

namespace Android.Widget
{
  public class Button : Views.View
  {
    public Button(Context context) : base(context)
    {
    }

    public string Text { get; set; }
  }
}
