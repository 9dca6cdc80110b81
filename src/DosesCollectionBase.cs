/*
 * Keeps an ordered list of doses of one DoseItem subtype and raises collection and property change
 * events so WPF lists bound to it update. Each change runs UpdateSummary before CollectionChanged
 * fires, letting subclasses refresh totals first. The file and string-collection methods store a
 * list as one file path per line and rebuild it by parsing each path with DoseFileParser,
 * converting parsed doses into the collection's item type when needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;

namespace ZalveLix
{
    /// <summary>
    /// The new() constraint lets AddFromFile create an item of type T and copy a parsed dose into
    /// it.
    /// </summary>
    public class DosesCollectionBase<T> : DependencyObject, ICollection<T>, INotifyCollectionChanged, INotifyPropertyChanged where T : DoseItem, new()
    {
        #region [ Events ]
        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region [ Fields ]
        protected Collection<T> _doses = new Collection<T>();
        #endregion

        #region [ Construction ]
        public DosesCollectionBase()
        {
        }
        #endregion

        #region [ Notify Property Changed ]
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Runs after each Add, Remove, Clear and Insert and before CollectionChanged is raised;
        /// overrides call this base so Count is still announced.
        /// </summary>
        protected virtual void UpdateSummary()
        {
            NotifyPropertyChanged("Count");
        }
        #endregion

        #region [ Collection Implementation ]
        public void Add(T item)
        {
            _doses.Add(item);

            UpdateSummary();

            // The index reported is the new last position, Count - 1 after the add.
            if (CollectionChanged != null)
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, _doses.Count - 1));
        }

        public bool Remove(T item)
        {
            // The index has to be taken before removing, because afterwards IndexOf no longer
            // finds the item and the Remove event needs the old position; Collection.Remove takes
            // out the first match, the same position IndexOf found.
            int index = _doses.IndexOf(item);

            bool isRemoved = _doses.Remove(item);
            if (isRemoved)
            {
                UpdateSummary();

                if (CollectionChanged != null)
                    CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
            }

            return isRemoved;
        }

        public void Clear()
        {
            _doses.Clear();

            UpdateSummary();

            // Clear reports Reset instead of listing the removed items.
            if (CollectionChanged != null)
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool Contains(T item)
        {
            return _doses.Contains(item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            _doses.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return _doses.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _doses.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _doses.GetEnumerator();
        }

        public int IndexOf(T dose)
        {
            return _doses.IndexOf(dose);
        }

        /// <summary>
        /// The indexer is read-only, so changes go through Add, Insert and Remove, which raise the
        /// change events.
        /// </summary>
        public T this[int index]
        {
            get { return _doses[index]; }
        }

        public void Insert(int index, T item)
        {
            _doses.Insert(index, item);

            UpdateSummary();

            if (CollectionChanged != null)
                CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }
        #endregion

        #region [ File Input Output ]
        /// <summary>
        /// Reads a UTF-16 list as written by SaveToFile and returns how many doses were added. Any
        /// exception while opening, reading or parsing is swallowed and gives 0, even when some
        /// doses were already added before it was thrown.
        /// </summary>
        public int LoadFromFile(string fileName)
        {
            try
            {
                using (System.IO.FileStream fs = new FileStream(fileName, FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                {
                    StreamReader sr = new StreamReader(fs, Encoding.Unicode);
                    return LoadFromString(sr.ReadToEnd());
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Trimming drops the '\r' that Split('\n') leaves on lines written with WriteLine on
        /// Windows, and turns the blank piece after the final newline into an empty string that is
        /// skipped. Example: "a.dose\r" becomes "a.dose".
        /// </summary>
        public bool AddFromFile(string fileName)
        {
            fileName = fileName.Trim();
            if (fileName.Length > 0)
            {
                DoseItem dose = DoseFileParser.LoadFile(fileName);
                if (dose.LoadResult == ParsingResult.Successful)
                {
                    // A parsed dose already of type T is added as it is; otherwise a new T is
                    // filled through CopyFrom, which lets a subclass such as PlayDoseItem compute
                    // its own values.
                    if (dose is T)
                    {
                        Add((T)dose);
                    }
                    else 
                    {
                        T newDose = new T();
                        newDose.CopyFrom(dose);
                        Add(newDose);
                    }
                    return true;
                }
            }

            return false;
        }

        public int LoadFromString(string queueList)
        {
            int added = 0;

            // Each piece between '\n' characters is taken as one path.
            foreach (string item in queueList.Split('\n'))
            {
                if (AddFromFile(item))
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// Same as LoadFromString but over a StringCollection, such as one filled by
        /// SaveToCollection; exceptions are not caught here.
        /// </summary>
        public int LoadFromCollection(StringCollection col)
        {
            int added = 0;

            foreach (string item in col)
            {
                if (AddFromFile(item))
                {
                    added++;
                }
            }

            return added;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file; each dose's FileName goes on its own line in
        /// UTF-16 so LoadFromFile can read it back. Any exception gives false and may leave a
        /// partly written file.
        /// </summary>
        public bool SaveToFile(string fileName)
        {
            try
            {
                using (System.IO.FileStream fs = new FileStream(fileName, FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                {
                    using (StreamWriter sw = new StreamWriter(fs, Encoding.Unicode))
                    {
                        foreach (T dose in _doses)
                        {
                            sw.WriteLine(dose.FileName);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces the contents of col with the paths in list order; the result is always true.
        /// </summary>
        public bool SaveToCollection(StringCollection col)
        {
            col.Clear();

            foreach (T dose in _doses)
            {
                col.Add(dose.FileName);
            }

            return true;
        }
        #endregion  
    }
}
