using System.Text;

namespace ObleMex.Rfid.AsciiProtocol.Commands
{
    /// <summary>
    /// Sounds the reader's buzzer and vibrator (".al"), or with TakeNoAction sets how the reader
    /// alerts when it reads
    /// </summary>
    public class AlertCommand : AsciiCommandBase
    {
        public AlertCommand()
            : base(".al")
        {
        }

        /// <summary>
        /// Use the buzzer ("-b")
        /// </summary>
        public TriState BuzzerEnabled { get; set; }

        /// <summary>
        /// Use the vibrator ("-v")
        /// </summary>
        public TriState VibrateEnabled { get; set; }

        /// <summary>
        /// The buzzer's pitch ("-t")
        /// </summary>
        public BuzzerTone BuzzerTone { get; set; }

        /// <summary>
        /// How long the alert lasts ("-d")
        /// </summary>
        public AlertDuration AlertDuration { get; set; }

        protected override void AppendParameters(StringBuilder line)
        {
            Append(line, "b", BuzzerEnabled);
            Append(line, "v", VibrateEnabled);
            Append(line, "t", BuzzerTone == BuzzerTone.NotSpecified ? null : BuzzerTone.ToString().ToLowerInvariant());
            Append(line, "d", AlertDuration == AlertDuration.NotSpecified ? null : AlertDuration.ToString().ToLowerInvariant());
        }
    }
}
