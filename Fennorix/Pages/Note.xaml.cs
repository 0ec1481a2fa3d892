/*
 * Each time the page appears, it loads the messages from the data context and lists only those of
 * type "notification". Tapping one pushes a detail page for it. The toolbar gets a Help item that
 * launches help, and translations load in the constructor before that item reads Tr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fennorix.Controls;
using Fennorix.Model.DataObjects;
using Fennorix.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Fennorix.Pages {

    public partial class Note : IconContentPage, ITranslatable {

        private IDictionary<string, string> Tr { get; set; }

        public void Translate(IDictionary<string, string> translations) {
            Tr = new Dictionary<string, string>();
            Tr.Add("Fennorix_General_Help", "Help");
            Tr.Add("Fennorix_MessagesNotifications", "Messages & Notifications");
            Tr.Add("Fennorix_General_Close", "Sign out");

            TranslatableServices.Translate(this, Tr, translations);
        }

        public Note() {
            InitializeComponent();
            Translate(App.Translations);

            // Translate must run first, because it creates Tr, which supplies the Help title used
            // here.
            ToolbarItems.Add(new ToolbarItem(Tr["Fennorix_General_Help"], "",
              () => {
                  App.LaunchHelp();
              }));
        }

        protected override void OnAppearing() {
            base.OnAppearing();
            // The load is started without being awaited, so OnAppearing returns at once. The list
            // is reloaded on every appearance.
            AppearingAsync().FireAndForgetSafeAsync();
        }

        private async Task AppearingAsync() {
            var list = await App.DataContext.GetMessages();

            // The Type comparison is exact and case-sensitive. The Where query is lazy and is
            // evaluated when the list reads its ItemsSource.
            listMessages.ItemsSource = list.Where( x => x.Type == "notification" );
        }

        public void Note_Selected(object sender, SelectedItemChangedEventArgs e) {
            // A cleared selection (the list reloaded) carries no message and opens nothing.
            var message = (Message)e.SelectedItem;
            if (message == null)
                return;
            // The detail push is not awaited, and the selection stays set after navigating.
            Navigation.PushAsync(new NoteDetail(message));
        }
    }
}
