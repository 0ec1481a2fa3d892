/*
 * A NavigationPage whose constructor only calls the base constructor.
 */
using Xamarin.Forms;

namespace Fennorix
{       
    public class UnanimatedNavigationPage : NavigationPage
    {
        public UnanimatedNavigationPage()
          : base()
        {
        }
    }
}
