/*
 * Welcome slide with the navigation bar hidden. It starts its animation after a short delay,
 * replays it on tap, and pushes the guest lists page on a left swipe.
 */
namespace Fennorix.Pages.Slides
{
  using System.Threading.Tasks;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;

  public partial class WelcomeToFennorix : ContentPage
  {
    public WelcomeToFennorix()
    {
        NavigationPage.SetHasNavigationBar(this, false);

        InitializeComponent();
        // The animation looks for its image assets in the Images folder.
        animationView.ImageAssetsFolder = "Images";

        var swipeLeft = new SwipeGestureRecognizer{ Direction=SwipeDirection.Left};
        swipeLeft.Swiped += OnSwiped;
        sl.GestureRecognizers.Add(swipeLeft);

        // Initialize runs without being awaited, so the constructor returns at once and the
        // animation appears only after 500 ms.
        TaskUtilities.FireAndForgetSafeAsync(Initialize(), null); 

        animationView.GestureRecognizers.Add(new TapGestureRecognizer
        {
             Command = new Command(() =>
             {           
                 this.animationView.Play();
             }),
             NumberOfTapsRequired = 1
        });
    }

     void OnSwiped(object sender, SwipedEventArgs e)
     {
         // Only the left-swipe recognizer is wired to this handler, so the check passes on every
         // call it receives.
         if (e.Direction == SwipeDirection.Left)
         {
            App.NavPage.PushAsync(App.GuestListsPage);
         }
     }

     private async Task Initialize()
     {
         await Task.Delay(500);   
         animationView.IsVisible = true;
         animationView.Play();
     }
  }
}
