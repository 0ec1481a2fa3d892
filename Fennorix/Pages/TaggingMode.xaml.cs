using Xamarin.Forms;

namespace Fennorix.Pages {

    /// <summary>
    /// Lets staff pick the tags added to each scanned guest; the switches write
    /// Tag.IsUsedInTaggingMode and every toggle saves the filters.
    /// </summary>
    public partial class TaggingMode : ContentPage {

        public TaggingMode() {
            InitializeComponent();
            listTaggingMode.ItemsSource = App.DataContext.CurrentEvent.TagsList;
        }

        private void TaggingModeToggled(object sender, ToggledEventArgs e) {
            App.DataContext.SaveFilters();
        }
    }
}
