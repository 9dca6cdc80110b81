/*
 * Plays one dose's sequence on the sound card. Play renders the dose's Audio through SbaSequence,
 * a VolumeSampleProvider and a WaveOut device (NAudio's event-driven waveOut player, called
 * WaveOutEvent before NAudio 3). Pause, Resume and Stop act only from the state they leave, and
 * each real change raises PlaybackStateChanged once on the UI thread captured at construction:
 * at once for the calls, and through the dispatcher when the sequence reaches its end. While
 * playing, a timer sets the dose's PlayProgress and raises Tick a few times a second.
 */
using System;
using System.Diagnostics;
using System.Windows.Threading;

using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZalveLix
{
    public class SbaPlayer
    {
        /// <summary>
        /// The UI thread's dispatcher; the natural end is passed to it, and the timer runs on it.
        /// </summary>
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The output of the dose being played, null while stopped. A PlaybackStopped event from
        /// any other device only disposes that device.
        /// </summary>
        private WaveOut _waveOut;
        private SbaSampleProvider _sequenceProvider;
        private VolumeSampleProvider _volumeProvider;
        private PlayDoseItem _dose;
        private PlaybackState _state = PlaybackState.Stopped;
        private double _volume = 100;

        public event EventHandler<PlaybackStateEventArgs> PlaybackStateChanged;
        public event EventHandler Tick;

        public SbaPlayer()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _timer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher);
            _timer.Interval = TimeSpan.FromMilliseconds(250);
            _timer.Tick += OnTimerTick;
        }

        /// <summary>
        /// Duration of a dose's Audio in milliseconds; 0 when there is no Audio.
        /// </summary>
        public static double GetAudioDataDuration(string audio)
        {
            if (string.IsNullOrEmpty(audio))
            {
                return 0;
            }

            return SbaSequence.Parse(audio).DurationMilliseconds;
        }

        public PlaybackState State
        {
            get { return _state; }
        }

        public bool IsPlaying
        {
            get { return _state == PlaybackState.Playing; }
        }

        public bool IsPaused
        {
            get { return _state == PlaybackState.Paused; }
        }

        /// <summary>
        /// From 0 to 100, the dose volume slider's value; it applies at once, also while playing.
        /// </summary>
        public double Volume
        {
            get { return _volume; }
            set
            {
                _volume = value;
                if (_volumeProvider != null)
                {
                    _volumeProvider.Volume = (float)(_volume / 100.0);
                }
            }
        }

        /// <summary>
        /// Plays the dose's sequence from its start. Called while stopped.
        /// </summary>
        public void Play(PlayDoseItem dose)
        {
            _dose = dose;
            _dose.PlayProgress = 0;

            _sequenceProvider = SbaSequence.Parse(dose.AudioData).CreateSampleProvider();
            _volumeProvider = new VolumeSampleProvider(_sequenceProvider);
            _volumeProvider.Volume = (float)(_volume / 100.0);

            _waveOut = new WaveOut();
            _waveOut.PlaybackStopped += OnPlaybackStopped;
            _waveOut.Init(_volumeProvider);
            _waveOut.Play();

            _timer.Start();
            SetState(PlaybackState.Playing);
        }

        public void Pause()
        {
            if (_state != PlaybackState.Playing)
            {
                return;
            }

            _waveOut.Pause();
            _timer.Stop();
            SetState(PlaybackState.Paused);
        }

        public void Resume()
        {
            if (_state != PlaybackState.Paused)
            {
                return;
            }

            _waveOut.Play();
            _timer.Start();
            SetState(PlaybackState.Playing);
        }

        /// <summary>
        /// Forgets the device before stopping it, so its PlaybackStopped only disposes it and this
        /// stop raises no second Stopped.
        /// </summary>
        public void Stop()
        {
            if (_state == PlaybackState.Stopped)
            {
                return;
            }

            _timer.Stop();
            WaveOut waveOut = _waveOut;
            _waveOut = null;
            _volumeProvider = null;
            waveOut.Stop();
            SetState(PlaybackState.Stopped);
        }

        private void SetState(PlaybackState state)
        {
            _state = state;
            if (PlaybackStateChanged != null)
            {
                PlaybackStateChanged(this, new PlaybackStateEventArgs(state));
            }
        }

        /// <summary>
        /// Raised by a device when it was stopped, its sequence ended or it failed, on whatever
        /// thread the device uses.
        /// </summary>
        private void OnPlaybackStopped(object sender, StoppedEventArgs e)
        {
            _dispatcher.BeginInvoke(new Action(() => OnOutputEnded((WaveOut)sender, e.Exception)));
        }

        /// <summary>
        /// The device has finished, so it is disposed here. Only the current device's end is the
        /// sequence's natural end (or a device failure); one that was stopped by the user is no
        /// longer current.
        /// </summary>
        private void OnOutputEnded(WaveOut waveOut, Exception exception)
        {
            waveOut.Dispose();
            if (waveOut != _waveOut)
            {
                return;
            }

            if (exception != null)
            {
                Trace.WriteLine("Dose playback failed: " + exception.Message);
            }
            else
            {
                Trace.WriteLine("Dose " + _dose.DoseName + " reached its end.");
            }

            _dose.PlayProgress = _sequenceProvider.RenderedMilliseconds;
            _timer.Stop();
            _waveOut = null;
            _volumeProvider = null;
            SetState(PlaybackState.Stopped);
        }

        private void OnTimerTick(object sender, EventArgs e)
        {
            _dose.PlayProgress = _sequenceProvider.RenderedMilliseconds;
            if (Tick != null)
            {
                Tick(this, EventArgs.Empty);
            }
        }
    }
}
