/*
 * Xamarin.Forms page that loads its XAML layout and, through Bypass, opens the page in
 * App.EnterCodePage modally.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;
using XamSvg;
using Acr.UserDialogs;
using Newtonsoft.Json;
using System.Net.Http;

namespace Fennorix.Pages.MenuPages.SelfService
{
    public partial class Proceed : ContentPage
    {


        public Proceed()
        {
            // Builds the XAML-declared elements before the page is used.
            InitializeComponent();

          
        }

        private async void Bypass(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(App.EnterCodePage);
        }
    }
}
