/*
 * Dose item for export lists that adds the size of the dose's export data, how much of it has been
 * exported, and a percentage that bound views follow through change notifications.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Controls;

namespace ZalveLix
{
    public class ExportDoseItem : DoseItem
    {
        protected double _exportSize;
        protected double _exportProgress;

        public ExportDoseItem()
        {
        }

        /// <summary>
        /// base(dose) already runs the overridden CopyFrom, which sets ExportSize; this line sets
        /// it again from the same AudioData.
        /// </summary>
        public ExportDoseItem(DoseItem dose) : base(dose) 
        {
            ExportSize = SbaExporter.GetExportDataSize(AudioData);
        }

        /// <summary>
        /// ExportSize stays 0 here.
        /// </summary>
        public ExportDoseItem(ParsingResult parsingResult) : base(parsingResult)
        {
        }

        public ExportDoseItem(bool personalized, string name, string description, string audio, string signature, Bitmap thumbnail, string path)
            : base(personalized, name, description, audio, signature, thumbnail, path)
        {
            ExportSize = SbaExporter.GetExportDataSize(AudioData);
        }

        public override void CopyFrom(DoseItem dose)
        {
            base.CopyFrom(dose);

            ExportSize = SbaExporter.GetExportDataSize(AudioData);
        }

        public double ExportSize
        {
            get
            {
                return _exportSize;
            }
            set
            {
                _exportSize = value;
                // Both setters also announce ExportPercentage, because it is computed from these
                // two fields.
                NotifyPropertyChanged("ExportSize");
                NotifyPropertyChanged("ExportPercentage");
            }
        }

        public double ExportProgress
        {
            get
            {
                return _exportProgress;
            }
            set
            {
                _exportProgress = value;
                NotifyPropertyChanged("ExportProgress");
                NotifyPropertyChanged("ExportPercentage");
            }
        }

        public double ExportPercentage
        {
            get
            {
                // Example: progress 250 of size 1000 gives 25. A size of 0 gives NaN or infinity
                // under double division, not an exception.
                return 100.0 * _exportProgress / _exportSize;
            }
        }
    }
}
