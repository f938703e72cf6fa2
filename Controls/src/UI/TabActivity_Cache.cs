/*
 * Builds the license-expired overlay that TabActivity.LicenseLock starts. It shows server, license
 * name and user from the connection, with Logout and Refresh buttons. Refresh goes through
 * TabActivity.RefreshLicense; on success the window closes, the stored callback runs and the
 * activity's LicenseWindow field is cleared so IsLocked turns false.
 */
using System;
using Android.Graphics;
using System.Collections.Generic;

using Common;
using Controls;
using Inputs;
using Lanlavo.Locale;
using Locale = Lanlavo.Locale;

namespace UI
{
    public partial class TabActivity
    {
        public class LicenseWindowView : TabFrag<LicensePage>
        {
            private TabActivity _Parent;
            LicensePage Page;
            /// <summary>
            /// Read by LicensePage's constructor, so Init must run before the fragment is created.
            /// </summary>
            public Cache.Conn Conn { get; private set; }
            Action Success;

            public void Init(TabActivity parent, Cache.Conn conn, Action success)
            {
                _Parent = parent;
                Conn = conn;
                Success = success;
            }

            public override void OnCreate(Android.OS.Bundle bundle)
            {
                Title = "Locked";
                base.OnCreate(bundle);
                MessageBox.Catch(() => _Content.SetBackground(Setup.Instance.LicenseBackgroundColor));

                Page = new LicensePage(_Parent, this);
                AddPage(Page);
            }

            /// <summary>
            /// Removes the fragment from the activity's FragmentStack, then pops the support back
            /// stack, or finishes the activity when the stack is empty.
            /// </summary>
            public void Close()
            {
                _Parent.FragmentStack.Remove(this);
                if (_Parent.SupportFragmentManager.BackStackEntryCount > 0)
                    _Parent.SupportFragmentManager.PopBackStack();
                else
                    _Parent.Finish();
            }

            public override void OnBackPressed()
            {
                ////No back
            }

            /// <summary>
            /// On success the window closes before the callback runs, and LicenseWindow is cleared
            /// only afterwards, so IsLocked is still true inside the callback. On failure the
            /// overlay stays and an error is shown.
            /// </summary>
            public void RefreshLicense()
            {
                _Parent.RefreshLicense(Conn,
                    () =>
                    {
                        Close();
                        Success?.Invoke();
                        _Parent.LicenseWindow = null;
                    },
                    () =>
                    {
                        MessageBox.Show(Locale.Res.ErrFailedToRefreshLicense);
                    }
                );
            }

            public void Logout()
            {
                string msg = Locale.Res.DlgAbortMsg;

                MessageBox.Ask(Locale.Res.DlgAbort, msg, new string[] { Locale.Res.ButtonCancel, Locale.Res.DlgOK }, i =>
                {
                    // Index 1 is OK; the logout transition is set before the activity finishes.
                    if (i == 1)
                    {
                        DrabelioApplication.SetTransition("_InternalLogout_", "", null, null);
                        _Parent.Finish();
                    }
                });
            }
        }

        /// <summary>
        /// Static layout built once from the connection's values; a spacer with the license image's
        /// height at the bottom balances the image at the top.
        /// </summary>
        public class LicensePage : TabPage
        {
            private LicenseWindowView _Parent;
            static Setup.Image Blank = new Setup.Image("blank.png", null, Setup.Image.PositionType.Center, true, true);

            public LicensePage(TabActivity activity, LicenseWindowView parent)
              : base(activity, parent, "License Window", "", true)
            {
                _Parent = parent;
                SetBackgroundColor(Setup.Color.Clear);
                TopControl.ChildIndent = 8;
                TopControl.ChildSpacing = 1;

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, false));
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Setup.Instance.LicenseImage, 0, true));

                string msg = Locale.Res.LabelLicenseHasExpired;

                GroupBox lic_group = new GroupBox(activity, "");
                lic_group.AddControl(new StaticTextField(activity, new StaticFieldData(msg), false, true));
                lic_group.AddControl(new StaticTextField(activity, new StaticFieldData(parent.Conn.ServerName, Locale.Res.LabelGatewayServer), true, false));
                lic_group.AddControl(new StaticTextField(activity, new StaticFieldData(parent.Conn.LicenseName, Locale.Res.LabelLicenseName), true, false));
                lic_group.AddControl(new StaticTextField(activity, new StaticFieldData(parent.Conn.Username, Locale.Res.LabelUsername), true, false));

                GroupBox row = GroupBox.Row(activity, true);
                row.AddControl(new Controls.Button(activity, new SimpleAction(Locale.Res.ButtonLogout, () => { parent.Logout(); }),
                    Setup.Instance.ButtonHighlightColor, Color.Transparent, Setup.Instance.LicenseButtonFont, Recview.RScript.Button.LabelPosEnum.bottom));
                row.AddControl(new Controls.Button(activity, new SimpleAction(Locale.Res.ButtonRefresh, () => { parent.RefreshLicense(); }),
                    Setup.Instance.LicenseButtonColor, Color.Transparent, Setup.Instance.LicenseButtonFont, Recview.RScript.Button.LabelPosEnum.bottom));
                lic_group.AddControl(row);

                TopControl.AddControl(lic_group);

                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, 1, true));
                TopControl.AddControl(new StaticImageField(activity, new StaticControlData(), Blank, Setup.Instance.LicenseImage.Height, false));
            }
        }
    }
}
