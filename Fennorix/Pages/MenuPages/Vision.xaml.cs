/*
 * Camera scanning page that hands the first barcode it reads to App.Scanned and then shows the
 * outcome according to the app's settings. The constructor reads SelfCheckin, ContinuousScan,
 * IsFrontFacing and UseTorch to choose which buttons appear, how the grid rows are sized and
 * whether the torch starts on; a sign-in scan gets the single-scan layout. In a single scan the
 * page pops right after handing off the code. In self-checkin or continuous mode it stays open,
 * and a listener routes each resulting Attendee to App_GuestScanSuccess. That method shows a
 * success or failure image and text for three seconds, reading its messages from the Tr dictionary
 * filled by Translate.
 */
namespace Fennorix.Pages.MenuPages
{
  using System.Collections.Generic;
  using GoogleVisionBarCodeScanner;
  using Services;
  using Model.DataObjects;
  using System.Threading.Tasks;
  using Xamarin.Forms;
  using Xamarin.Forms.Xaml;
  using Controls;
  using System;
  using Pages.MenuPages.SelfService;

  public partial class Vision : IconContentPage, ITranslatable
  {
    private bool IsSignInBarcode;

    IDictionary<string, string> Tr { get; set; }

    public void Translate(IDictionary<string, string> translations)
    {
        // Tr is rebuilt on each call and is read by both the constructor and App_GuestScanSuccess,
        // so Translate must run before either of them looks up a key. Every key read later in this
        // class is added here with its default text.
        Tr = new Dictionary<string, string>();
        Tr.Add("Fennorix_General_Cancel", "Cancel");
        Tr.Add("Fennorix_Vision_Assist", "Staff login");
        Tr.Add("Fennorix_Vision_Status", "Please display your ticket barcode towards the camera");
        Tr.Add("Fennorix_Vision_SelfCheckinSuccess", "Thank you, please proceed");
        Tr.Add("Fennorix_Vision_SelfCheckinFail", "Retry or seek assistance");
        // The three Details texts are formatted with exactly three values: name, time, and detail
        // or reason. A translation may use only placeholders {0} to {2}, because string.Format
        // throws FormatException on a higher index.
        Tr.Add("Fennorix_Vision_DetailsFail", "{0} restricted\n\rTAP FOR INFO\n\r{1}\n\r{2}");
        Tr.Add("Fennorix_Vision_DetailsSuccess", "{0} checked in.\n\r{1}\n\r{2}");
        Tr.Add("Fennorix_Scan_ReadyToScan", "Ready to scan");
        Tr.Add("Fennorix_Scan_NoMatch", "No match found");
        Tr.Add("Fennorix_Vision_DetailsSuccessCheckout", "{0} checked out.\n\r{1}\n\r{2}");

        Services.TranslatableServices.Translate(this, Tr, translations);
    }

    private string barcode = string.Empty;


    /// <summary>
    /// The default false gives the normal guest scan. Passing true hides the status layer and lays
    /// the page out as a single scan, whatever SelfCheckin and ContinuousScan say.
    /// </summary>
    public Vision(bool isSignInBarcode = false)
    {  
       InitializeComponent();
       // Translate must run after InitializeComponent, which creates the controls, and before the
       // ReadyToScan lookup below, which would otherwise index a null Tr.
       Translate(App.Translations);
             
       scanImage.IsVisible = true;
       // The scan image is hidden only for a guest scan with self-checkin on; every other case
       // keeps it visible.
       if ((App.Settings.IsEnabled("SelfCheckin")) && !isSignInBarcode)
       {
          scanImage.IsVisible = false;
       }

       // Both camera options are read once, here at construction, from the current settings.
       CameraView.FrontFacing = App.Settings.IsEnabled("IsFrontFacing");
       CameraView.DefaultTorchOn = App.Settings.IsEnabled("UseTorch");

       if (isSignInBarcode)
       {
          layerStatus.IsVisible = false;
       }

       if (App.Settings.IsEnabled("ContinuousScan") && !isSignInBarcode)
       {
         labelStatus.Text = Tr["Fennorix_Scan_ReadyToScan"];
       }

       // Self-checkin alone swaps Cancel for the staff Assist button. When continuous scan is also
       // on, the next block swaps them back, so Assist shows only for self-checkin without
       // continuous scan.
       if (App.Settings.IsEnabled("SelfCheckin") && !isSignInBarcode)
       {
         CancelButton.IsVisible = false;
         AssistButton.IsVisible = true;
       }

       if (App.Settings.IsEnabled("SelfCheckin") && App.Settings.IsEnabled("ContinuousScan") && !isSignInBarcode)
       {
         CancelButton.IsVisible = true;
         AssistButton.IsVisible = false;
       }

       // Self-checkin or continuous scan builds the three-row status layout; a sign-in scan always
       // takes the single-scan branch.
       if ((App.Settings.IsEnabled("SelfCheckin") || App.Settings.IsEnabled("ContinuousScan")) && !isSignInBarcode)
       {
         // The three star rows split the height by ratio. On an Android phone the split is
         // 5:70:25, giving the camera row 70 percent. Android tablets and every non-Android device
         // use 5:65:30, giving it 65 percent.
         if (Device.RuntimePlatform == Device.Android) 
         {
           if (Device.Idiom == TargetIdiom.Tablet)
           {
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });

             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65, GridUnitType.Star) });
  
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Star) });
           }
           else
           {
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
          
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(70, GridUnitType.Star) });
         
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(25, GridUnitType.Star) });
           }
         }
         else
         {
           if (Device.Idiom == TargetIdiom.Tablet)
           {
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });

             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65, GridUnitType.Star) });
  
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Star) });
           }
           else
           {
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
          
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(65, GridUnitType.Star) });
         
             gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Star) });
           }

         }

         // The row indices assume the three rows just added: buttons on top, camera in the middle,
         // status at the bottom. The other branch uses the same order.
         Grid.SetRow(layerButtons, 0);
         Grid.SetRow(layerCamera, 1);
         Grid.SetRow(layerStatus, 2);
       }
       else
       {
         // Single-scan layout: only Cancel is offered, and the status layer is hidden.
         CancelButton.IsVisible = true;
         layerStatus.IsVisible = false;
         AssistButton.IsVisible = false;

         // These ratios total 130, so the button row gets 5/130 of the height and the camera row
         // 95/130, about 73 percent.
         gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5, GridUnitType.Star) });
          
         gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(95, GridUnitType.Star) });
         
         gridVision.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30, GridUnitType.Star) });

         Grid.SetRow(layerButtons, 0);
         Grid.SetRow(layerCamera, 1);
         Grid.SetRow(layerStatus, 2);
       }

     // Outside self-checkin, a single tap on the status text pops this page. The tap is not added
     // for a sign-in scan.
     if (!App.Settings.IsEnabled("SelfCheckin") && !isSignInBarcode)
     {
         labelStatus.GestureRecognizers.Add(new TapGestureRecognizer
         {
            Command = new Command(async () => await Navigation.PopAsync()),
            NumberOfTapsRequired = 1
         });   
       }

       // The icon state is tracked locally and starts as the camera opens the torch. The
       // UtilitiesService call only toggles, so this flag follows the real torch state.
       bool isFlashOn = CameraView.DefaultTorchOn;
       if (isFlashOn)
          flash.Source = "flashbuttonon.png";
                                     
       if (App.Settings.IsEnabled("IsFrontFacing"))
       {
          flashContainer.IsVisible = false;
       }

       // Each tap flips the local flag and the icon together, then toggles the device torch once,
       // so all three stay in step.
       flashContainer.GestureRecognizers.Add(new TapGestureRecognizer
       {
            Command = new Command(async () =>
            {    
                if(isFlashOn)
                { 
                   flash.Source = "flashbuttonoff.png";
                   isFlashOn = false;
                   App.UtilitiesService.ToggleFlashLight();
                }
                else
                {
                   flash.Source = "flashbuttonon.png";
                   isFlashOn = true;
                   App.UtilitiesService.ToggleFlashLight();
                }
            }),
       });
    }        

    /// <summary>
    /// Feeds a fixed code into App.Scanned after a three-second delay, using the same listener as a
    /// real scan. This drives App_GuestScanSuccess without pointing the camera at a barcode.
    /// </summary>
    public async void TestFire()
    {   
        Action<Attendee> listener = (a) => { App_GuestScanSuccess(this, a); };
        await Task.Delay(3000); App.Scanned("3609GZ42YD4IZ0BB", listener);
    }

    private async void CancelButton_Clicked(object sender, EventArgs e)
    {
      // Each stack is checked on its own, so one press can pop both the navigation stack and the
      // modal stack, in that order.
      if(Navigation.NavigationStack.Count > 0)
      {        
         await Navigation.PopAsync(); 
      }
      if(Navigation.ModalStack.Count > 0)
      {
         await Navigation.PopModalAsync();       
      }
    }

    private async void AssistButton_Clicked(object sender, EventArgs e)
    {
      // EnterCode opens modally over this page. A matching code there pops the modal and then the
      // top page of the main navigation stack.
      await Navigation.PushModalAsync(new EnterCode());
    }

    private void CameraView_OnDetected(object sender, OnDetectedEventArg e)
    { 
        // Only results[0] reaches App.Scanned below, even when several barcodes are detected in
        // one event.
        List<BarcodeResult> results = e.BarcodeResults;

        var str = String.Empty;
        for (int i = 0; i < results.Count; i++)
        {
            str += string.Format("Type : {0}, Value : {1}{2}",
                results[i].BarcodeType, results[i].DisplayValue, Environment.NewLine);
        }
 
        // The listener passes this page as the sender. It is handed to App.Scanned only in
        // self-checkin or continuous mode, which is what lets App_GuestScanSuccess show the
        // outcome there.
        Action<Attendee> listener = (a) => { App_GuestScanSuccess(this, a); };

        // The work is queued onto the main thread because it changes navigation and, through the
        // listener, the page's controls.
        Device.BeginInvokeOnMainThread(async () => 
        { 
            if((App.Settings.IsEnabled("SelfCheckin")) || (App.Settings.IsEnabled("ContinuousScan")))
            {
                App.Scanned(results[0].DisplayValue, listener);
            }
            else
            { 
                App.Scanned(results[0].DisplayValue);
            }

            // In single-scan mode the page pops right after handing off the code, ending the scan.
            if(!App.Settings.IsEnabled("SelfCheckin") && !App.Settings.IsEnabled("ContinuousScan"))
            {
                if(Navigation.NavigationStack.Count > 0)
                {        
                   await Navigation.PopAsync(); 
                }       
            }
        });
    }

     /// <summary>
     /// The attendee may be null when the barcode matches no one. Each branch checks for that
     /// before reading members.
     /// </summary>
     public async void App_GuestScanSuccess(object sender, Attendee a)
     {   
         // The continuous path puts the guest's name, the current time and a detail line into
         // labelStatus, and keeps that text after the images clear. The self-checkin path below
         // uses fixed messages and restores the prompt afterwards.
         if(App.Settings.IsEnabled("ContinuousScan"))
         {
            // In checkout mode a guest passes only if admitted, not yet discharged and not
            // blocked. In check-in mode a guest passes only if not yet admitted and not blocked.
            if(App.Settings.IsEnabled("CheckoutMode"))
            {
                if(a != null &&
                   a.Admitted != null &&
                   a.Discharged == null &&
                   a.IsBlocked == false)
                {
                     ImageSuccess.IsVisible = true;
                     ImageFail.IsVisible = false;                   
                     // {0} takes FullName, {1} takes DateTime.Now in the current culture's default
                     // form, and {2} takes GuestDetail. With the default text this reads as the
                     // name followed by "checked out.", then the time line, then the detail line.
                     labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsSuccessCheckout"], a.FullName, DateTime.Now, a.GuestDetail);
                }
                else
                {
                  // With RepeatScan on, any scan of a guest that fails validation is still shown
                  // as a success, including one for a guest already processed. No match fails.
                  if(a == null || !App.Settings.IsEnabled("RepeatScan"))
                  {
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = true;

                    if(a != null)
                    {
                       // A blocked guest shows BlockedReason in place of GuestDetail as the third
                       // line. An unblocked guest who fails the rules still shows GuestDetail.
                       if(a.IsBlocked == true)
                       {
                          labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsFail"], a.FullName, DateTime.Now, a.BlockedReason);                 
                       }
                       else
                       {
                          labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsFail"], a.FullName, DateTime.Now, a.GuestDetail);
                       }
                    }
                    else
                    {
                       labelStatus.Text = Tr["Fennorix_Scan_NoMatch"];
                    }
                  } 
                  else
                  {
                     ImageSuccess.IsVisible = true;
                     ImageFail.IsVisible = false;                   
                     labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsSuccessCheckout"], a.FullName, DateTime.Now, a.GuestDetail);
                  }           
                }
            }
            else
            {
                if(a != null &&
                   a.Admitted == null &&
                   a.IsBlocked == false)
                {
                     ImageSuccess.IsVisible = true;
                     ImageFail.IsVisible = false;                   
                     labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsSuccess"], a.FullName, DateTime.Now, a.GuestDetail);
                }
                else
                {
                  if(a == null || !App.Settings.IsEnabled("RepeatScan"))
                  {
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = true;

                    if(a != null)
                    {
                       if(a.IsBlocked == true)
                       {
                          labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsFail"], a.FullName, DateTime.Now, a.BlockedReason);                 
                       }
                       else
                       {
                          labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsFail"], a.FullName, DateTime.Now, a.GuestDetail);
                       }
                    }
                    else
                    {
                       labelStatus.Text = Tr["Fennorix_Scan_NoMatch"];
                    }
                  } 
                  else
                  {
                     ImageSuccess.IsVisible = true;
                     ImageFail.IsVisible = false;                   
                     labelStatus.Text = string.Format(Tr["Fennorix_Vision_DetailsSuccess"],a.FullName, DateTime.Now, a.GuestDetail);
                  }           
                }
            }

            // After three seconds only the images are hidden. labelStatus keeps the last result
            // until the next scan replaces it.
            await Task.Delay(3000);
            ImageSuccess.IsVisible = false;
            ImageFail.IsVisible = false;
         }
         else
         {
            // Self-checkin path: the pass rules match the continuous path, but the messages name
            // no guest. Every branch restores the Status prompt after three seconds.
            if(App.Settings.IsEnabled("CheckoutMode"))
            {
                if(a != null &&
                   a.Admitted != null &&
                   a.Discharged == null &&
                   a.IsBlocked == false)
                {
                    ImageSuccess.IsVisible = true;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinSuccess"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                }
                else
                {
                  // With RepeatScan on, any scan that fails the rules above is still shown with
                  // the success image and message.
                  if(!App.Settings.IsEnabled("RepeatScan"))
                  {
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = true;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinFail"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                  }
                  else
                  {
                    ImageSuccess.IsVisible = true;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinSuccess"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                  }
            
                }  
            }
            else
            {
                if(a != null &&
                   a.Admitted == null &&
                   a.IsBlocked == false)
                {
                    ImageSuccess.IsVisible = true;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinSuccess"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                }
                else
                {
                  if(!App.Settings.IsEnabled("RepeatScan"))
                  {
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = true;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinFail"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                  }
                  else
                  {
                    ImageSuccess.IsVisible = true;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_SelfCheckinSuccess"];
                    await Task.Delay(3000);
                    ImageSuccess.IsVisible = false;
                    ImageFail.IsVisible = false;
                    labelStatus.Text = Tr["Fennorix_Vision_Status"];
                  }
                }
            }
         }

       barcode = string.Empty;
    }

  }
}
