/*
 * Shows modal alert dialogs and toasts, and plays queued notification sounds, all through static
 * helpers. Every Msg overload ends in the context-taking Msg. That method builds an AlertDialog
 * with up to three buttons and posts its creation to the current activity's Top view. It then
 * attaches its own click handling, so an optional EditText can keep the dialog open until it is
 * filled. Show, Ask and AskWithText adapt simpler delegates, exceptions and option lists onto Msg,
 * and Catch turns a thrown exception into a dialog. PlayTone resolves a raw resource and plays it
 * through PlayRes, and Pending, PlayingSound and Player are shared under a lock on Pending so
 * queued tones play one after another until PlayReset clears them.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Media;
using Android.OS;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Common;
using Functions;
using ME.Drakeet.Support.Toast;
using Lanlavo.Locale;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static Common.ExceptionExtensions;
using static Global.Constants;
using static Lanlavo.Locale.ResStringExtensions;
using static UI.ViewExtensions;
using Environment = System.Environment;


namespace UI
{
    public static class MessageBox
    {
        /// <summary>
        /// Most recently started MediaPlayer. PlayRes sets it and clears it on completion or error
        /// only if it still refers to that same instance, and PlayReset stops and releases whatever
        /// it holds.
        /// </summary>
        static MediaPlayer Player = null;
        /// <summary>
        /// True while a chain of tones started by PlayTone without a done callback is running; it
        /// is read and written only inside lock (Pending).
        /// </summary>
        static bool PlayingSound = false;
        /// <summary>
        /// Resource ids waiting for the current queued tone to finish, taken oldest first. The list
        /// also serves as the lock object guarding itself and PlayingSound.
        /// </summary>
        static List<int> Pending = new List<int>();

        public static void Msg(string title, string body)
        {
            Msg(null, title, body, Res.DlgOK, null, false, null, null, false, null, null, false);
        }
        public static void Msg(string title, string body, EventHandler<DialogClickEventArgs> action1)
        {
            Msg(null, title, body, Res.DlgOK, action1, false, null, null, false, null, null, false);
        }
        /// <summary>
        /// Adds a Cancel button in the neutral slot, so OK fires action1 and Cancel fires action2.
        /// </summary>
        public static void Msg(string title, string body, EventHandler<DialogClickEventArgs> action1, EventHandler<DialogClickEventArgs> action2)
        {
            Msg(null, title, body, Res.DlgOK, action1, false, Res.ButtonCancel, action2, false, null, null, false);
        }
        /// <summary>
        /// Body-only variants pass a null title, which the full overload skips, so no title is set.
        /// </summary>
        public static void Msg(string body)
        {
            Msg(null, null, body, Res.DlgOK, null, false, null, null, false, null, null, false);
        }
        public static void Msg(string body, EventHandler<DialogClickEventArgs> action1)
        {
            Msg(null, null, body, Res.DlgOK, action1, false, null, null, false, null, null, false);
        }
        public static void Msg(string body, EventHandler<DialogClickEventArgs> action1, EventHandler<DialogClickEventArgs> action2)
        {
            Msg(null, null, body, Res.DlgOK, action1, false, Res.ButtonCancel, action2, false, null, null, false);
        }
        /// <summary>
        /// Custom labels: button1 goes to the negative slot and button2 to the neutral slot.
        /// </summary>
        public static void Msg(string title, string body, string button1, EventHandler<DialogClickEventArgs> action1)
        {
            Msg(null, title, body, button1, action1, false, null, null, false, null, null, false);
        }
        public static void Msg(string title, string body, string button1, EventHandler<DialogClickEventArgs> action1, string button2, EventHandler<DialogClickEventArgs> action2)
        {
            Msg(null, title, body, button1, action1, false, button2, action2, false, null, null, false);
        }

        /// <summary>
        /// Same as the context overload, but always resolves the context from the current activity.
        /// </summary>
        public static void Msg(string title, string body, string button1, EventHandler<DialogClickEventArgs> action1, bool input1Required, string button2, EventHandler<DialogClickEventArgs> action2, bool input2Required, string button3, EventHandler<DialogClickEventArgs> action3, bool input3Required, View content_view = null)
        {
            Msg(null, title, body, button1, action1, input1Required, button2, action2, input2Required, button3, action3, input3Required, content_view);
        }

        /// <summary>
        /// Buttons map by position: button1 to negative, button2 to neutral and button3 to
        /// positive, and a null or empty label leaves that slot out. Setup errors are written to
        /// the console and not rethrown.
        /// </summary>
        public static void Msg(Context context, string title, string body, string button1, EventHandler<DialogClickEventArgs> action1, bool input1Required, string button2, EventHandler<DialogClickEventArgs> action2, bool input2Required, string button3, EventHandler<DialogClickEventArgs> action3, bool input3Required, View content_view = null)
        {
            try
            {
                // A null context falls back to the current activity; if that is also null, the
                // exception below is caught and only logged.
                if (context == null)
                    context = DrabelioActivity.CurrentActivity;

                if (context == null)
                    throw new Exception("Valid context not found");

                var builder = new AlertDialog.Builder(context);

                if (!string.IsNullOrEmpty(title))
                    builder.SetTitle(title);
                if (!string.IsNullOrEmpty(body))
                    builder.SetMessage(body);
                // Not cancelable, so back presses and outside taps do not close it; only the
                // button handlers attached later dismiss it.
                builder.SetCancelable(false);

                if (content_view != null)
                    builder.SetView(content_view);

                // Used as the field name in the required-input toast; an EditText without a hint
                // formats as an empty name.
                string hintText = content_view is EditText ? ((EditText)content_view).Hint : "Input";
                string inputRequiredFormat = "'{0}' is reuired to use the '{1}' button.";
                // Buttons are registered with null listeners only so the builder creates them. The
                // real handlers are attached after Show, which lets a handler return early without
                // the dialog closing by itself.
                if (!string.IsNullOrEmpty(button1))
                    builder.SetNegativeButton(button1, (EventHandler<DialogClickEventArgs>)null);
                if (!string.IsNullOrEmpty(button2))
                    builder.SetNeutralButton(button2, (EventHandler<DialogClickEventArgs>)null);
                if (!string.IsNullOrEmpty(button3))
                    builder.SetPositiveButton(button3, (EventHandler<DialogClickEventArgs>)null);


                // Creation and showing are deferred to the UI thread through the Top view's queue;
                // failures inside are logged by the inner catch, not the outer one.
                DrabelioActivity.CurrentActivity.Top.Post(delegate
                {
                    try
                    {
                        var dialog = builder.Create();
                        // The builder is disposed once the dialog exists, because nothing uses it
                        // after Create.
                        builder.Dispose();
                        dialog.Show();
                        // GetButton returns buttons only after Show, and null for slots whose
                        // label was empty, hence the null checks.
                        var btnNegative = dialog.GetButton((int)DialogButtonType.Negative);
                        if (btnNegative != null)
                            btnNegative.Click += (sender, args) =>
                            {
                                // With input required and an empty EditText, a toast built from
                                // hintText and button1 appears and the dialog stays open.
                                if (input1Required && content_view is EditText && ((EditText)content_view).Text.Length <= 0)
                                {
                                    Toast(string.Format(inputRequiredFormat, hintText, button1));
                                    return;
                                }
                                // The keyboard is hidden before dismissing so it does not linger.
                                // The callback runs after dismissal and receives the button type
                                // as its Which value.
                                if (content_view is EditText) HideKeyboard((EditText)content_view);
                                dialog.Dismiss();
                                action1?.Invoke(sender, new DialogClickEventArgs((int)DialogButtonType.Negative));
                            };
                        var btnNeutral = dialog.GetButton((int)DialogButtonType.Neutral);
                        if (btnNeutral != null)
                            btnNeutral.Click += (sender, args) =>
                            {
                                if (input2Required && content_view is EditText && ((EditText)content_view).Text.Length <= 0)
                                {
                                    Toast(string.Format(inputRequiredFormat, hintText, button2));
                                    return;
                                }
                                if (content_view is EditText) HideKeyboard((EditText)content_view);
                                dialog.Dismiss();
                                action2?.Invoke(sender, new DialogClickEventArgs((int)DialogButtonType.Neutral));
                            };
                        var btnPositive = dialog.GetButton((int)DialogButtonType.Positive);
                        if (btnPositive != null)
                            btnPositive.Click += (sender, args) =>
                            {
                                if (input3Required && content_view is EditText && ((EditText)content_view).Text.Length <= 0)
                                {
                                    Toast(string.Format(inputRequiredFormat, hintText, button3));
                                    return;
                                }
                                if (content_view is EditText) HideKeyboard((EditText)content_view);
                                dialog.Dismiss();
                                action3?.Invoke(sender, new DialogClickEventArgs((int)DialogButtonType.Positive));
                            };
                        // An EditText content view gets focus and the soft keyboard as soon as the
                        // dialog appears.
                        if (content_view is EditText)
                            ShowKeyboard((EditText)content_view);
                    }
                    catch (Exception ex)
                    {
                        System.Console.WriteLine(ex.GetMessage());
                    }
                });
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("**** Error creating MessageBox");
                System.Console.WriteLine(ex.GetMessage());
            }
        }

        /// <summary>
        /// Focuses the field, then opens the soft keyboard through ToggleSoftInput with the Forced
        /// flag, looking up the service from the current activity.
        /// </summary>
        public static void ShowKeyboard(EditText userInput)
        {
            userInput.RequestFocus();
            InputMethodManager imm = (InputMethodManager)DrabelioActivity.CurrentActivity.GetSystemService(Context.InputMethodService);
            imm.ToggleSoftInput(ShowFlags.Forced, HideSoftInputFlags.None);
        }

        /// <summary>
        /// Hides the keyboard attached to the field's window token; the current activity supplies
        /// the service.
        /// </summary>
        public static void HideKeyboard(EditText userInput)
        {
            InputMethodManager imm = (InputMethodManager)DrabelioActivity.CurrentActivity.GetSystemService(Context.InputMethodService);
            imm.HideSoftInputFromWindow(userInput.WindowToken, HideSoftInputFlags.None);
        }

        public delegate void SimpleDelegate();
        /// <summary>
        /// Adapts a parameterless callback to the OK button's click handler; with no action the
        /// dialog just closes.
        /// </summary>
        public static void Show(string title, string body, SimpleDelegate action)
        {
            if (action != null)
                Msg(title, body, (s, e) => action());
            else
                Msg(title, body);
        }
        public static void Show(string title, string body)
        {
            Show(title, body, null);
        }

        /// <summary>
        /// Lengths above 2 map to ToastLength.Long, and everything else, including the default of
        /// 2, maps to Short. The toast is posted to the Top view and uses the application context.
        /// </summary>
        public static void Toast(string msg, float toastLength = 2f)
        {
            DrabelioActivity.CurrentActivity.Top.Post(delegate
            {
                try
                {
                    ToastCompat.MakeText(Application.Context, msg, toastLength > 2f ? ToastLength.Long : ToastLength.Short).Show();
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine(ex.GetMessage());
                }
            });
        }

        /// <summary>
        /// Msg skips the empty title, so these overloads show only the body.
        /// </summary>
        public static void Show(string body, SimpleDelegate action)
        {
            Show("", body, action);
        }
        public static void Show(string body)
        {
            Show("", body, null);
        }

        /// <summary>
        /// The main message becomes the title and the detail becomes the body, with a non-empty
        /// suffix message appended after a CRLF. For example, detail "x" and suffix "y" give
        /// "x\r\ny". If no body results, the main message is shown as the body with no title.
        /// </summary>
        public static void Show(Exception ex, Exception suffix, SimpleDelegate action)
        {
            string title = ex.GetMainMessage();
            string body = ex.GetDetailMessage();
            if (suffix != null)
            {
                var suffixMessage = suffix.GetMessage();
                if (!string.IsNullOrEmpty(suffixMessage))
                {
                    if (body == null) body = "";
                    if (body.Length > 0) body += "\r\n";
                    body += suffixMessage;
                }
            }
            if (string.IsNullOrEmpty(body))
                Show("", title, action);
            else
                Show(title, body, action);
        }
        public static void Show(Exception ex, SimpleDelegate action)
        {
            string title = ex.GetMainMessage();
            string body = ex.GetDetailMessage();
            if (string.IsNullOrEmpty(body))
                Show("", title, action);
            else
                Show(title, body, action);
        }
        public static void Show(Exception ex)
        {
            Show(ex, null);
        }
        /// <summary>
        /// Shows the caller's title with the exception message as the body and no callback.
        /// </summary>
        public static void Show(string title, Exception ex)
        {
            Show(title, ex.GetMessage(), null);
        }

        /// <summary>
        /// Looks up filename as a raw resource of the app package. When that returns 0, it retries
        /// without the extension ("beep.mp3", then "beep"), and an unresolved name throws. With a
        /// done callback the tone plays at once, outside the queue. Without one, it starts if no
        /// queued tone is playing and is otherwise appended to Pending.
        /// </summary>
        public static void PlayTone(string filename, Action done = null)
        {
            int id = Application.Context.Resources.GetIdentifier(filename, "raw", Application.Context.PackageName);
            if (id == 0)
            {
                var baseName = Path.GetFileNameWithoutExtension(filename);
                if (!baseName.Equals(filename, StringComparison.OrdinalIgnoreCase))
                    id = Application.Context.Resources.GetIdentifier(baseName, "raw", Application.Context.PackageName);
            }
            if (id != 0)
            {
                lock (Pending)
                {
                    if (done != null)
                    {
                        PlayRes(id, done);
                    }
                    else
                    {
                        if (!PlayingSound)
                        {
                            PlayingSound = true;
                            PlayRes(id, PlayDone);
                        }
                        else
                            Pending.Add(id);
                    }
                }
            }
            else
                throw new Exception(Res.ErrSound0NotFound.Fmt(filename));
        }

        /// <summary>
        /// Plays the raw resource named beep through the queue.
        /// </summary>
        public static void PlayTone()
        {
            PlayTone("beep");
        }

        /// <summary>
        /// Returns without playing or calling done when there is no current activity. Otherwise
        /// each call builds its own MediaPlayer on the notification stream, reading the resource's
        /// file descriptor range and preparing synchronously before starting.
        /// </summary>
        static void PlayRes(int res_id, Action done)
        {
            var activity = DrabelioActivity.CurrentActivity;
            if (activity == null) return;

            activity.BeginSafeInvoke(() =>
            {
                AssetFileDescriptor afd = Application.Context.Resources.OpenRawResourceFd(res_id);
                // create the media player and start playing the sound
                Player = new MediaPlayer();
                // current captures this instance, so the handlers release the right player even
                // after Player is reassigned by a later call.
                var current = Player;
                // released stops Completion and Error from releasing the same player twice; done
                // is invoked after the release.
                bool released = false;
                Player.Reset();
                Player.SetAudioStreamType(Android.Media.Stream.Notification);
                Player.SetDataSource(afd.FileDescriptor, afd.StartOffset, afd.DeclaredLength);
                Player.Prepare();
                Player.Looping = false;
                Player.Completion += (sender, e) =>
                {
                    if (!released)
                    {
                        released = true;
                        current.Release();
                        current.Dispose();
                        // Player is cleared only if no newer sound has replaced it.
                        if (Player == current) Player = null;
                    }
                    done?.Invoke();
                };
                Player.Error += (sender, e) =>
                {
                    if (!released)
                    {
                        released = true;
                        current.Release();
                        current.Dispose();
                        if (Player == current) Player = null;
                    }
                    done?.Invoke();
                };
                Player.Start();
            });
        }

        /// <summary>
        /// Completion callback for queued tones. It starts the oldest pending id with itself as the
        /// callback, or marks the queue idle when nothing is left, so queued tones play one at a
        /// time in request order.
        /// </summary>
        static void PlayDone()
        {
            lock (Pending)
            {
                if (Pending.Count > 0)
                {
                    var next = Pending[0];
                    Pending.RemoveAt(0);
                    PlayRes(next, PlayDone);
                }
                else
                    PlayingSound = false;
            }
        }

        /// <summary>
        /// Drops all queued ids, marks the queue idle, and stops and releases the current player,
        /// all under the same lock PlayTone and PlayDone use.
        /// </summary>
        public static void PlayReset()
        { 
            lock (Pending)
            {
                Pending.Clear();
                PlayingSound = false;
                if (Player != null)
                {
                    Player.Stop();
                    Player.Release();
                    Player.Dispose();
                    Player = null;
                }
            }
        }

        /// <summary>
        /// Runs d; on an exception it shows the exception as a dialog and then runs cleanup, so
        /// cleanup runs only on failure. Because the dialog is posted, cleanup executes before the
        /// dialog appears.
        /// </summary>
        public static void Catch(SimpleDelegate d, SimpleDelegate cleanup)
        {
            try
            {
                d();
            }
            catch (Exception ex)
            {
                Show(ex, null);
                if (cleanup != null)
                    cleanup();
            }
        }
        public static void Catch(SimpleDelegate d)
        {
            Catch(d, null);
        }

        public delegate void AskDelegate(int button);
        /// <summary>
        /// Maps one to three option labels onto the negative, neutral and positive slots in order.
        /// It calls func with the zero-based option index, wrapped in Catch so an exception from
        /// func shows as a dialog. Null, empty or more than three options throw.
        /// </summary>
        public static void Ask(string title, string body, string[] options, AskDelegate func, View content_view = null)
        {
            const int BUTTONS = 3;
            if (options == null || options.Length == 0 || options.Length > BUTTONS)
                throw new Exception("Only " + BUTTONS + " options allowed for MessageBox.Ask (" + string.Join(",", options ?? new string[0]) + ")");

            Msg(title, body, options.Length >= 1 ? options[0] : null, (s, e) => { Catch(() => func(0)); }, false,
                options.Length >= 2 ? options[1] : null, (s, e) => { Catch(() => func(1)); }, false,
                options.Length >= 3 ? options[2] : null, (s, e) => { Catch(() => func(2)); }, false,
                content_view);
        }

        public delegate void AskWithTextDelegate(int button, string text);
        /// <summary>
        /// Like Ask, but adds an EditText hinted with userInputLabel. Each answer's
        /// UserInputRequired flag makes its button refuse an empty field, and func receives the
        /// button index and the typed text.
        /// </summary>
        public static void AskWithText(string title, string body, List<AskUser.AnswerNode> answers, string userInputLabel, AskWithTextDelegate func)
        {
            const int BUTTONS = 3;
            if (answers == null || answers.Count == 0 || answers.Count > BUTTONS)
                throw new Exception("Only " + BUTTONS + " options allowed for MessageBox.AskWithText (" + string.Join(",", answers.Select(n => n.Answer).ToArray()) + ")");

            // The field is created on the application context and passed as the content view, so
            // Msg handles its keyboard and required-input checks.
            EditText userInput = new EditText(Application.Context) { Hint = userInputLabel };

            Msg(title, body, answers.Count >= 1 ? answers[0].Answer : null, (s, e) => { Catch(() => func(0, userInput.Text)); }, answers.Count >= 1 ? answers[0].UserInputRequired : false,
                    answers.Count >= 2 ? answers[1].Answer : null, (s, e) => { Catch(() => func(1, userInput.Text)); }, answers.Count >= 2 ? answers[1].UserInputRequired : false,
                    answers.Count >= 3 ? answers[2].Answer : null, (s, e) => { Catch(() => func(2, userInput.Text)); }, answers.Count >= 3 ? answers[2].UserInputRequired : false,
                    userInput);
        }
    }
}
