/*
 * Wraps a Bluetooth RFID reader for a parent implementing ICallback. Reset connects or disconnects
 * according to preferences, and once the manager reports Connected, ConnectComplete sends trigger,
 * read and alert settings. Each incoming line passes through ProcessReceivedLine, which feeds the
 * barcode responder plus either the read or the inventory responder, depending on _MaxSize, and
 * tracks the trigger. While the trigger is held, tag reads gather in Transponders, keeping the
 * strongest per EPC; on release they are formatted, cleared and handed to the parent.
 * WriteTagAsync and FindTagAsync select one tag by EPC, and FindTagAsync reapplies the connection
 * settings afterwards.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObleMex.Rfid.AsciiProtocol;
using ObleMex.Rfid.AsciiProtocol.Commands;
using ObleMex.Rfid.AsciiProtocol.Extensions;
using UI;
using XmlLib;
using Xml = XmlLib.XmlNode;

namespace Scanner
{
    // Locale
    using Lanlavo.Locale;

    /// <summary>
    /// Drives a Bluetooth CYNENIA reader: connects, configures trigger, buzzer and power, and gathers
    /// tag reads, keeping the strongest read per EPC.
    /// </summary>
    public class Cynenia : IAsciiCommandResponder
    {
        public static Cynenia Instance { get; set; }

        private ICallback _Parent;

        /// <summary>
        /// Returns the not-supported message without a commander or manager, the no-device message
        /// when not connected or no reader is reported, else the reader's name and info line joined
        /// by " - ".
        /// </summary>
        public string Status
        {
            get
            {
                if (_Cmd == null || _Manager == null)
                {
                    return Res.ErrNotSupported;
                }
                else if (!_Manager.IsConnected)
                {
                    return Res.ErrNoDeviceConnected;
                }
                INamedReader reader = _Manager.ConnectedReader;
                return reader != null ? (reader.DisplayName + " - " + reader.DisplayInfoLine) : Res.ErrNoDeviceConnected;
            }
        }

        protected AsciiCommander _Cmd;

        protected ReaderConnectionManager _Manager;

        /// <summary>
        /// Half the MaxSize preference rounded up, set in ConnectComplete; 0 selects EPC-only
        /// inventory, anything higher reads that many user-bank words per tag. ProcessReceivedLine
        /// and InventoryProcess branch on it.
        /// </summary>
        protected int _MaxSize;

        /// <summary>
        /// True while the reader reports a single or double press held; tag reads are only
        /// collected while it is set.
        /// </summary>
        private bool SwitchDown;

        private BarcodeCommand Barcode;

        private ReadTransponderCommand Read;

        private InventoryCommand Inventory;

        /// <summary>
        /// Set between a read or inventory command's start and completion events, so a trigger
        /// release during a command leaves the flush to InventoryComplete.
        /// </summary>
        private bool InventoryActive;

        /// <summary>
        /// Reads from one trigger press keyed by EPC; InventoryProcess empties it.
        /// </summary>
        private Dictionary<string, TransponderData> Transponders = new Dictionary<String, TransponderData>();

        /// <summary>
        /// Read and Inventory share the same handlers so either mode fills Transponders.
        /// Registering this object as a responder routes every received line through
        /// ProcessReceivedLine.
        /// </summary>
        public Cynenia(Cynenia.ICallback parent)
        {
            _Parent = parent;
            _Manager = new ReaderConnectionManager();
            _Manager.ConnectionStateChanged += ConnectionStateChanged;
            _Cmd = new AsciiCommander();
            _Cmd.AddSynchronousResponder();
            _Cmd.AddResponder(this);
            Barcode = new BarcodeCommand();
            Barcode.BarcodeReceived += BarcodeReceived;
            Read = new ReadTransponderCommand();
            Read.Response.CommandStarted += InventoryStarted;
            Read.Response.CommandComplete += InventoryComplete;
            Read.TransponderReceived += InventoryGotTransponder;
            Inventory = new InventoryCommand();
            Inventory.Response.CommandStarted += InventoryStarted;
            Inventory.Response.CommandComplete += InventoryComplete;
            Inventory.TransponderReceived += InventoryGotTransponder;
        }

        /// <summary>
        /// Connects or disconnects to match the "Cynenia/Enable" preference; force reconnects an
        /// already connected reader so new settings take effect.
        /// </summary>
        public void Reset(bool force = false)
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    if (Common.Preferences.Bool("Cynenia", "Enable"))
                    {
                        if (!_Manager.IsConnected)
                        {
                            // Connect runs in the background; configuration follows later through
                            // ConnectionStateChanged once the manager reports Connected.
                            Task.Run(Connect);
                        }
                        else if (force)
                        {
                            // Disconnecting first means the reconnect raises a fresh Connected
                            // event, so ConnectComplete sends the current preferences.
                            Task.Run(async () => { Disconnect(); await Connect(); });
                        }
                    }
                    else if (_Manager.IsConnected)
                    {
                        Disconnect();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
            }
        }

        /// <summary>
        /// Every state change refreshes the parent's status; only Connected starts configuration,
        /// on a background task.
        /// </summary>
        private void ConnectionStateChanged(object sender, EventArgs e)
        {
            if (e is ConnectionStateChangedEventArgs args)
            {
                Console.WriteLine("Cynenia state for " + args.Reader.DisplayName + " changed to " + args.ConnectionState);
                _Parent.CyneniaStatusChanged();
                if (args.ConnectionState == ReaderConnectionState.Connected)
                {
                    Task.Run(ConnectComplete);
                }
            }
        }

        /// <summary>
        /// Uses the first reader the manager lists; with none listed nothing happens. Exceptions
        /// are logged, not rethrown.
        /// </summary>
        public async Task Connect()
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    INamedReader reader = (await _Manager.ListAvailableReadersAsync()).FirstOrDefault();
                    if (reader != null)
                    {
                        await _Manager.ConnectAsync(reader);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
            }
        }

        /// <summary>
        /// Needs a live connection: it attaches the manager's transport to the commander before
        /// sending anything. The switch, the read or inventory defaults and the alerts are sent in
        /// that order, each awaited.
        /// </summary>
        public async Task ConnectComplete()
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    // e.g. MaxSize 0 gives (0+1)/2 = 0, 1 or 2 give 1, 7 gives 4; Math.Max keeps
                    // negative preferences at 0.
                    _MaxSize = Math.Max(0, (Common.Preferences.Int("Cynenia", "MaxSize") + 1) / 2);
                    _Cmd.Transport = _Manager.ConnectionTransport;
                    SwitchActionCommand switchAction = new SwitchActionCommand();
                    switchAction.AsynchronousReportingEnabled = TriState.Yes;
                    // Single press inventories when no user data is wanted and scans a barcode
                    // otherwise; double press always reads tags.
                    switchAction.SinglePressAction = (_MaxSize == 0) ? SwitchAction.Inventory : SwitchAction.Barcode;
                    switchAction.DoublePressAction = SwitchAction.Read;
                    switchAction.ResetParameters = true;
                    await _Cmd.ExecuteAsync(switchAction);
                    if (_MaxSize == 0)
                    {
                        InventoryCommand inventory = new InventoryCommand();
                        inventory.IncludeTransponderRssi = TriState.Yes;
                        inventory.IncludeEpc = TriState.Yes;
                        inventory.InventoryOnly = TriState.Yes;
                        inventory.TakeNoAction = true;
                        inventory.ResetParameters = true;
                        // Power falls back to the reader's maximum when no PowerLevel preference
                        // is set.
                        inventory.OutputPower = Common.Preferences.Int("Cynenia", "PowerLevel", inventory.MaximumOutputPower);
                        await _Cmd.ExecuteAsync(inventory);
                    }
                    else
                    {
                        ReadTransponderCommand read = new ReadTransponderCommand();
                        read.Bank = Databank.User;
                        // Reads _MaxSize words from the start of the user bank, with EPC and RSSI,
                        // for InventoryProcess to decode.
                        read.Length = Math.Max(_MaxSize, 1);
                        read.IncludeTransponderRssi = TriState.Yes;
                        read.IncludeEpc = TriState.Yes;
                        read.TakeNoAction = true;
                        read.ResetParameters = true;
                        read.OutputPower = Common.Preferences.Int("Cynenia", "PowerLevel", read.MaximumOutputPower);
                        await _Cmd.ExecuteAsync(read);
                    }
                    AlertCommand alert = new AlertCommand();
                    // Unrecognised or missing buzzer values turn the buzzer off.
                    switch (Common.Preferences.Str("Cynenia", "Buzzer"))
                    {
                        case "Off":
                            alert.BuzzerEnabled = TriState.No;
                            break;
                        case "Low":
                            alert.BuzzerEnabled = TriState.Yes;
                            alert.BuzzerTone = BuzzerTone.Low;
                            break;
                        case "Medium":
                            alert.BuzzerEnabled = TriState.Yes;
                            alert.BuzzerTone = BuzzerTone.Medium;
                            break;
                        case "High":
                            alert.BuzzerEnabled = TriState.Yes;
                            alert.BuzzerTone = BuzzerTone.High;
                            break;
                        default:
                            alert.BuzzerEnabled = TriState.No;
                            break;
                    }
                    alert.VibrateEnabled = Common.Preferences.Bool("Cynenia", "Vibration") ? TriState.Yes : TriState.No;
                    // With no default branch, an unrecognised duration leaves AlertDuration unset
                    // on the command.
                    switch (Common.Preferences.Str("Cynenia", "Duration"))
                    {
#pragma warning disable CS0618
                        case "Short":
                            alert.AlertDuration = AlertDuration.Short;
                            break;
                        case "Medium":
                            alert.AlertDuration = AlertDuration.Medium;
                            break;
                        case "Long":
                            alert.AlertDuration = AlertDuration.Long;
                            break;
#pragma warning restore CS0618
                    }
#pragma warning disable CS0618
                    alert.TakeNoAction = true;
                    alert.ResetParameters = true;
                    await _Cmd.ExecuteAsync(alert);
#pragma warning restore CS0618
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
            }
        }

        /// <summary>
        /// Detaches the commander from the transport before the manager closes the link;
        /// ConnectComplete attaches it again on the next connection.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    _Cmd.Transport = null;
                    _Manager.Disconnect();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetMessage());
            }
        }

        /// <summary>
        /// The barcode responder sees every line; the read responder handles it in user-data mode
        /// and the inventory responder otherwise, matching the single-press action chosen in
        /// ConnectComplete.
        /// </summary>
        public bool ProcessReceivedLine(IAsciiResponseLine line, bool moreLinesAvailable)
        {
            bool processed = Barcode.Responder.ProcessReceivedLine(line, moreLinesAvailable);
            if (_MaxSize != 0)
            {
                processed |= Read.Responder.ProcessReceivedLine(line, moreLinesAvailable);
            }
            else
            {
                processed |= Inventory.Responder.ProcessReceivedLine(line, moreLinesAvailable);
            }
            // SW lines report the trigger; any value but single or double counts as release, and
            // if no command is running the gathered tags are flushed now, else InventoryComplete
            // flushes them.
            if (line.Header.Equals("SW"))
            {
                SwitchDown = line.Value.Equals("single", StringComparison.CurrentCultureIgnoreCase) || line.Value.Equals("double", StringComparison.CurrentCultureIgnoreCase);
                if (!SwitchDown && !InventoryActive)
                {
                    InventoryProcess();
                }
            }
            return processed;
        }

        /// <summary>
        /// Barcodes go straight to the parent and never pass through Transponders.
        /// </summary>
        private void BarcodeReceived(object sender, BarcodeEventArgs e)
        {
            MessageBox.PlayTone();
            _Parent.CyneniaBarcodeScan(e.Barcode);
        }

        /// <summary>
        /// Reads arriving while the trigger is up are dropped. Only the first read of an EPC beeps;
        /// later reads replace it only when stronger, a missing RSSI counting as -100. E.g. stored
        /// -60, new -52 replaces it, new -70 is ignored.
        /// </summary>
        private void InventoryGotTransponder(object sender, TransponderDataEventArgs e)
        {
            if (SwitchDown)
            {
                if (!Transponders.ContainsKey(e.Transponder.Epc))
                {
                    Transponders[e.Transponder.Epc] = e.Transponder;

                    MessageBox.Catch(() =>
                    {
                        MessageBox.PlayTone("beep.mp3");
                    });
                }
                else if ((Transponders[e.Transponder.Epc].Rssi ?? -100) < (e.Transponder.Rssi ?? -100))
                {
                    Transponders[e.Transponder.Epc] = e.Transponder;
                }
            }
        }

        private void InventoryStarted(object sender, EventArgs e)
        {
            InventoryActive = true;
        }

        private void InventoryComplete(object sender, EventArgs e)
        {
            InventoryActive = false;
            // Covers a trigger release during the command, whose flush ProcessReceivedLine
            // skipped.
            if (!SwitchDown)
            {
                InventoryProcess();
            }
        }

        /// <summary>
        /// Sorts tags strongest first, missing RSSI as -100, and joins identifier, EPC and decoded
        /// user data with "-", skipping empty parts; e.g. EPC 3000AB with user data "Box7" gives
        /// "3000AB-Box7". The map is cleared before the parent is called, so the next press starts
        /// empty.
        /// </summary>
        private void InventoryProcess()
        {
            if (Transponders.Count > 0)
            {
                var list = new List<String>();
                foreach (KeyValuePair<string, TransponderData> kvp in Transponders.OrderBy(arg => arg.Value.Rssi ?? -100).Reverse())
                {
                    string transponder = "";
                    if (!string.IsNullOrEmpty(kvp.Value.TransponderIdentifier))
                    {
                        transponder += "-" + kvp.Value.TransponderIdentifier;
                    }
                    if (!string.IsNullOrEmpty(kvp.Value.Epc))
                    {
                        transponder += "-" + kvp.Value.Epc;
                    }
                    // User data is decoded only in user-data mode, when _MaxSize is above 0.
                    if (!string.IsNullOrEmpty(kvp.Value.ReadData) && (kvp.Value.ReadData.Length > 0) && (_MaxSize > 0))
                    {
                        string string8 = HexToString(kvp.Value.ReadData);
                        if (!string.IsNullOrEmpty(string8))
                        {
                            transponder += "-" + string8;
                        }
                    }
                    // Drops the separator put before the first part present.
                    if (transponder.StartsWith("-"))
                    {
                        transponder = transponder.Substring(1);
                    }
                    list.Add(transponder);
                }
                Transponders.Clear();
                if (list.Count > 0)
                {
                    _Parent.CyneniaMultiScan(list.ToArray());
                }
            }
        }

        /// <summary>
        /// Decodes bytes up to the first zero, the terminator StringToHex writes, as UTF-8; e.g. 41
        /// 42 00 00 gives "AB". With no zero the whole array is decoded; a leading zero or empty
        /// input gives "".
        /// </summary>
        private string HexToString(string input)
        {
            byte[] bytes = Xml.HexToBytes(input);
            int i = 0;
            for (i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 0)
                {
                    break;
                }
            }
            return (i > 0) ? System.Text.Encoding.UTF8.GetString(bytes, 0, i) : "";
        }

        /// <summary>
        /// Appends a zero terminator, then pads to an even byte count so the hex splits into whole
        /// 4-character words; e.g. "ABC" becomes 41 42 43 00, "AB" becomes 41 42 00 00.
        /// </summary>
        private string StringToHex(string input)
        {
            List<byte> bytes = new List<byte>(System.Text.Encoding.UTF8.GetBytes(input));
            bytes.Add(0);
            if (bytes.Count % 2 != 0)
            {
                bytes.Add(0);
            }
            return Xml.BytesToHex(bytes.ToArray());
        }

        /// <summary>
        /// Returns at once; success or failure is called later from the background task.
        /// </summary>
        public void WriteTag(string tag, string msg, Action success, Action failure)
        {
            Task.Run(async () =>
            {
                await WriteTagAsync(tag, msg, success, failure);
            });
        }

        /// <summary>
        /// Writes msg into the user bank from offset 0 on the tag whose EPC matches tag. The select
        /// mask takes 4 bits per hex character, starting at bit 32 where the EPC follows the CRC
        /// and PC words of the EPC bank.
        /// </summary>
        public async Task WriteTagAsync(string tag, string msg, Action success, Action failure)
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    WriteSingleTransponderCommand write = new WriteSingleTransponderCommand();
                    write.Bank = Databank.User;
                    write.Data = StringToHex(msg);
                    // Length in words, 4 hex characters each; e.g. "ABC" gives 8 hex characters,
                    // so 2 words.
                    write.Length = write.Data.Length / 4;
                    write.Offset = 0;
                    write.SelectBank = Databank.ElectronicProductCode;
                    write.SelectData = tag;
                    write.SelectLength = tag.Length * 4;
                    write.SelectOffset = 32;
                    write.OutputPower = Common.Preferences.Int("Cynenia", "PowerLevel", write.MaximumOutputPower);
                    await _Cmd.ExecuteAsync(write);
                    // A missing tag and a short write both become exceptions, so each ends in the
                    // same message box and failure callback.
                    if (!write.IsTransponderFound)
                    {
                        throw new Exception(Res.ErrTag0NotFound.Fmt(tag));
                    }
                    if (write.WordsWritten != write.Length)
                    {
                        throw new Exception(Res.ErrTag0FailedToWrite.Fmt(tag));

                    }
                    success();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Res.ErrorWritingTag, ex.GetMessage());
                failure();
            }
        }

        /// <summary>
        /// Gets the latest RSSI; returning true stops the search.
        /// </summary>
        public delegate bool FindTagCallback(int rssi);

        public Task FindTag(string tag, FindTagCallback callback)
        {
            return Task.Run(async () =>
            {
                await FindTagAsync(tag, callback);
            });
        }

        /// <summary>
        /// Repeats a selected read of one EPC until the callback returns true, passing the first
        /// answering tag's RSSI, or int.MinValue when none answered. The finally block resends
        /// ConnectComplete's settings however the search ends.
        /// </summary>
        public async Task FindTagAsync(string tag, FindTagCallback callback)
        {
            try
            {
                if (_Cmd != null && _Manager != null)
                {
                    // Setup find tag command
                    ReadTransponderCommand read = new ReadTransponderCommand();
                    read.SelectBank = Databank.ElectronicProductCode;
                    read.SelectData = tag;
                    read.SelectLength = tag.Length * 4;
                    read.SelectOffset = 32;
                    read.OutputPower = Common.Preferences.Int("Cynenia", "PowerLevel", read.MaximumOutputPower);
                    read.IncludeTransponderRssi = TriState.Yes;
                    bool cancel = false;
                    while (!cancel)
                    {
                        await _Cmd.ExecuteAsync(read);
                        int rssi = read.Transponders.FirstOrDefault()?.Rssi ?? int.MinValue;
                        cancel = callback(rssi);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(Res.ErrorFindingTag, ex.GetMessage());
            }
            finally
            {
                // Wait blocks until reconfiguration finishes, so FindTag's task completes only
                // after it.
                Task.Run(ConnectComplete).Wait();
            }
        }

        /// <summary>
        /// The parent gets single barcodes, the sorted tag strings from one trigger press, and
        /// connection state changes.
        /// </summary>
        public interface ICallback
        {
            void CyneniaBarcodeScan(string barcode);

            void CyneniaMultiScan(string[] barcodes);

            void CyneniaStatusChanged();
        } // ICallback
    }
}
