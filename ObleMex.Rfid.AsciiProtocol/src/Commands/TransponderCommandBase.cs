using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// The parts shared by the commands that address transponders: output power, the select
    /// mask that picks which transponders take part, and the transponders reported in the reply.
    /// </summary>
    /// <remarks>
    /// Each transponder in a reply is a group of lines, "EP:" (EPC, hex), "RI:" (RSSI, dBm) and
    /// "RD:" (memory read, hex); a header seen again starts the next group.
    /// </remarks>
    public abstract class TransponderCommandBase : AsciiCommandBase
    {
        private readonly List<TransponderData> transponders = new List<TransponderData>();
        private TransponderData pending;
        private int? outputPower;

        protected TransponderCommandBase(string commandName)
            : base(commandName)
        {
        }

        /// <summary>
        /// Raised for each transponder of a reply, as soon as its group of lines is complete
        /// </summary>
        public event EventHandler<TransponderDataEventArgs> TransponderReceived;

        /// <summary>
        /// The transponders of the last reply
        /// </summary>
        public IEnumerable<TransponderData> Transponders
        {
            get { return transponders.ToArray(); }
        }

        /// <summary>
        /// Lowest output power the reader accepts, in dBm
        /// </summary>
        public int MinimumOutputPower
        {
            get { return 10; }
        }

        /// <summary>
        /// Highest output power the reader accepts, in dBm
        /// </summary>
        public int MaximumOutputPower
        {
            get { return 29; }
        }

        /// <summary>
        /// Output power in dBm; sent only when set (the reader refuses a value out of range)
        /// </summary>
        public int OutputPower
        {
            get { return outputPower ?? MaximumOutputPower; }
            set { outputPower = value; }
        }

        /// <summary>
        /// The bank the select mask is compared with; NotSpecified selects every transponder
        /// </summary>
        public Databank SelectBank { get; set; }

        /// <summary>
        /// The select mask as hex
        /// </summary>
        public string SelectData { get; set; }

        /// <summary>
        /// Length of the select mask in bits
        /// </summary>
        public int SelectLength { get; set; }

        /// <summary>
        /// Bit offset in the select bank where the mask is compared (32 is the EPC's first bit)
        /// </summary>
        public int SelectOffset { get; set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "o", outputPower);
            if (SelectBank != Databank.NotSpecified)
            {
                Append(line, "sb", BankCode(SelectBank));
                Append(line, "sd", SelectData ?? string.Empty);
                Append(line, "sl", SelectLength);
                Append(line, "so", SelectOffset);
            }
        }

        protected internal override void ResponseStarted()
        {
            transponders.Clear();
            pending = null;
        }

        protected internal override bool ProcessResponseLine(IAsciiResponseLine line)
        {
            switch (line.Header)
            {
                case "EP":
                    Current(pending != null && pending.Epc != null).Epc = line.Value;
                    return true;
                case "RI":
                    int rssi;
                    if (int.TryParse(line.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out rssi))
                    {
                        Current(pending != null && pending.Rssi.HasValue).Rssi = rssi;
                    }
                    return true;
                case "RD":
                    Current(pending != null && pending.ReadData != null).ReadData = line.Value;
                    return true;
                default:
                    return false;
            }
        }

        protected internal override void ResponseFinished()
        {
            Flush();
        }

        /// <summary>
        /// The transponder being gathered; the previous one is reported first when
        /// <paramref name="startNext"/> says the line belongs to the next group
        /// </summary>
        private TransponderData Current(bool startNext)
        {
            if (startNext)
            {
                Flush();
            }
            if (pending == null)
            {
                pending = new TransponderData();
            }
            return pending;
        }

        private void Flush()
        {
            var transponder = pending;
            pending = null;
            if (transponder != null)
            {
                transponders.Add(transponder);
                var handler = TransponderReceived;
                if (handler != null)
                {
                    handler(this, new TransponderDataEventArgs(transponder));
                }
            }
        }
    }
}
