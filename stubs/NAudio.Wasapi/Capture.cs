// Stand-in for NAudio.Wasapi's WasapiCapture and WasapiLoopbackCapture, used where Windows audio is
// not there. A device is a WAV file (see Devices.cs): once started, the capture raises DataAvailable
// with the file's bytes at the pace of the clock, in buffers of about 20 ms, and silence once the
// file has ended. A speaker's loopback hears what its file plays.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public class WasapiCapture : IDisposable
    {
        private readonly WaveFileReader _reader;
        private Thread? _thread;
        private volatile bool _running;

        public WasapiCapture(MMDevice captureDevice)
        {
            _reader = new WaveFileReader(captureDevice.ID);
            WaveFormat = _reader.WaveFormat;
        }

        public WaveFormat WaveFormat { get; }

        public event EventHandler<WaveInEventArgs>? DataAvailable;

        public void StartRecording()
        {
            if (_running) return;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "StandInCapture" };
            _thread.Start();
        }

        public void StopRecording()
        {
            _running = false;
            if (_thread != Thread.CurrentThread) _thread?.Join();
            _thread = null;
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            var block = WaveFormat.BlockAlign;
            long sent = 0;
            while (_running)
            {
                Thread.Sleep(20);
                var due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond) / block * block;
                var count = (int)(due - sent);
                if (count <= 0) continue;
                var buffer = new byte[count];
                var read = 0;
                int n;
                while (read < count && (n = _reader.Read(buffer, read, count - read)) > 0) read += n;
                // Past the end of the file the buffer stays zero: the device hears silence.
                sent += count;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
            }
        }

        public void Dispose()
        {
            StopRecording();
            _reader.Dispose();
        }
    }
}

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : NAudio.CoreAudioApi.WasapiCapture
    {
        public WasapiLoopbackCapture(NAudio.CoreAudioApi.MMDevice captureDevice) : base(captureDevice)
        {
        }
    }
}
