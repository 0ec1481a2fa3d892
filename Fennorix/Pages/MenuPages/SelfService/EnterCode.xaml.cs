/*
 * Modal page that either just closes, or, when the typed code matches the signed-in username, also
 * leaves the page beneath it. The constructor sets up its text through Translate. Every path
 * through either button ends by popping the modal from the main page's navigation.
 */
namespace Fennorix.Pages.MenuPages.SelfService
{
  using System.Collections.Generic;
  using Services;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;
 
  public partial class EnterCode : ContentPage
  {
      IDictionary<string, string> Tr { get; set; }
      public void Translate(IDictionary<string, string> translations)
    {
        // Tr is rebuilt on each call and holds a default text for each key the page uses. It is
        // then passed to TranslatableServices.Translate together with the supplied translations.
        Tr = new Dictionary<string, string>();
        Tr.Add("Fennorix_General_Cancel", "Cancel");
        Tr.Add("Fennorix_Bypass_DisableSelfCheckin", "Disable Self Checkin");
        Services.TranslatableServices.Translate(this, Tr, translations);
    }

    public EnterCode()
    {
        InitializeComponent();
        // Translate needs the controls that InitializeComponent creates, so it must run after it.
        Translate(App.Translations);
    }

    /// <summary>
    /// The unlock code is the signed-in username, compared without regard to case.
    /// </summary>
    private async void Handle_Clicked(object sender, System.EventArgs e)
    {
        // With no one signed in there is no code to compare against, so the modal just closes.
        if(App.UserManager.Username == null)
        {
         await Application.Current.MainPage.Navigation.PopModalAsync(false);
         return; 
        }

      if(App.UserManager.Username != null &&
         entryCode.Text != null &&
         entryCode.Text.ToLower() == App.UserManager.Username.ToLower())
      {
         // On a match the modal is popped first, then the top page of the main page's navigation
         // stack, so both layers are left.
         await Application.Current.MainPage.Navigation.PopModalAsync(false);
         await Application.Current.MainPage.Navigation.PopAsync(false);  
      }
      else
      {
         await Application.Current.MainPage.Navigation.PopModalAsync(false);
      }
    }

    private async void Cancel(object sender, System.EventArgs e)
    {
        await Application.Current.MainPage.Navigation.PopModalAsync(false);
    }
  }
}
