// Stand-in for Android.App Dialog, AlertDialog (with its Builder) and ProgressDialog. A shown dialog
// is kept in Dialog.Open so that the host can show and press it; its window holds real views: the
// title, the message (id android:id/message), the custom view and the buttons.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public partial class Dialog
    {
        // The dialogs on screen, the front one last.
        public static List<Dialog> Open { get; } = new List<Dialog>();
        public static Dialog Front => Open.Count > 0 ? Open[Open.Count - 1] : null;

        private Window window;
        private bool created;

        public Dialog(Context context) { Context = context; }

        public Context Context { get; }
        public Window Window => window ??= new Window(Context);
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public string Title { get; private set; }

        public virtual void SetTitle(string title) { Title = title; OnTitleChanged(); }
        public void SetCancelable(bool flag) { Cancelable = flag; }
        public virtual void SetContentView(View view) => Window.SetContentView(view);
        /// <summary>
        /// Unlike Android, where a dialog that is not yet created (by Show or Create) yields null
        /// here, this stub runs OnCreate on the first lookup, so views are found before the dialog
        /// is shown.
        /// </summary>
        public View FindViewById(int id) { EnsureCreated(); return Window.DecorView.FindViewById(id); }

        internal virtual void OnTitleChanged() { }
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnStop() { }

        private void EnsureCreated()
        {
            if (created) return;
            created = true;
            OnCreate(null);
        }

        public virtual void Show()
        {
            if (IsShowing) return;
            EnsureCreated();
            IsShowing = true;
            Open.Remove(this);
            Open.Add(this);
            OnStart();
        }

        public virtual void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
            Open.Remove(this);
            OnStop();
        }

        /// <summary>
        /// Cancel here only dismisses the dialog. Android first sends the cancel message to an
        /// OnCancelListener, and this stub keeps no such listener.
        /// </summary>
        public virtual void Cancel()
        {
            Dismiss();
        }

        // The back key while the dialog is in front.
        public virtual void OnBackPressed()
        {
            if (Cancelable) Cancel();
        }

        // Closes the dialogs of an activity that goes.
        internal static void CloseAll(Context owner)
        {
            foreach (var d in Open.Where(d => d.Context == owner).ToArray())
            {
                d.IsShowing = false;
                Open.Remove(d);
            }
        }
    }

    public partial class AlertDialog
    {
        private string message;
        private View customView;
        private readonly SortedDictionary<int, (string Text, EventHandler<DialogClickEventArgs> Handler)> buttonDefs =
            new SortedDictionary<int, (string, EventHandler<DialogClickEventArgs>)>(Comparer<int>.Create((a, b) => Order(a).CompareTo(Order(b))));
        private readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        private TextView titleView, messageView;
        private LinearLayout panel;

        // The button bar's order on screen: neutral, negative, positive.
        private static int Order(int which) => which == (int)DialogButtonType.Neutral ? 0 : which == (int)DialogButtonType.Negative ? 1 : 2;

        public AlertDialog(Context context) : base(context) { }

        public string Message => message;

        public void SetMessage(string message)
        {
            this.message = message;
            if (messageView != null)
            {
                messageView.Text = message;
                messageView.Visibility = string.IsNullOrEmpty(message) ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        public void SetView(View view) { customView = view; }

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            buttonDefs[whichButton] = (text, handler);
        }

        // The one-argument form is the positive button.
        public void SetButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton((int)DialogButtonType.Positive, text, handler);

        internal override void OnTitleChanged()
        {
            if (titleView != null)
            {
                titleView.Text = Title;
                titleView.Visibility = string.IsNullOrEmpty(Title) ? ViewStates.Gone : ViewStates.Visible;
            }
        }

        // The button the dialog shows for DialogButtonType which, once shown; null if it has none.
        public Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out var b) ? b : null;

        // The dialog's layout: title, message, custom view, then the button bar.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            panel = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            titleView = new TextView(Context) { Id = TitleId };
            panel.AddView(titleView);
            OnTitleChanged();
            messageView = new TextView(Context) { Id = Android.Resource.Id.Message };
            panel.AddView(messageView);
            SetMessage(message);
            BuildContent(panel);
            if (customView != null)
            {
                (customView.Parent as ViewGroup)?.RemoveView(customView);
                panel.AddView(customView);
            }
            if (buttonDefs.Count > 0)
            {
                var bar = new LinearLayout(Context) { Orientation = Orientation.Horizontal };
                foreach (var kv in buttonDefs)
                {
                    var b = new DialogButton(Context, this, kv.Key, kv.Value.Handler) { Text = kv.Value.Text };
                    buttons[kv.Key] = b;
                    bar.AddView(b);
                }
                panel.AddView(bar);
            }
            SetContentView(panel);
        }

        // The content a subclass puts under the message (a picker).
        internal virtual void BuildContent(LinearLayout panel) { }

        private const int TitleId = 16908310;

        // A button of the bar: its handler, then the dialog closes; a Click handler that the app
        // sets takes its place (as setting a click listener replaces the dialog's own).
        private sealed class DialogButton : Button
        {
            private readonly AlertDialog dialog;
            private readonly int which;
            private readonly EventHandler<DialogClickEventArgs> handler;
            public DialogButton(Context context, AlertDialog dialog, int which, EventHandler<DialogClickEventArgs> handler) : base(context)
            {
                this.dialog = dialog; this.which = which; this.handler = handler;
            }
            public override bool PerformClick()
            {
                if (HasOnClickListeners) return base.PerformClick();
                handler?.Invoke(dialog, new DialogClickEventArgs(which));
                dialog.Dismiss();
                return true;
            }
        }

        public partial class Builder : Java.Lang.Object
        {
            private readonly Context context;
            private string title, message;
            private bool cancelable = true;
            private View view;
            private readonly List<(int Which, string Text, EventHandler<DialogClickEventArgs> Handler)> buttons = new List<(int, string, EventHandler<DialogClickEventArgs>)>();

            public Builder(Context context) { this.context = context; }

            public Builder SetTitle(string title) { this.title = title; return this; }
            public Builder SetMessage(string message) { this.message = message; return this; }
            public Builder SetCancelable(bool cancelable) { this.cancelable = cancelable; return this; }
            public Builder SetView(View view) { this.view = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons.Add(((int)DialogButtonType.Positive, text, handler)); return this; }
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons.Add(((int)DialogButtonType.Negative, text, handler)); return this; }
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) { buttons.Add(((int)DialogButtonType.Neutral, text, handler)); return this; }

            public AlertDialog Create()
            {
                var d = new AlertDialog(context);
                d.SetTitle(title);
                d.SetMessage(message);
                d.SetCancelable(cancelable);
                if (view != null) d.SetView(view);
                foreach (var b in buttons) d.SetButton(b.Which, b.Text, b.Handler);
                return d;
            }

            public AlertDialog Show()
            {
                var d = Create();
                d.Show();
                return d;
            }
        }
    }

    public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

    public partial class ProgressDialog : AlertDialog
    {
        private int progress, max = 100;

        public ProgressDialog(Context context) : base(context) { }

        public ProgressDialogStyle Style { get; private set; }
        public void SetProgressStyle(ProgressDialogStyle style) { Style = style; }

        /// <summary>
        /// Progress, Max and Style are only stored. This stub puts no spinner or progress bar in
        /// the window, unlike Android, where setting progress updates the bar on screen.
        /// </summary>
        public int Progress { get => progress; set => progress = value; }
        public int Max { get => max; set => max = value; }
    }
}
