// Stands in for Acr.UserDialogs: the app's dialogs. The host sets Instance, whose dialogs go to
// its user side and return the user's answer.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public static class UserDialogs
    {
        public static IUserDialogs Instance { get; set; }
    }

    public interface IUserDialogs
    {
        void Alert(AlertConfig config);
        Task AlertAsync(AlertConfig config);
        Task<bool> ConfirmAsync(ConfirmConfig config);
        Task<PromptResult> PromptAsync(PromptConfig config);
        void ActionSheet(ActionSheetConfig config);
        void InfoToast(string title, string description, int timeoutMillis);
    }

    public class AlertConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// OkText starts null in this stub, while Acr.UserDialogs starts it from the settable
        /// DefaultOkText of "Ok".
        /// </summary>
        public string OkText { get; set; }
    }

    public class ConfirmConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
    }

    public class PromptConfig
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Text { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }
        public bool IsCancellable { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text)
        {
            Ok = ok;
            Text = text;
        }

        public bool Ok { get; }
        public string Text { get; }
    }

    public class ActionSheetConfig
    {
        public string Title { get; private set; }
        public string Cancel { get; private set; }
        public List<KeyValuePair<string, Action>> Options { get; } = new List<KeyValuePair<string, Action>>();

        public ActionSheetConfig SetTitle(string title)
        {
            Title = title;
            return this;
        }

        public ActionSheetConfig SetCancel(string text)
        {
            Cancel = text;
            return this;
        }

        public ActionSheetConfig Add(string text, Action action)
        {
            Options.Add(new KeyValuePair<string, Action>(text, action));
            return this;
        }
    }
}
