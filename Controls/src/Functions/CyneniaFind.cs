/*
 * Searches for a tag with the Cynenia scanner and gives on-screen and audible feedback on signal
 * strength. Execute resolves the tag text, starts the scanner's FindTag with Callback, and
 * launches MonitorRssi as a background task. Callback stores each reported RSSI in a field;
 * MonitorRssi displays it once a second and SoundDone uses it to space out repeated tones. Done is
 * shared by all three: MonitorRssi sets it when it ends, which stops the tone chain and becomes
 * the value Callback returns to the scanner.
 */
using System;
using XmlLib;
using Common;
using Cache;
using UI;
using Lanlavo.Locale;
using System.Threading.Tasks;

namespace Functions
{
    public class CyneniaFind: FunctionBase
    {
        private string TagFormat;
        private string Tag;
        private string Soundname;
        private int Timeout;
        private int RssiLow;
        private int RssiHigh;
        private int LowDelay;
        private int Rssi;
        private bool Done;
        protected Task ScannerTask;

        private const int DefaultRssiLow = -80;
        private const int DefaultRssiHigh = -50;
        private const int DefaultTimeout = 60; // 60 seconds
        private const int DefaultLowDelay = 2000; // 2 seconds

        public CyneniaFind(XmlNode xml, Recview.RScript.RecviewObj control, Recview.RScript recview, Listview.LScript.ListviewObj listview_obj, Listview.LScript listview)
            : base(xml, control, recview, listview_obj, listview)
        {
            TagFormat = xml["tag"];
            Soundname = xml.Str("sound", "beep.mp3");
            Timeout = xml.Int("timeout", DefaultTimeout);
            RssiLow = xml.Int("rssilow", DefaultRssiLow);
            RssiHigh = xml.Int("rssihigh", DefaultRssiHigh);
            LowDelay = xml.Int("lowdelay", DefaultLowDelay);
            // An inverted range is replaced by one 30 below the high value, e.g. rssilow -20 with
            // rssihigh -40 gives RssiLow -70.
            if (RssiLow > RssiHigh)
                RssiLow = RssiHigh - 30;
            if (LowDelay <= 0)
                LowDelay = DefaultLowDelay;
            if (Timeout <= 0)
                Timeout = DefaultTimeout;
        }
       
        public override void Execute(Recordset rset, IRecord rec, Recordset other_set, IRecord other_rec)
        {
            try
            {
                Conn conn = null;
                if (Recview != null)
                    conn = Recview.Conn;
                else if (rset != null)
                    conn = rset.Table.Conn;
                else if (other_set != null)
                    conn = other_set.Table.Conn;
                if (other_rec == null)
                    other_rec = rec;
                Record cur_rec = other_rec != null ? other_rec.GetRecord() : null;

                Tag = TagFormat;
                if (cur_rec != null)
                    Tag = cur_rec.InsertValues(Tag, true, false, false);
                if (conn != null)
                    Tag = conn.ConvertSpecial(null, Tag, false); // convert special characters

                if (Scanner.Cynenia.Instance == null)
                    throw new Exception("Cynenia scanner not initialized");
                if (string.IsNullOrEmpty(Tag))
                    throw new Exception("Tag value is blank");

                // Rssi and Done are reset on each run; int.MinValue marks that no reading has
                // arrived yet.
                Rssi = int.MinValue;
                Done = false;
                ScannerTask = Scanner.Cynenia.Instance.FindTag(Tag, new Scanner.Cynenia.FindTagCallback(Callback));
                (Recview != null ? Recview.Manager : Listview.Manager).StartProc(MonitorRssi);
            }
            catch (Exception ex)
            {
                throw new Exception("CyneniaFind error", ex);
            }
        }

        /// <summary>
        /// Runs as a background task for up to Timeout steps of one second each, calling
        /// CheckForCancel each step and ending early once the scanner task completes. The finally
        /// block sets Done on every exit, so the tones stop and Callback returns true.
        /// </summary>
        public void MonitorRssi(TaskInstance t)
        {
            try
            {
                t.Init(Res.MsgFind0.Fmt(Tag), Timeout);
                // The short pause lets a scan that finishes at once end this task before any tone
                // starts.
                Task.Delay(100).Wait();
                if (ScannerTask != null && ScannerTask.IsCompleted)
                    return;
                MessageBox.PlayTone(Soundname, SoundDone);
                for (int steps = 0; steps < Timeout; steps++)
                {
                    if (ScannerTask != null && ScannerTask.IsCompleted)
                        return;
                    // int.MinValue is shown as not found and 0 as unknown; any other value is
                    // shown as the number.
                    string rssi_str = Rssi.ToString();
                    if (Rssi == int.MinValue)
                        rssi_str = Res.MsgNotFound;
                    else if (Rssi == 0)
                        rssi_str = Res.MsgUnknown;
                    t.Step("Rssi = " + rssi_str);
                    t.CheckForCancel();
                    Task.Delay(1000).Wait();
                }
            }
            finally
            {
                Done = true;
            }
        }

        public bool Callback(int rssi)
        {
            Rssi = rssi;
            return Done;
        }

        /// <summary>
        /// Plays the tone again after a delay that shrinks as the signal grows stronger. It passes
        /// itself as the completion handler, so tones keep repeating until Done is set.
        /// </summary>
        public void SoundDone()
        {
            if (!Done)
            {
                int delay = LowDelay;
                // Inside the range the delay scales linearly: with the defaults -80/-50 and 2000
                // ms, an Rssi of -65 gives 2000 * 15 / 30 = 1000 ms. At or above RssiHigh the
                // delay is 0. At or below RssiLow, for 0 and when no reading has arrived, the full
                // LowDelay applies.
                if (Rssi > RssiLow && Rssi < RssiHigh)
                    delay = LowDelay * (RssiHigh - Rssi) / (RssiHigh - RssiLow);
                else if (Rssi >= RssiHigh && Rssi != 0)
                    delay = 0;
                // The wait runs on a pool thread, so the completion handler that called this
                // method returns at once.
                Task.Run(() =>
                {
                    if (delay > 0)
                        Task.Delay(delay).Wait();
                    MessageBox.PlayTone(Soundname, SoundDone);                    
                });
            }
        }
    }
}
