/*
 * Busy overlay control that exposes a bindable text and a bindable background opacity, and
 * connects its own label and background grid to those two properties when it is constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Views
{
	public partial class BusyIndicator : ContentView
	{
		public static readonly BindableProperty BusyTextProperty = BindableProperty.Create("BusyText", typeof(string), typeof(BusyIndicator), null, BindingMode.TwoWay);
		public string BusyText
		{
			get
			{
				return (string)GetValue(BusyTextProperty);
			}
			set
			{
				SetValue(BusyTextProperty, value);
			}
		}
		public static readonly BindableProperty BusyOpacityProperty = BindableProperty.Create("BusyOpacity", typeof(double), typeof(BusyIndicator), 0.0, BindingMode.TwoWay);
		public double BusyOpacity
		{
			get
			{
				return (double)GetValue(BusyOpacityProperty);
			}
			set
			{
				SetValue(BusyOpacityProperty, value);
			}
		}
		public BusyIndicator()
		{
			InitializeComponent();
			// Each child's BindingContext is set to the control itself, so the binding paths
			// resolve against BusyText and BusyOpacity here rather than against the context the
			// hosting page passes down.
			this.labelBusyText.SetBinding(Label.TextProperty, "BusyText");
			this.labelBusyText.BindingContext = this;
			this.activityIndicatorBackground.SetBinding(Grid.OpacityProperty, "BusyOpacity");
			this.activityIndicatorBackground.BindingContext = this;
		}
	}
}
