// Stands in for the Lottie animation view. Headless, there is nothing to draw or play.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public string Animation { get; set; }
        public bool AutoPlay { get; set; }
        public bool Loop { get; set; }
        public string ImageAssetsFolder { get; set; }

        public void Play()
        {
        }
    }
}
