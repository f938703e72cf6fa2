// Stand-in for Mono.Android's Android.Nfc and Android.Nfc.Tech: the device's NFC reader and the
// tags the host runner presents ("nfc TEXT": an NFC Forum type 2 tag holding one NDEF text record),
// delivered to the activity that enabled foreground dispatch, as Android delivers them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Nfc.Tech;
using Android.OS;

namespace Android.Nfc
{
    public sealed partial class NfcManager : Java.Lang.Object
    {
        public NfcAdapter DefaultAdapter
        {
            get { return NfcAdapter.Instance; }
        }
    }

    public sealed partial class NfcAdapter : Java.Lang.Object
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";

        internal static readonly NfcAdapter Instance = new NfcAdapter();

        private Activity dispatchActivity;

        private NfcAdapter()
        {
        }

        public static NfcAdapter GetDefaultAdapter(Context context)
        {
            return Instance;
        }

        public bool IsEnabled
        {
            get { return true; }
        }

        /// <summary>
        /// Tags found while <paramref name="activity"/> is in front go to it as new intents
        /// </summary>
        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            dispatchActivity = activity;
        }

        public void DisableForegroundDispatch(Activity activity)
        {
            if (dispatchActivity == activity)
            {
                dispatchActivity = null;
            }
        }

        /// <summary>
        /// A tag comes into the field; returns false when no activity takes tags
        /// </summary>
        public bool Present(Tag tag)
        {
            var activity = dispatchActivity;
            if (activity == null)
            {
                return false;
            }
            var intent = new Intent(tag.GetTechList().Contains(Tech.Ndef.TechName) ? ActionNdefDiscovered : ActionTechDiscovered);
            intent.PutExtra(ExtraTag, tag);
            activity.RunOnUiThread(() => activity.PerformNewIntent(intent));
            return true;
        }
    }

    /// <summary>
    /// A tag in the field: an NTAG213 (NFC Forum type 2: 45 pages of 4 bytes, the user memory from
    /// page 4) with its technologies
    /// </summary>
    public sealed partial class Tag : Java.Lang.Object, IParcelable
    {
        internal const int Pages = 45;
        internal readonly byte[] Memory = new byte[Pages * 4];
        private readonly string[] techList;

        private Tag(byte[] uid, string[] techList)
        {
            this.techList = techList;
            // Pages 0-2: UID with its check bytes, lock bytes clear; page 3: capability container
            Memory[0] = uid[0];
            Memory[1] = uid[1];
            Memory[2] = uid[2];
            Memory[3] = (byte)(0x88 ^ uid[0] ^ uid[1] ^ uid[2]);
            Array.Copy(uid, 3, Memory, 4, 4);
            Memory[8] = (byte)(uid[3] ^ uid[4] ^ uid[5] ^ uid[6]);
            Memory[12] = 0xE1;
            Memory[13] = 0x10;
            Memory[14] = 0x12;
        }

        /// <summary>
        /// A tag whose memory holds one NDEF text record (language "en", UTF-8)
        /// </summary>
        public static Tag WithText(string text)
        {
            return WithMessage(new NdefMessage(new[] { NdefRecord.CreateTextRecord("en", text) }));
        }

        /// <summary>
        /// A tag whose memory holds the NDEF message
        /// </summary>
        public static Tag WithMessage(NdefMessage ndef)
        {
            var uid = new byte[7];
            new Random().NextBytes(uid);
            uid[0] = 0x04;
            var tag = new Tag(uid, new[] { Ndef.TechName, NfcA.TechName });
            byte[] message = ndef.ToByteArray();
            var tlv = new List<byte> { 0x03, (byte)message.Length };
            tlv.AddRange(message);
            tlv.Add(0xFE);
            tlv.CopyTo(0, tag.Memory, 16, Math.Min(tlv.Count, tag.Memory.Length - 16));
            return tag;
        }

        /// <summary>
        /// Ndef is listed only while the memory holds an NDEF message, as Android finds when the tag comes
        /// </summary>
        public string[] GetTechList()
        {
            return techList.Where(t => t != Ndef.TechName || Ndef.Message(Memory) != null).ToArray();
        }

        public byte[] GetId()
        {
            return new[] { Memory[0], Memory[1], Memory[2], Memory[4], Memory[5], Memory[6], Memory[7] };
        }
    }

    public sealed partial class NdefMessage : Java.Lang.Object
    {
        private readonly NdefRecord[] records;

        public NdefMessage(NdefRecord[] records)
        {
            this.records = records;
        }

        public NdefRecord[] GetRecords()
        {
            return (NdefRecord[])records.Clone();
        }

        /// <summary>
        /// The message as NDEF bytes (short records)
        /// </summary>
        public byte[] ToByteArray()
        {
            var bytes = new List<byte>();
            for (int i = 0; i < records.Length; i++)
            {
                var r = records[i];
                byte header = (byte)(0x10 | (r.Tnf & 0x07));
                if (i == 0)
                {
                    header |= 0x80;
                }
                if (i == records.Length - 1)
                {
                    header |= 0x40;
                }
                bytes.Add(header);
                bytes.Add((byte)r.GetTypeInfo().Length);
                bytes.Add((byte)r.GetPayload().Length);
                bytes.AddRange(r.GetTypeInfo());
                bytes.AddRange(r.GetPayload());
            }
            return bytes.ToArray();
        }

        /// <summary>
        /// Reads NDEF bytes; null when they are not a message of short records
        /// </summary>
        internal static NdefMessage Parse(byte[] data, int offset, int length)
        {
            var list = new List<NdefRecord>();
            int at = offset, end = offset + length;
            while (at + 3 <= end)
            {
                byte header = data[at];
                if ((header & 0x10) == 0 || (header & 0x08) != 0)
                {
                    return null;
                }
                int typeLength = data[at + 1], payloadLength = data[at + 2];
                at += 3;
                if (at + typeLength + payloadLength > end)
                {
                    return null;
                }
                var type = data.Skip(at).Take(typeLength).ToArray();
                var payload = data.Skip(at + typeLength).Take(payloadLength).ToArray();
                list.Add(new NdefRecord((short)(header & 0x07), type, new byte[0], payload));
                at += typeLength + payloadLength;
                if ((header & 0x40) != 0)
                {
                    return new NdefMessage(list.ToArray());
                }
            }
            return null;
        }
    }

    public sealed partial class NdefRecord : Java.Lang.Object
    {
        public const short TnfWellKnown = 1;
        public static readonly byte[] RtdText = { 0x54 };

        private readonly byte[] type;
        private readonly byte[] payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            Tnf = tnf;
            this.type = type;
            this.payload = payload;
        }

        public short Tnf { get; private set; }

        /// <summary>
        /// A well-known text record: status byte (language length, UTF-8), language, text
        /// </summary>
        public static NdefRecord CreateTextRecord(string languageCode, string text)
        {
            var language = Encoding.ASCII.GetBytes(languageCode);
            var payload = new List<byte> { (byte)language.Length };
            payload.AddRange(language);
            payload.AddRange(Encoding.UTF8.GetBytes(text));
            return new NdefRecord(TnfWellKnown, RtdText, new byte[0], payload.ToArray());
        }

        public byte[] GetTypeInfo()
        {
            return (byte[])type.Clone();
        }

        public byte[] GetPayload()
        {
            return (byte[])payload.Clone();
        }

        public override string ToString()
        {
            return "NdefRecord tnf=" + Tnf + " type=" + Convert.ToHexString(type) + " payload=" + Convert.ToHexString(payload);
        }
    }
}

namespace Android.Nfc.Tech
{
    /// <summary>
    /// The connection to one technology of a tag
    /// </summary>
    public abstract partial class BasicTagTechnology : Java.Lang.Object
    {
        protected BasicTagTechnology(Tag tag)
        {
            Tag = tag;
        }

        public Tag Tag { get; private set; }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            IsConnected = true;
        }

        public void Close()
        {
            IsConnected = false;
        }

        protected void CheckConnected()
        {
            if (!IsConnected)
            {
                throw new IOException("Not connected");
            }
        }
    }

    public sealed partial class Ndef : BasicTagTechnology
    {
        internal const string TechName = "android.nfc.tech.Ndef";

        private Ndef(Tag tag) : base(tag)
        {
            CachedNdefMessage = Message(tag.Memory);
        }

        /// <summary>
        /// The message in the tag's NDEF TLV (type 3), or null
        /// </summary>
        internal static NdefMessage Message(byte[] memory)
        {
            int at = 16;
            while (at + 1 < memory.Length && memory[at] != 0xFE)
            {
                if (memory[at] == 0x00)
                {
                    at++;
                    continue;
                }
                if (memory[at] == 0x03)
                {
                    return NdefMessage.Parse(memory, at + 2, Math.Min(memory[at + 1], memory.Length - at - 2));
                }
                at += 2 + memory[at + 1];
            }
            return null;
        }

        /// <summary>
        /// Null for a tag without NDEF
        /// </summary>
        public static Ndef Get(Tag tag)
        {
            return tag.GetTechList().Contains(TechName) ? new Ndef(tag) : null;
        }

        public NdefMessage CachedNdefMessage { get; private set; }
    }

    /// <summary>
    /// ISO 14443-3A: the NTAG commands GET_VERSION (60), READ (30 page), FAST_READ (3A start end)
    /// and WRITE (A2 page b0 b1 b2 b3); a WRITE to page 2 ORs in the lock bytes (bits 3-7 of the
    /// first lock pages 3-7, the second pages 8-15), and locked pages refuse writes
    /// </summary>
    public sealed partial class NfcA : BasicTagTechnology
    {
        internal const string TechName = "android.nfc.tech.NfcA";

        private NfcA(Tag tag) : base(tag)
        {
        }

        public static NfcA Get(Tag tag)
        {
            return tag.GetTechList().Contains(TechName) ? new NfcA(tag) : null;
        }

        public byte[] Transceive(byte[] data)
        {
            CheckConnected();
            var memory = Tag.Memory;
            switch (data[0])
            {
                case 0x60:
                    return new byte[] { 0x00, 0x04, 0x04, 0x02, 0x01, 0x00, 0x0F, 0x03 };
                case 0x30:
                    return Enumerable.Range(0, 16).Select(i => memory[(data[1] * 4 + i) % memory.Length]).ToArray();
                case 0x3A:
                    if (data[2] < data[1] || data[2] >= Tag.Pages)
                    {
                        return new byte[] { 0x00 };
                    }
                    return memory.Skip(data[1] * 4).Take((data[2] - data[1] + 1) * 4).ToArray();
                case 0xA2:
                    if (data[1] == 2)
                    {
                        memory[10] |= data[4];
                        memory[11] |= data[5];
                        return new byte[] { 0x0A };
                    }
                    int locks = memory[11] << 8 | memory[10];
                    if (data[1] < 4 || data[1] >= Tag.Pages - 5 || (data[1] < 16 && (locks >> data[1] & 1) != 0))
                    {
                        return new byte[] { 0x00 };
                    }
                    Array.Copy(data, 2, memory, data[1] * 4, 4);
                    return new byte[] { 0x0A };
                default:
                    throw new IOException("Transceive failed");
            }
        }
    }

    /// <summary>
    /// ISO 15693; the tags presented here do not have it, so Get gives null
    /// </summary>
    public sealed partial class NfcV : BasicTagTechnology
    {
        internal const string TechName = "android.nfc.tech.NfcV";

        private NfcV(Tag tag) : base(tag)
        {
        }

        public static NfcV Get(Tag tag)
        {
            return tag.GetTechList().Contains(TechName) ? new NfcV(tag) : null;
        }

        public byte[] Transceive(byte[] data)
        {
            CheckConnected();
            throw new IOException("Transceive failed");
        }
    }
}
