// Stands in for the person holding the phone: runs code on the main thread, reads the page shown,
// answers dialogs from a queue and reads what each showed, and feeds scanner barcodes, camera
// detections and NFC cards.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Fennorix.Model;
using GoogleVisionBarCodeScanner;
using Xamarin.Forms;

namespace Fennorix.Host
{
    public class Dialog
    {
        public Dialog(string kind, string title, string message, params string[] buttons)
        {
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons.Where(x => x != null).ToList();
        }

        /// <summary>alert, confirm, prompt, actionsheet or toast.</summary>
        public string Kind { get; }
        public string Title { get; }
        public string Message { get; }
        public List<string> Buttons { get; }
        internal Action<object> Respond;

        public override string ToString() => $"[{Kind}] {Title}: {Message} {string.Join(" | ", Buttons)}".Trim();
    }

    public class UserSide : IUserDialogs
    {
        readonly PhoneHost host;
        readonly List<Dialog> shown = new List<Dialog>();
        readonly Queue<Dialog> waiting = new Queue<Dialog>();
        readonly Queue<object> answers = new Queue<object>();

        /// <summary>When set, a dialog with no queued answer gets the default one (OK or cancel).</summary>
        public bool AutoAnswer;
        public event Action<Dialog> DialogShown;

        public UserSide(PhoneHost host)
        {
            this.host = host;
        }

        public List<Dialog> Shown
        {
            get { lock (shown) return shown.ToList(); }
        }

        public void ClearShown()
        {
            lock (shown) shown.Clear();
        }

        /// <summary>Forgets every dialog shown, waiting or answered in advance.</summary>
        public void Reset()
        {
            lock (shown)
            {
                shown.Clear();
                waiting.Clear();
                answers.Clear();
            }
        }

        public Dialog LastShown(string kind = null) => Shown.LastOrDefault(x => kind == null || x.Kind == kind);

        /// <summary>
        /// Queues the answer to the next confirm (bool), prompt (text, null cancels) or action sheet
        /// (button text, null cancels). Alerts are dismissed without one.
        /// </summary>
        public void Answer(object answer)
        {
            lock (shown) answers.Enqueue(answer);
            Match();
        }

        internal void Show(Dialog dialog)
        {
            lock (shown) shown.Add(dialog);
            DialogShown?.Invoke(dialog);
        }

        internal void Ask(Dialog dialog, Action<object> respond)
        {
            dialog.Respond = respond;
            Show(dialog);
            if (dialog.Kind == "alert")
            {
                host.Main.Post(_ => respond(null), null);
                return;
            }
            lock (shown)
            {
                waiting.Enqueue(dialog);
                if (AutoAnswer && answers.Count == 0)
                    answers.Enqueue(null);
            }
            Match();
        }

        void Match()
        {
            lock (shown)
            {
                while (waiting.Count > 0 && answers.Count > 0)
                {
                    var dialog = waiting.Dequeue();
                    var answer = answers.Dequeue();
                    host.Main.Post(_ => dialog.Respond(answer), null);
                }
            }
        }

        public T Run<T>(Func<T> func)
        {
            T result = default(T);
            host.Main.Send(_ => result = func(), null);
            return result;
        }

        public void Run(Action action) => host.Main.Send(_ => action(), null);

        /// <summary>Starts async work on the main thread and waits for it.</summary>
        public T Await<T>(Func<Task<T>> func, int seconds = 30)
        {
            var task = Run(func);
            if (!task.Wait(TimeSpan.FromSeconds(seconds)))
                throw new TimeoutException();
            return task.Result;
        }

        public void Await(Func<Task> func, int seconds = 30) => Await(async () => { await func(); return true; }, seconds);

        public Page CurrentPage => Run(() => host.TopPage());

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (Run(() => { try { return condition(); } catch { return false; } }))
                    return true;
                Thread.Sleep(50);
            }
            return false;
        }

        public T WaitForPage<T>(int seconds = 15) where T : Page
        {
            WaitFor(() => host.TopPage() is T, seconds);
            return CurrentPage as T;
        }

        public void Tap(View view) => Run(() =>
        {
            foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>())
                tap.SendTapped(view);
        });

        public void Click(Button button) => Run(() => button.SendClicked());

        /// <summary>A hardware scanner reads a barcode.</summary>
        public void Scan(string barcode) => Run(() => App.Scanned(barcode));

        /// <summary>The camera of the Vision page shown detects a barcode.</summary>
        public void Detect(string value) => Run(() =>
            ((CameraView)host.TopPage().FindByName("CameraView")).TriggerOnDetected(new List<BarcodeResult> { new BarcodeResult { BarcodeType = "QRCode", DisplayValue = value } }));

        /// <summary>The user holds an NFC card to the phone.</summary>
        public void PresentCard(NdefRecordModel card) => Run(() =>
        {
            host.Nfc.Card = card;
            App.NFCDetected(card);
        });

        Task<object> Ask(Dialog dialog)
        {
            var answered = new TaskCompletionSource<object>();
            Ask(dialog, x => answered.SetResult(x));
            return answered.Task;
        }

        public void Alert(AlertConfig config) => Ask(new Dialog("alert", config.Title, config.Message, config.OkText));

        public Task AlertAsync(AlertConfig config) => Ask(new Dialog("alert", config.Title, config.Message, config.OkText));

        public async Task<bool> ConfirmAsync(ConfirmConfig config) =>
            await Ask(new Dialog("confirm", config.Title, config.Message, config.OkText, config.CancelText)) as bool? == true;

        public async Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var text = await Ask(new Dialog("prompt", config.Title, config.Message, config.OkText, config.CancelText)) as string;
            return new PromptResult(text != null, text);
        }

        public void ActionSheet(ActionSheetConfig config)
        {
            var dialog = new Dialog("actionsheet", config.Title, null, config.Options.Select(x => x.Key).Concat(new[] { config.Cancel }).ToArray());
            Ask(dialog, x => config.Options.FirstOrDefault(o => o.Key == x as string).Value?.Invoke());
        }

        public void InfoToast(string title, string description, int timeoutMillis) => Show(new Dialog("toast", title, description));
    }
}
