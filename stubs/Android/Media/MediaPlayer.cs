// Stand-in for Mono.Android's Android.Media.MediaPlayer and Stream: a plain player with no sound device; it "plays" a source for the length the file gives (WAV), then reports completion on the UI thread.
using System;
using System.IO;
using Android.OS;

namespace Android.Media
{
    /// <summary>The audio streams a sound can go to.</summary>
    public enum Stream
    {
        Notification = 5,
    }

    public partial class MediaPlayer : Java.Lang.Object
    {
        /// <summary>A playback failure; none happens without a sound device.</summary>
        public partial class ErrorEventArgs : EventArgs { }

        private readonly Handler handler = new Handler(Looper.MainLooper);
        private string path;
        private long offset, length;
        private bool prepared, released;
        private long durationMs;
        private Action pending;

        public event EventHandler Completion;
        public event EventHandler<ErrorEventArgs> Error;

        public bool Looping { get; set; }

        /// <summary>The stream the sound goes to; kept, as there is no sound device to route it.</summary>
        public void SetAudioStreamType(Stream streamtype) { }

        public void Reset()
        {
            Cancel();
            path = null;
            prepared = false;
            durationMs = 0;
        }

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
            if (released || path != null) throw new InvalidOperationException();
            path = fd.Path;
            this.offset = offset;
            this.length = length;
        }

        /// <summary>Reads the source: a WAV file's length gives how long it plays; other audio plays for no time.</summary>
        public void Prepare()
        {
            if (released || path == null) throw new InvalidOperationException();
            byte[] data;
            try
            {
                using (var f = File.OpenRead(path))
                {
                    f.Seek(offset, SeekOrigin.Begin);
                    data = new byte[Math.Min(length, f.Length - offset)];
                    f.ReadExactly(data);
                }
            }
            catch (Exception e) { throw new Java.IO.IOException("Prepare failed.: " + e.Message); }
            durationMs = WavDuration(data);
            prepared = true;
        }

        private static long WavDuration(byte[] d)
        {
            if (d.Length < 12 || d[0] != 'R' || d[1] != 'I' || d[2] != 'F' || d[3] != 'F' || d[8] != 'W' || d[9] != 'A' || d[10] != 'V' || d[11] != 'E') return 0;
            int byteRate = 0;
            for (int pos = 12; pos + 8 <= d.Length;)
            {
                string id = System.Text.Encoding.ASCII.GetString(d, pos, 4);
                int size = BitConverter.ToInt32(d, pos + 4);
                if (size < 0) break;
                if (id == "fmt " && pos + 16 <= d.Length) byteRate = BitConverter.ToInt32(d, pos + 16);
                if (id == "data") return byteRate > 0 ? (long)Math.Min(size, d.Length - pos - 8) * 1000 / byteRate : 0;
                pos += 8 + size + (size & 1);
            }
            return 0;
        }

        public void Start()
        {
            if (released || !prepared) throw new InvalidOperationException();
            Cancel();
            Action done = null;
            done = () =>
            {
                if (pending != done) return;
                if (Looping)
                {
                    handler.PostDelayed(done, Math.Max(1, durationMs));
                    return;
                }
                pending = null;
                Completion?.Invoke(this, EventArgs.Empty);
            };
            pending = done;
            handler.PostDelayed(done, durationMs);
        }

        public void Stop() { Cancel(); }

        public void Release()
        {
            Cancel();
            released = true;
        }

        private void Cancel()
        {
            if (pending != null) handler.RemoveCallbacks(pending);
            pending = null;
        }
    }
}
