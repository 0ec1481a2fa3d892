/*
 * Xamarin.Forms page whose Bypass handler shows whatever page App.EnterCodePage holds, pushed
 * modally over this page's navigation stack.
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
    public partial class Main : ContentPage
    {


        public Main()
        {
            InitializeComponent();

        
        }

        /// <summary>
        /// Signature matches an event handler; async void lets it await the modal push.
        /// </summary>
        private async void Bypass(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(App.EnterCodePage);
        }
    }
}
