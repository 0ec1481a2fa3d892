/*
 * Last animated slide before signup. It hides the navigation bar, loads its animation images from
 * the Images folder, and handles left and right swipes on sl through one handler. A right swipe
 * pops back. A left swipe builds a new Signup page on every swipe, so no form state carries over
 * between visits.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages.Slides
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelfService : ContentPage
    {
        public SelfService()
        {
            SetValue(NavigationPage.HasNavigationBarProperty, false);
            InitializeComponent();
            animationView.ImageAssetsFolder = "Images";
            SwipeGestureRecognizer swipeLeft = new SwipeGestureRecognizer { Direction = SwipeDirection.Left };
            swipeLeft.Swiped += OnSwiped;
            sl.GestureRecognizers.Add(swipeLeft);
            SwipeGestureRecognizer swipeRight = new SwipeGestureRecognizer { Direction = SwipeDirection.Right };
            swipeRight.Swiped += OnSwiped;
            sl.GestureRecognizers.Add(swipeRight);
        }

        private void OnSwiped(object sender, SwipedEventArgs e)
        {
            switch (e.Direction)
            {
                case SwipeDirection.Right:
                    // Pops only when this page's navigation stack holds at least one page;
                    // otherwise the right swipe is ignored.
                    if (Navigation.NavigationStack.Count > 0)
                    {
                        App.NavPage.PopAsync();
                    }
                    break;
                case SwipeDirection.Left:
                    App.NavPage.PushAsync(new Signup());
                    break;
            }
        }
    }
}
