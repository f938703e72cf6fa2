/*
 * Base Android fragment for the app's screens: subclasses supply the view through Top, menu
 * actions through Menu, and override the empty hooks for barcode, NFC, scanner, refresh and
 * transition events. The lifecycle overrides keep the static CurrentFragment pointing at the
 * started fragment. They forward each lifecycle step to the registered IFragNotify listeners after
 * the base call. On resume they ask the activity to handle a pending push message, or else run the
 * transition check. Options menu item ids are each entry's index plus MenuIdOffset, which lets
 * OnOptionsItemSelected map a selected id back to its entry in Menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Common;

namespace UI
{
    public class DrabelioFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Listeners registered with AddNotify get these calls after the fragment's own base
        /// lifecycle call, each one invoked separately through MessageBox.Catch.
        /// </summary>
        public interface IFragNotify
        {
            // Fragment notify
            void OnStart();
            void OnResume();
            void OnPause();
            void OnStop();
        }

        /// <summary>
        /// ResetTitle re-applies this to the activity in every OnStart, so a title set through
        /// SetTitle returns whenever the fragment is shown again.
        /// </summary>
        public string Title = "";
        public string WindowName { get; protected set; }
        public string WindowSubname { get; protected set; }

        /// <summary>
        /// Casts the host activity, so a fragment hosted by any other activity type throws
        /// InvalidCastException here.
        /// </summary>
        public DrabelioActivity Activity { get { return (DrabelioActivity)base.Activity; } }

        public ActionBar ActionBar
        {
            get{ return Activity.ActionBar; }
        }

        public TaskManager Manager
        {
            get { return DrabelioActivity._Manager; }
        }

        /// <summary>
        /// Entries are added to the options menu in list order with id index + MenuIdOffset; with
        /// three entries and offset 100 the ids are 100, 101 and 102.
        /// </summary>
        protected List<MenuItem> Menu = new List<MenuItem>();
        protected int MenuIdOffset = 100;
        /// <summary>
        /// Number of megabytes to allocate in OnCreate; zero or less skips the allocation, and it
        /// must stay below 2048 so that MBRequired * 1024 * 1024 fits an int.
        /// </summary>
        protected int MBRequired;
        /// <summary>
        /// When true, OnStart leaves CurrentFragment unchanged.
        /// </summary>
        protected bool IsAborting;

        /// <summary>
        /// OnCreateView returns this as-is, so a subclass must build it before the fragment's view
        /// is created.
        /// </summary>
        public View Top;

        public static DrabelioFragment CurrentFragment { get; private set; }

        public virtual void Cleanup()
        {
        }

        public virtual void Refresh(bool sync = false)
        {
        }

        #region Notification

        private List<IFragNotify> Notifiers = new List<IFragNotify>();

        public void AddNotify(IFragNotify notify)
        {
            Notifiers.Add(notify);
        }

        public void RemoveNotify(IFragNotify notify)
        {
            Notifiers.Remove(notify);
        }

        #endregion

        #region Lifecycle

        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            if (MBRequired > 0)
            {
                // Allocates MBRequired * 1024 * 1024 chars of two bytes each, e.g. 8 gives
                // 8,388,608 chars; the array goes out of scope before GC.Collect runs.
                char[] buffer = new char[MBRequired * 1024 * 1024];
                buffer[0] = '0'; // force does not allocate memory
            }
            GC.Collect();
            base.OnCreate(savedInstanceState);
            // Required for Android to call OnCreateOptionsMenu and OnOptionsItemSelected on this
            // fragment.
            HasOptionsMenu = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return Top;
        }

        public override void OnStart()
        {
            if (!IsAborting)
            {
                CurrentFragment = this;
            }
            ResetTitle();

            base.OnStart();

            foreach (var notify in Notifiers)
            {
                MessageBox.Catch(delegate () { notify.OnStart(); });
            }
        }

        public override void OnResume()
        {
            base.OnResume();

            GC.Collect();
            Console.WriteLine("Memory = " + GC.GetTotalMemory(false) / 1024 + "K");

            // 여러차례 resume 되더라도 마지막 fragment를 기준으로 요청
            DrabelioActivity.CurrentActivity.FragmentResumed(this);

            // The transition check runs only when CheckForPushMessage returns false.
            if (!Activity.CheckForPushMessage())
            {
                CheckTransition();
            }

            foreach (var notify in Notifiers)
            {
                MessageBox.Catch(delegate () { notify.OnResume(); });
            }
        }

        public override void OnPause()
        {
            base.OnPause();

            foreach (var notify in Notifiers)
            {
                MessageBox.Catch(delegate () { notify.OnPause(); });
            }
        }

        public override void OnStop()
        {
            // Cleared only if no other fragment has taken CurrentFragment since this one started,
            // so a newer fragment that already started keeps it.
            if (CurrentFragment == this)
            {
                CurrentFragment = null;
            }
            base.OnStop();

            foreach (var notify in Notifiers)
            {
                MessageBox.Catch(delegate () { notify.OnStop(); });
            }

            // Runs after every listener's OnStop.
            MessageBox.PlayReset();
        }

        public override void OnDestroy()
        {
            Cleanup();
            base.OnDestroy();
        }

        public virtual void OnBackPressed()
        {
            Activity.StopFragment(this);
        }

        public void StartFragment(DrabelioFragment frag)
        {
            // Proceeds when the stack is null or empty; otherwise only the fragment on top of the
            // activity's FragmentStack may start another, and a refused frag is disposed.
            if (Activity.FragmentStack != null && Activity.FragmentStack.Count > 0 && Activity.FragmentStack.Last() != this)
            {
                Console.WriteLine("*** Abort fragment start since I'm no longer the active fragment");
                frag.Dispose();
                return;
            }
            Activity.StartFragment(frag, 0);
        }

        public virtual void SetTitle(string title)
        {
            Title = title;
            Activity.SetTitle(title);
        }

        public virtual void ResetTitle()
        {
            Activity.SetTitle(Title);
        }

        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
            // In the Listview activity, restores edit mode from the current tab of the top window
            // when that window is a Listview or Recview window with a non-null current tab.
            if (Activity is global::Listview.Activity)
            {
                var win = Activity.FragmentStack.LastOrDefault();
                if (win is Listview.Window)
                {
                    var tab = ((Listview.Window)win).Current;
                    if (tab != null) DrabelioActivity.RestoreEditMode(Activity, tab);
                }
                else if (win is Recview.Window)
                {
                    var tab = ((Recview.Window)win).Current;
                    if (tab != null) DrabelioActivity.RestoreEditMode(Activity, tab);
                }
            }

            int n = Menu.Count;
            for (int i = 0; i < n; i++)
            {
                Activity.AddMenuItem(menu, Menu[i], i + MenuIdOffset);
            }
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            // Ids in the range MenuIdOffset to MenuIdOffset + Menu.Count - 1 map back to Menu
            // entries; e.g. id 101 with offset 100 invokes Menu[1], and the Home (up) button acts
            // like back.
            if (item.ItemId >= MenuIdOffset && item.ItemId < Menu.Count + MenuIdOffset)
            {
                Menu[item.ItemId - MenuIdOffset].Invoke(this);
            }
            else if (item.ItemId == Android.Resource.Id.Home)
            {
                Activity.OnBackPressed();
            }
            else
            {
                return base.OnContextItemSelected(item);
            }
            return true;
        }

        #endregion

        #region barcode scan

        public virtual void BarcodeScan(string barcode, bool drop_keyboard)
        {
        }

        public virtual void MultiScan(string[] barcodes)
        {
            // Only the first barcode is handled, with drop_keyboard true; a null or empty array
            // does nothing.
            if (barcodes != null && barcodes.Length > 0)
            {
                BarcodeScan(barcodes[0], true);
            }
        }

        public virtual void DropKeyboard()
        {
        }

        #endregion

        #region NFC

        public virtual void OnNfcText(StringMap valuemap)
        {
            // Only the value under the "#" key is used, passed on with drop_keyboard false; a null
            // or empty value is ignored.
            string barcode = valuemap["#"];
            if (!string.IsNullOrEmpty(barcode))
            {
                BarcodeScan(barcode, false);
            }
        }

        #endregion

        #region Scanner status

        public virtual void ScannerStateChanged()
        {
        }

        #endregion

        #region Transition

        public virtual void CheckTransition()
        {
            Console.WriteLine(WindowName + "-" + WindowSubname + ": CheckTransition");
            if (DrabelioApplication.HasTransition)
            {
                MakeTransition();
            }
        }

        public virtual void MakeTransition()
        {
            // An override that skips this base call leaves ClearTransition uncalled.
            DrabelioApplication.ClearTransition();
        }

        #endregion

    }
}
