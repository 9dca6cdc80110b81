/*
 * Holds one parsed dose: its name, description, audio data as text, signature, thumbnail, file
 * path and the result of parsing it. A dose is built from its parts, which marks it loaded, or
 * from a ParsingResult alone to report an unsuccessful load, and it is copied into subclasses
 * through CopyFrom. The class raises no change notifications itself; NotifyPropertyChanged is
 * there for subclasses whose values change while in use.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ZalveLix.Utility;

namespace ZalveLix
{
    public class DoseItem : INotifyPropertyChanged
    {
        protected bool _personalized = false;
        protected string _signature;
        protected string _doseName;
        protected string _doseDescr;
        protected string _audioData;

        protected ImageSource _thumbnail;
        protected string _fsPath;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts at NotLoaded, so a dose made by the parameterless constructor reports IsLoaded
        /// false until CopyFrom brings in a loaded one.
        /// </summary>
        protected ParsingResult _loadResult = ParsingResult.NotLoaded;

        public DoseItem()
        {
        }

        /// <summary>
        /// Goes through the virtual CopyFrom, so in a subclass the subclass override runs here,
        /// before the subclass constructor body.
        /// </summary>
        public DoseItem(DoseItem dose)
        {
            CopyFrom(dose);
        }

        /// <summary>
        /// Carries only the parse outcome; every other field stays null or false.
        /// </summary>
        public DoseItem(ParsingResult parsingResult)
        {
            _loadResult = parsingResult;
        }

        public DoseItem(bool personalized, string name, string description, string audio, string signature, Bitmap thumbnail, string path)
        {
            _personalized = personalized;
            _doseName = name;
            _doseDescr = description;
            _audioData = audio;
            _signature = signature;

            _fsPath = path;

            // A null thumbnail leaves Thumbnail null.
            if (thumbnail != null)
            {
                // GetHbitmap creates a GDI bitmap handle; the WPF image is built from it first and
                // only then is the handle passed to WinAPI.DeleteObject, because the image has to
                // be read from the handle.
                IntPtr hBitmap = thumbnail.GetHbitmap();
                _thumbnail = Imaging.CreateBitmapSourceFromHBitmap( hBitmap, 
                                                                    IntPtr.Zero, 
                                                                    Int32Rect.Empty, 
                                                                    BitmapSizeOptions.FromEmptyOptions());

                WinAPI.DeleteObject(hBitmap);
            }

            _loadResult = ParsingResult.Successful;
        }

        public virtual void CopyFrom(DoseItem dose)
        {
            if (dose == null) return;

            _loadResult = dose._loadResult;

            // Only a successfully loaded source brings its data; from any other source just the
            // result is taken and this item's other fields keep their values.
            if (_loadResult == ParsingResult.Successful)
            {
                _personalized = dose._personalized;
                _doseName = dose._doseName;
                _doseDescr = dose._doseDescr;
                _audioData = dose._audioData;
                _signature = dose._signature;

                // The thumbnail object is shared between source and copy, not duplicated.
                _thumbnail = dose._thumbnail;
                _fsPath = dose._fsPath;
            }
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool IsLoaded
        {
            get { return (_loadResult == ParsingResult.Successful); }
        }

        public ParsingResult LoadResult
        {
            get { return _loadResult; }
        }

        public bool IsPersonalized
        {
            get { return _personalized; }
        }

        public ImageSource Thumbnail
        {
            get { return _thumbnail; }
        }

        public string DoseName
        {
            get { return _doseName; }
        }

        public string Description
        {
            get { return _doseDescr; }
        }

        public string AudioData
        {
            get { return _audioData; }
        }

        public string Signature
        {
            get { return _signature; }
        }

        public string FileName
        {
            get { return _fsPath; }
            // Setting the path raises no change notification.
            set { _fsPath = value; }
        }
    }
}
