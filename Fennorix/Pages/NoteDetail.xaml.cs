using Fennorix.Model.DataObjects;
using Xamarin.Forms;

namespace Fennorix.Pages {

    /// <summary>
    /// Shows one message; a null message (a cleared selection on the Note page) shows nothing.
    /// </summary>
    public partial class NoteDetail : ContentPage {

        public NoteDetail(Message message) {
            InitializeComponent();

            if (message == null) return;

            labelContent.Text = message.Content;
            labelCreatedDate.Text = message.CreatedDate.ToString("g");
        }
    }
}
