/*
 * Dose item for playback lists that adds a duration, the current position, a playing flag and a
 * play percentage that bound views follow through change notifications.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
    public class PlayDoseItem : DoseItem
    {
        protected double _playProgress;
        protected double _duration;
        protected bool _isPlaying;

        public PlayDoseItem()
        {
        }

        /// <summary>
        /// base(dose) already runs the overridden CopyFrom, which sets Duration from AudioData; it
        /// is set again here.
        /// </summary>
        public PlayDoseItem(DoseItem dose) : base(dose) 
        {
            Duration = SbaPlayer.GetAudioDataDuration(AudioData);
        }

        /// <summary>
        /// Duration stays 0 here.
        /// </summary>
        public PlayDoseItem(ParsingResult parsingResult) : base(parsingResult)
        {
        }

        public PlayDoseItem(bool personalized, string name, string description, string audio, string signature, Bitmap thumbnail, string path) 
            : base(personalized, name, description, audio, signature, thumbnail, path)
        {
            Duration = SbaPlayer.GetAudioDataDuration(AudioData);
        }

        public override void CopyFrom(DoseItem dose)
        {
            base.CopyFrom(dose);

            // PlayDosesCollection sums durations only when its contents change, so changing
            // Duration on an item already in a collection leaves that collection's total as it
            // was.
            Duration = SbaPlayer.GetAudioDataDuration(AudioData);
        }

        public double Duration
        {
            get
            {
                return _duration;
            }
            set
            {
                _duration = value;
                // Both Duration and PlayProgress also announce PlayPercentage, because it is
                // derived from them.
                NotifyPropertyChanged("Duration");
                NotifyPropertyChanged("PlayPercentage");
            }
        }

        public double PlayProgress
        {
            get
            {
                return _playProgress;
            }
            set
            {
                _playProgress = value;
                NotifyPropertyChanged("PlayProgress");
                NotifyPropertyChanged("PlayPercentage");
            }
        }

        public double PlayPercentage
        {
            get 
            { 
                // Example: progress 30 with duration 120 gives 25. With Duration 0, double
                // division gives NaN or infinity instead of throwing.
                return 100.0 * _playProgress / _duration;
            }
        }

        public bool IsPlaying
        {
            get
            {
                return _isPlaying;
            }
            set
            {
                _isPlaying = value;
                NotifyPropertyChanged("IsPlaying");
            }
        }
    }
}
