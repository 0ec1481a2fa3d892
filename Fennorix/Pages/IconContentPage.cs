/*
 * An empty ContentPage subclass that the More and Stats pages both derive from.
 */
using Xamarin.Forms;

namespace Fennorix.Pages
{
	public class IconContentPage : ContentPage
	{
		public IconContentPage ()
		{
		}
	}
}
