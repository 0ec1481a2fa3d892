/*
 * Registers SvgButtonRenderer as the Android renderer for SvgButton; it keeps all the behaviour it
 * inherits from ButtonRenderer unchanged.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using XamSvg.XamForms;
using XamSvg.XamForms.Droid;
using Android.Graphics;

[assembly: ExportRenderer(typeof(SvgButton), typeof(SvgButtonRenderer))]

namespace XamSvg.XamForms.Droid
{
  public class SvgButtonRenderer : ButtonRenderer
  {
    public SvgButtonRenderer()
    {
    }
  }
}
