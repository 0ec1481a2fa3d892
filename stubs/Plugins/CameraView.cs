// Stands in for the barcode scanner's camera view. There is no camera: the host's user side hands
// in a detection, which the view raises as OnDetected.
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace GoogleVisionBarCodeScanner
{
    public class CameraView : View
    {
        public event EventHandler<OnDetectedEventArg> OnDetected;

        public bool DefaultTorchOn { get; set; }
        public bool FrontFacing { get; set; }

        public void TriggerOnDetected(List<BarcodeResult> results)
        {
            OnDetected?.Invoke(this, new OnDetectedEventArg { BarcodeResults = results });
        }
    }

    public class OnDetectedEventArg : EventArgs
    {
        public List<BarcodeResult> BarcodeResults { get; set; }
    }

    public class BarcodeResult
    {
        public string BarcodeType { get; set; }
        public string DisplayValue { get; set; }
    }
}
