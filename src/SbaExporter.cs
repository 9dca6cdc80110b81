/*
 * Exports one dose at a time to an MP3 file. Export renders the dose's Audio through SbaSequence
 * as 16-bit 44.1 kHz stereo PCM and encodes it at 320 kbit/s with Media Foundation on a
 * background thread (EncodeToMp3 starts Media Foundation itself). The PCM passes through a
 * counter, whose byte count becomes the dose's ExportProgress, in the unit of ExportSize, on
 * every Tick. ExportComplete is raised on the UI thread once the file is written and closed.
 * Cancel makes the counter report the end of the audio, so the encoder finishes early, and waits
 * for the thread, so the file is closed when it returns; a cancelled export raises no
 * ExportComplete, and neither does a failed one, which is only traced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Threading;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalveLix
{
    public class SbaExporter
    {
        /// <summary>
        /// Bytes per stereo sample of 16-bit PCM.
        /// </summary>
        private const int BytesPerFrame = 4;

        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timer;
        private Thread _thread;
        /// <summary>
        /// The counter of the running export, null when none runs. A finished thread whose counter
        /// is no longer this one belongs to a cancelled export and is ignored.
        /// </summary>
        private CountingWaveProvider _source;
        private ExportDoseItem _dose;
        private bool _isExporting;

        public event EventHandler Tick;
        public event EventHandler ExportComplete;

        public SbaExporter()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher);
            _timer.Interval = TimeSpan.FromMilliseconds(250);
            _timer.Tick += OnTimerTick;
        }

        /// <summary>
        /// Bytes of 16-bit 44.1 kHz stereo PCM that a dose's Audio renders; 0 when there is no
        /// Audio.
        /// </summary>
        public static double GetExportDataSize(string audio)
        {
            if (string.IsNullOrEmpty(audio))
            {
                return 0;
            }

            return SbaSequence.FrameAt(SbaSequence.Parse(audio).DurationMilliseconds) * BytesPerFrame;
        }

        public bool IsExporting
        {
            get { return _isExporting; }
        }

        /// <summary>
        /// Starts exporting the dose to fileName; true when the export has started.
        /// </summary>
        public bool Export(ExportDoseItem dose, string fileName)
        {
            CountingWaveProvider source;
            try
            {
                SbaSequence sequence = SbaSequence.Parse(dose.AudioData);
                source = new CountingWaveProvider(new SampleToWaveProvider16(sequence.CreateSampleProvider()));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Could not export " + dose.DoseName + ": " + ex.Message);
                return false;
            }

            _dose = dose;
            _dose.ExportProgress = 0;
            _source = source;
            _isExporting = true;

            _thread = new Thread(() => Encode(source, fileName));
            _thread.IsBackground = true;
            _thread.Start();
            _timer.Start();

            Trace.WriteLine("Exporting " + dose.DoseName + " to " + fileName);
            return true;
        }

        /// <summary>
        /// Stops the running export and returns once its file is closed.
        /// </summary>
        public void Cancel()
        {
            if (!_isExporting)
            {
                return;
            }

            _source.Cancel();
            _thread.Join();
            Finish();
            Trace.WriteLine("Export of " + _dose.DoseName + " cancelled.");
        }

        /// <summary>
        /// Runs on the export thread; the result goes back to the UI thread.
        /// </summary>
        private void Encode(CountingWaveProvider source, string fileName)
        {
            Exception error = null;
            try
            {
                using (FileStream stream = File.Create(fileName))
                {
                    MediaFoundationEncoder.EncodeToMp3(source, stream, 320000);
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            _dispatcher.BeginInvoke(new Action(() => OnEncodeEnded(source, error)));
        }

        private void OnEncodeEnded(CountingWaveProvider source, Exception error)
        {
            if (source != _source)
            {
                return;
            }

            Finish();
            if (error != null)
            {
                Trace.WriteLine("Export of " + _dose.DoseName + " failed: " + error.Message);
                return;
            }

            _dose.ExportProgress = source.BytesRead;
            Trace.WriteLine("Exported " + _dose.DoseName);
            if (ExportComplete != null)
            {
                ExportComplete(this, EventArgs.Empty);
            }
        }

        private void Finish()
        {
            _timer.Stop();
            _thread = null;
            _source = null;
            _isExporting = false;
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            _dose.ExportProgress = _source.BytesRead;
            if (Tick != null)
            {
                Tick(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Passes the PCM on to the encoder, counting its bytes; after Cancel it reports the end.
        /// </summary>
        private class CountingWaveProvider : IWaveProvider
        {
            private readonly IWaveProvider _source;
            private long _bytesRead;
            private volatile bool _cancelled;

            public CountingWaveProvider(IWaveProvider source)
            {
                _source = source;
            }

            public WaveFormat WaveFormat
            {
                get { return _source.WaveFormat; }
            }

            public long BytesRead
            {
                get { return Interlocked.Read(ref _bytesRead); }
            }

            public void Cancel()
            {
                _cancelled = true;
            }

            public int Read(Span<byte> buffer)
            {
                if (_cancelled)
                {
                    return 0;
                }

                int read = _source.Read(buffer);
                Interlocked.Add(ref _bytesRead, read);
                return read;
            }
        }
    }
}
