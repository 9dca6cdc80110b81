/*
 * Playback list of PlayDoseItem values that also keeps the sum of their durations.
 */
namespace ZalveLix
{
    public class PlayDosesCollection : DosesCollectionBase<PlayDoseItem> 
    {
        protected double _totalDuration;

        public PlayDosesCollection()
            : base()
        {
        }

        /// <summary>
        /// Recomputed from every item after each add, insert, remove or clear. Example: items of 60
        /// and 90 give 150, and after Clear the total is 0.
        /// </summary>
        protected override void UpdateSummary()
        {
            base.UpdateSummary();

            double totalDuration = 0.0;
            foreach (PlayDoseItem item in _doses)
            {
                totalDuration += item.Duration;
            }

            Duration = totalDuration;
        }

        public double Duration
        {
            get 
            {
                return _totalDuration;            
            }
            // Notifies only when the total actually changes.
            protected set
            {
                if (_totalDuration != value)
                {
                    _totalDuration = value;
                    NotifyPropertyChanged("Duration");
                }
            }
        }
    }
}
