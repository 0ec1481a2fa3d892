/*
 * Slide page without a navigation bar that moves through the slide sequence by horizontal swipes
 * on the sl element. Both swipe recognizers share one handler, which branches on direction: a left
 * swipe pushes a new SelfService page onto the app-wide App.NavPage, and a right swipe pops the
 * current page from it.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace Fennorix.Pages.Slides
{
    public partial class ConfirmID : ContentPage
    {
        public ConfirmID()
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();

            // InitializeComponent must run first, because animationView and sl are assigned by it.
            animationView.ImageAssetsFolder = "Images";

            var swipeLeft = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
            swipeLeft.Swiped += OnSwiped;
            sl.GestureRecognizers.Add(swipeLeft);

            var swipeRight = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            swipeRight.Swiped += OnSwiped;
            sl.GestureRecognizers.Add(swipeRight);
        }

        private void OnSwiped(object sender, SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Right:
                    if (this.Navigation.NavigationStack.Count > 0)
                        App.NavPage.PopAsync();
                    break;
                case SwipeDirection.Left:
                    App.NavPage.PushAsync(new SelfService());
                    break;
            }

        }
		
	}
}
