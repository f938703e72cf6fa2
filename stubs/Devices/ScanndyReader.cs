// Stand-in for the Panmobil smartSCANNDY reader that Panmobile.Scanndy drives: a Bluetooth barcode
// and RFID handle that sends each read either as a text line (CR) or, in SComP mode, as a frame
// (STX, length, data, ETX). The host runner's "scan scanndy CODE" reads CODE.
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Devices
{
    public sealed class ScanndyReader
    {
        public const byte Stx = 0x02;
        public const byte Etx = 0x03;

        public static ScanndyReader Instance { get; } = new ScanndyReader();

        private Action<byte[]> receiver;
        private bool scomp;

        private ScanndyReader()
        {
        }

        public string Name
        {
            get { return "smartSCANNDY 00:1C:97:14:2B:60"; }
        }

        /// <summary>
        /// Connects the reader, which then sends its reads to <paramref name="received"/> (raw
        /// bytes as they come over the link)
        /// </summary>
        public Task ConnectAsync(bool useSComP, Action<byte[]> received)
        {
            return Task.Run(() =>
            {
                scomp = useSComP;
                receiver = received;
            });
        }

        public void Disconnect()
        {
            receiver = null;
        }

        /// <summary>
        /// A read; returns false when no app is connected
        /// </summary>
        public bool Scan(string code)
        {
            var target = receiver;
            if (target == null)
            {
                return false;
            }
            var data = Encoding.UTF8.GetBytes(code);
            var bytes = new List<byte>();
            if (scomp)
            {
                bytes.Add(Stx);
                bytes.Add((byte)data.Length);
                bytes.AddRange(data);
                bytes.Add(Etx);
            }
            else
            {
                bytes.AddRange(data);
                bytes.Add(0x0D);
            }
            Task.Run(() => target(bytes.ToArray()));
            return true;
        }
    }
}
