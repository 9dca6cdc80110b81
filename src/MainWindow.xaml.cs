using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Collections;
using System.Windows.Media;
using ZalveLix.Skins;
using ZalveLix.Windows;
using System.Windows.Media.Imaging;
using System.Reflection;
using System.Windows.Documents;
using System.ComponentModel;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Media.Animation;
using System.Collections.Specialized;
using AutoUpdaterDotNET;
using System.Text;
using System.Data;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Markup;
using System.Windows.Media.Media3D;
using Newtonsoft.Json;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Media.Effects;
using ZalveLix.Controls;
using File = System.IO.File;

namespace ZalveLix
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The skin that is currently loaded, or null before the first ChangeSkin call or after
        /// ChangeSkin(null). Its Name chooses the SelectedSkin code saved to settings, the colour
        /// of the queue remove buttons and which skin menu item is marked and disabled.
        /// </summary>
        private ZalveLix.Skins.SkinBase _activeSkin;
        /// <summary>
        /// Sum of Duration for every queue item before the active dose, in the same unit as
        /// PlayDoseItem.Duration. The timer tick adds the active dose's PlayProgress to it to get
        /// the total played. UpdateElapsedSumm recomputes it from queue positions, and stops and
        /// resets set it to zero.
        /// </summary>
        private double _elapsedSumm;
        /// <summary>
        /// Held only while the radio window is open. RadioWindow_Closed sets it back to null, and
        /// OnRadioButtonClick creates a new window only when it is null, so there is at most one.
        /// </summary>
        private zalveLixRadio radioWindow;
        /// <summary>
        /// Same single-instance pattern as radioWindow, managed by OnBlogButtonClick and
        /// BlogWindow_Closed.
        /// </summary>
        private zalveLixBlog blogWindow;
        /// <summary>
        /// Reused while its IsLoaded is true; OnChangelog makes a new instance once the old one has
        /// closed.
        /// </summary>
        private Changelog changelogWindow;
        private bool isRadioClosedProgrammatically;
        private bool isBlogClosedProgrammatically;
        /// <summary>
        /// Decides where the updater handler reports its result: true sends it to
        /// UpdateCheckWindow.Instance, false uses a MessageBox or stays silent. The handler sets it
        /// back to false after every check.
        /// </summary>
        public bool isManualCheck;
        /// <summary>
        /// Read from ShowActivityMonitorOnStartup in settings. OnWindowLoaded uses it to decide
        /// whether to open the Activity Monitor, and SaveSettingsToFile writes it back.
        /// </summary>
        public bool lastShowActivityMonitorValue;
        /// <summary>
        /// Background music starts on play or resume only when this is true and backgroundFilePath
        /// is not empty; UnloadBackgroundMusic clears both together.
        /// </summary>
        private bool playBackgroundSound;
        /// <summary>
        /// Copied from the loop checkbox when playback starts from Stopped.
        /// BackgroundMusicPlayer_MediaEnded reads it to choose between restarting the track and
        /// unloading it.
        /// </summary>
        private bool loopBackgroundSound;

        /// <summary>
        /// Static handle to the one main window. It is set in the constructor after the settings
        /// have loaded, so it is still null while LoadSettingsFromFile runs.
        /// </summary>
        public static MainWindow Instance { get; private set; }
        /// <summary>
        /// Static slot used by ShowActivityMonitor as a single-instance guard. Both close handlers
        /// call Close on it through a null-conditional, so an empty slot is tolerated.
        /// </summary>
        public static ActivityMonitorWindow ActivityMonitorInstance { get; set; }
        /// <summary>
        /// Filled once by LoadSkins in the order of its skinNames array. Every skin lookup is
        /// FirstOrDefault on an exact Name match, so a name that failed to load gives null.
        /// </summary>
        private List<SkinBase> _skins = new List<SkinBase>();

        /// <summary>
        /// Turns a skin display name into the code stored under SelectedSkin; GetSkinNameFromCode
        /// is its inverse. Any name not listed, including string.Empty, falls to the default code,
        /// so ChangeSkin(null) saves the same code as System Light. A new skin needs entries in
        /// this switch, in GetSkinNameFromCode, in the skinNames array in LoadSkins and in
        /// skinColors.
        /// </summary>
        private string GetSkinCode(string skinName)
        {
            switch (skinName)
            {
                case "System Light": return "SLT123";
                case "System Dark": return "SDK456";
                case "Anniversary Orange": return "AOR789";
                case "Azure Frost": return "AFZ923";
                case "Cherry Blossom": return "CHB234";
                case "Citrine Twilight": return "CTT876";
                case "Clear Waters": return "CLW654";
                case "Coral Cove": return "CLC321";
                case "Emerald Grove": return "EMG543";
                case "Mahogany Mist": return "MHT654";
                case "Scarlet Shadow": return "SSW234";
                case "Solar Eclipse": return "SLE987";
                case "Terracotta Fusion": return "TCF432";
                case "Violet Veil": return "VVL765";
                default: return "SLT123"; // Default System Light if skin not found
            }
        }

        // INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for bindings that resolve against this window, since the
        /// constructor sets DataContext to this. The markup binds IsLoadDosesButtonEnabled,
        /// CanClearQueue, IsBuyDosesButtonEnabled and IsExportButtonEnabled this way. With no
        /// subscribers it does nothing.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Backing field for ActiveDose. Code in this class reads the field directly but writes
        /// through the property so bindings are notified.
        /// </summary>
        private PlayDoseItem _activeDose;
        /// <summary>
        /// The dose now loaded into the player, or null when nothing is active. The setter is
        /// protected, and SetActiveDose is the intended way in because it also resets progress and
        /// labels.
        /// </summary>
        public PlayDoseItem ActiveDose
        {
            get { return _activeDose; }
            protected set
            {
                _activeDose = value;
                NotifyPropertyChanged("ActiveDose");
            }
        }

        /// <summary>
        /// Exposes the same SbaPlayer instance held in _player, so outside callers and this class
        /// drive one player.
        /// </summary>
        public SbaPlayer Player
        {
            get { return _player; }
        }

        /// <summary>
        /// The dose player. The constructor subscribes OnPlaybackStateChanged and
        /// OnPlaybackTimerTick to its events, and its Volume takes the raw 0 to 100 slider value.
        /// </summary>
        internal SbaPlayer _player = new SbaPlayer();
        /// <summary>
        /// Plays the optional background track. MediaPlayer.Volume runs from 0.0 to 1.0, which is
        /// why every slider value is divided by 100 before it is applied.
        /// </summary>
        internal MediaPlayer _backgroundMusicPlayer = new MediaPlayer();
        /// <summary>
        /// True means the next Stopped state must not move on to the next dose. It starts true so a
        /// Stopped event before any playback is ignored. BeginPlayback sets it false, and every UI
        /// stop and shutdown sets it true before calling Stop.
        /// </summary>
        internal bool _manualStop = true;
        /// <summary>
        /// Backing fields for the bound IsEnabled properties. All three start true, and
        /// OnPlaybackStateChanged and UpdateButtonStates keep them true only while the player is
        /// stopped.
        /// </summary>
        private bool _isLoadDosesButtonEnabled = true;
        private bool _isBuyDosesButtonEnabled = true;
        private bool _isExportButtonEnabled = true;
        /// <summary>
        /// When true, OnWindowLoaded shows WhatsNewWindow as a modal dialog before the rest of the
        /// startup work.
        /// </summary>
        public bool showWhatsNew = true;
        /// <summary>
        /// NaN means no position has been saved. ShowActivityMonitor applies the pair only when
        /// both values are numbers.
        /// </summary>
        public double ActivityMonitorTop { get; set; } = double.NaN;
        public double ActivityMonitorLeft { get; set; } = double.NaN;
        /// <summary>
        /// Full path of the background track; an empty string means none. It drives which of the
        /// Load/Unload MP3 buttons is enabled and the " with ... Background" label. Through the
        /// Unload MP3 button's enabled state it also blocks moodscapes.
        /// </summary>
        private string backgroundFilePath = string.Empty;
        /// <summary>
        /// Created with an initial and maximum count of one, so at most one holder at a time.
        /// </summary>
        private readonly SemaphoreSlim _stateSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set by CopyEmbeddedVisMp4Files to the Visualizations extraction folder.
        /// LoadVisualizations lists this folder and MainWindow_Closing deletes it, so the copy must
        /// run before the menu is built.
        /// </summary>
        private string tempFolderPath;
        /// <summary>
        /// Colour for the queue remove buttons, keyed by exact skin Name.
        /// UpdateRemoveButtonBackground looks it up, and a skin without an entry keeps whatever
        /// brush was applied before.
        /// </summary>
        Dictionary<string, SolidColorBrush> skinColors = new Dictionary<string, SolidColorBrush>
        {
                {"Coral Cove", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fdf6e3")) },
                {"Clear Waters", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE0FFFF")) },
                {"Solar Eclipse", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#eed718")) },
                {"Azure Frost", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFADD8E6")) },
                {"Emerald Grove", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF90EE90")) },
                {"Terracotta Fusion", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#e7e8d1")) },
                {"Cherry Blossom", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFFFB6C1")) },
                {"Violet Veil", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#d3c5e5")) },
                {"Mahogany Mist", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#c78249")) },
                {"Scarlet Shadow", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#a15757")) },
                {"Citrine Twilight", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFDAA520")) },
                {"Anniversary Orange", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f7dbc5")) }, // Free Versions Only
                {"System Dark", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFA9A9A9")) }, // Free Versions Only
                {"System Light", new SolidColorBrush((Color)ColorConverter.ConvertFromString("#f0f0f0")) }, // Free Versions Only
        };

        /// <summary>
        /// Startup order matters here. Controls exist only after InitializeComponent, skins must be
        /// loaded before any setting names one, and the media folders must be filled before the
        /// menus that list them are built.
        /// </summary>
        public MainWindow()
        {
            // Creates the named controls and the Window resources. LoadSkins needs skinsMenu and
            // the SkinMenuItemStyle resource from here.
            InitializeComponent();
            // Must run before LoadSettingsFromFile and ApplySelectedSkin, which look skins up by
            // name in _skins; with an empty list no skin could be applied.
            LoadSkins(); // Adding Dark and Light Skins

            // Create a Settings.cfg File if it doesn't exists
            string tempFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp/zalveLix");
            string settingsFilePath = System.IO.Path.Combine(tempFolderPath, "Settings.cfg");
            // Ensures the folder exists so the settings writers below can create Settings.cfg.
            if (!Directory.Exists(tempFolderPath))
            {
                Directory.CreateDirectory(tempFolderPath);
            }
            // First run: writes a file holding only a SelectedSkin line, so the readers that
            // follow always find a skin code.
            if (!File.Exists(settingsFilePath))
            {
                SaveSelectedSkinToConfig("System Light");
            }

            // Restores the queue, checkboxes, volumes, monitor position and skin from the saved
            // key=value lines.
            LoadSettingsFromFile();
            // Set only after settings are restored, so nothing reached from LoadSettingsFromFile
            // can use Instance.
            Instance = this;
            // Hooks playback state changes into the queue and button logic.
            _player.PlaybackStateChanged += OnPlaybackStateChanged;
            // Makes the IsEnabled bindings in the markup resolve against this window's properties.
            DataContext = this;

            // Sends every Trace.WriteLine in the application to CustomTraceListener as well.
            Trace.Listeners.Add(new Windows.CustomTraceListener());

            // Disabling debug trace for resources
            TextWriterTraceListener listener = new TextWriterTraceListener(TextWriter.Null);
            // Gives both WPF trace sources a listener that writes to TextWriter.Null.
            System.Diagnostics.PresentationTraceSources.ResourceDictionarySource.Listeners.Add(listener);
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Add(listener);

            // Default Trace Listener and Verbose
            System.Diagnostics.PresentationTraceSources.ResourceDictionarySource.Listeners.Remove("Default");
            // With the "Default" listener removed from both sources, the null-writer listener is
            // the only one left, so resource and binding diagnostics are discarded.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Listeners.Remove("Default");
            // Initial text; SetActiveDose(null) puts the same string back whenever playback ends.
            doseLabel.Content = "No Active Dose";

            // Settings and Theme
            ApplySelectedSkin();

            // MainWindow - Added Auto Update
            InitializeAutoUpdater();

            // Regular Constructor Code
            Closing += MainWindow_Closing;
            // The window title comes from Utility.FS.ProductName.
            Title = Utility.FS.ProductName;
            // The copies below must finish before LoadVisualizations and LoadMoodscapes, which
            // list the extracted files through tempFolderPath and tempMoodFolderPath set by these
            // methods.
            CopyEmbeddedVisMp4Files(); // Update Visualization
            CopyEmbeddedMoodMp3Files(); // Update Moodscape
            CopyEmbeddedMoodMp4Files(); // Update Moodscape
            // Also reloads the Librarian library once the dose files are in place.
            CopyDoseFilesToDocuments();  // Copy .drg files to Documents folder
            CopySbaGenDllCode(); // Copy the SBaGen.dll Code Folder files to Documents folder
            CopyEmbeddedSystemBeep(); // Update Beep Between Doses
            CopyMp3LoopFilesToDocuments(); // Update MP3 Background Loop Files Copier
            // Builds the Visualizations menu from the .mp4 files extracted just above.
            LoadVisualizations();

            LoadMoodscapes();
            // Throws away any BackgroundFile and PlayBackgroundSound values read from settings, so
            // a background track never carries over to the next launch.
            playBackgroundSound = false; // Set to false initially
            backgroundFilePath = string.Empty; // Clear MP3 path on startup

            SaveSettingsToFile(); // Overwrite the settings file without any background audio

            // Tick drives the live progress labels. CollectionChanged recomputes sums and button
            // states whenever the queue is edited.
            _player.Tick += OnPlaybackTimerTick;
            Librarian.Queue.CollectionChanged += OnQueueChanged;
            // Fills the labels and button states for the queue restored from settings. Those adds
            // happened before OnQueueChanged was subscribed, so they triggered no UI refresh of
            // their own.
            UpdateQueueStatus();
            UpdateButtonStates();
        }

        /// <summary>
        /// Rewrites Settings.cfg from scratch on each call, because the StreamWriter's append flag
        /// is false. It writes one QueueItem line per dose in queue order, then the single-valued
        /// keys. The whole file is replaced, so any SelectedSkin line added earlier by
        /// SaveSelectedSkinToConfig gives way to the one written here. Errors are only traced;
        /// callers are not told.
        /// </summary>
        public void SaveSettingsToFile()
        {
            string tempFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp/zalveLix");
            if (!Directory.Exists(tempFolderPath))
            {
                Directory.CreateDirectory(tempFolderPath);
            }
            string settingsFilePath = Path.Combine(tempFolderPath, "Settings.cfg");

            Trace.WriteLine("Saving Settings.");
            try
            {
                using (StreamWriter file = new StreamWriter(settingsFilePath, false))
                {
                    // Save loaded doses
                    foreach (var dose in Librarian.Queue)
                    {
                        // LoadSettingsFromFile re-adds these lines in file order through
                        // AddFromFile, so queue order survives a restart.
                        file.WriteLine("QueueItem=" + dose.FileName);
                    }
                    // Save background file path
                    file.WriteLine("BackgroundFile=" + backgroundFilePath);
                    // Save play background sound value
                    file.WriteLine("PlayBackgroundSound=" + playBackgroundSound.ToString());
                    // Save background music toggle button state
                    file.WriteLine("BackgroundMusicCheckBox=" + backgroundMusicCheckBox.IsChecked.ToString());
                    // Save beep toggle button state
                    file.WriteLine("BeepBetweenDosesCheckBox=" + beepBetweenDosesCheckBox.IsChecked.ToString());
                    // Save skin
                    file.WriteLine("SelectedSkin=" + GetSkinCode(_activeSkin?.Name ?? "System Light"));
                    // Save volume levels
                    file.WriteLine("DoseVolume=" + _player.Volume.ToString());
                    file.WriteLine("BackgroundVolume=" + backgroundVolumeSlider.Value.ToString());
                    // Save Activity Monitor Countdown Timer Location
                    file.WriteLine("ActivityMonitorTop=" + this.ActivityMonitorTop.ToString());
                    // Both coordinates are written even when they are NaN, and
                    // LoadSettingsFromFile parses them back with double.Parse.
                    file.WriteLine("ActivityMonitorLeft=" + this.ActivityMonitorLeft.ToString());
                    // Save Activity Monitor Countdown Timer Visibility on Startup
                    file.WriteLine("ShowActivityMonitorOnStartup=" + this.lastShowActivityMonitorValue.ToString());
                    // Save What's New on startup
                    file.WriteLine("ShowWhatsNew=" + true.ToString());
                }
            }
            catch (Exception ex)
            {
                // A write failure leaves the settings unsaved without informing the user.
                Trace.WriteLine("Error saving settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Applies defaults to the controls, then reads every line and matches it by key prefix. A
        /// key that appears twice is set by its last line, and unrecognised lines are ignored. One
        /// exception, for example bool.Parse on a bad value, stops the loop; values applied before
        /// it stay, and the rest of the file is skipped.
        /// </summary>
        public void LoadSettingsFromFile()
        {
            string tempFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp/zalveLix");
            if (!System.IO.Directory.Exists(tempFolderPath))
            {
                System.IO.Directory.CreateDirectory(tempFolderPath);
            }
            string settingsFilePath = System.IO.Path.Combine(tempFolderPath, "Settings.cfg");

            // Set initial values with safety checks if elements might not be initialized
            doseVolumeSlider.Value = 50;
            // These defaults stand for any key missing from the file. Setting a slider's Value
            // raises ValueChanged, so OnDoseVolumeChanged and OnBgVolumeChanged also push the
            // volumes to the players; 100 here becomes 1.0 on the background player.
            backgroundVolumeSlider.Value = 100;
            backgroundMusicCheckBox.IsChecked = false;
            beepBetweenDosesCheckBox.IsChecked = true;

            // Without a file only the defaults above apply.
            if (File.Exists(settingsFilePath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(settingsFilePath);
                    Trace.WriteLine("Loading Settings.");

                    foreach (var line in lines)
                    {
                        if (line.StartsWith("QueueItem="))
                        {
                            // Split('=')[1] is the text between the first and second '=', so a
                            // value that itself contains '=' is cut short. For example,
                            // "QueueItem=a=b.drg" gives "a".
                            string assetPath = line.Split('=')[1];
                            // Adds to the shared queue. When the constructor calls this method,
                            // OnQueueChanged is not yet subscribed, so each add here does not
                            // refresh the UI.
                            Librarian.Queue.AddFromFile(assetPath);
                        }
                        else if (line.StartsWith("BackgroundFile="))
                        {
                            backgroundFilePath = line.Split('=')[1];
                            // A path that is not empty switches background playback on. A
                            // PlayBackgroundSound line read later in the file overrides this, and
                            // SaveSettingsToFile writes that key after BackgroundFile.
                            playBackgroundSound = !string.IsNullOrEmpty(backgroundFilePath);
                        }
                        else if (line.StartsWith("PlayBackgroundSound="))
                        {
                            // bool.Parse accepts "True" or "False" in any letter case and throws
                            // on anything else, which ends loading at that line.
                            playBackgroundSound = bool.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("BackgroundMusicCheckBox="))
                        {
                            backgroundMusicCheckBox.IsChecked = bool.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("BeepBetweenDosesCheckBox="))
                        {
                            beepBetweenDosesCheckBox.IsChecked = bool.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("SelectedSkin="))
                        {
                            string skinCode = line.Split('=')[1];
                            // An unknown code maps to System Light.
                            string selectedSkinName = GetSkinNameFromCode(skinCode);

                            // Force free skin if it is a premium skin. This means that a free installer while premium Skin Active
                            if (selectedSkinName != "System Light" && selectedSkinName != "System Dark" && selectedSkinName != "Anniversary Orange")
                            {
                                Trace.WriteLine("Free Edition launched with Premium Edition Skin. Resetting to System Light.");
                                selectedSkinName = "System Light"; // Reset to System Light or any default skin
                            }

                            // Null if that skin failed to load in LoadSkins; in that case the skin
                            // is left as it was.
                            _activeSkin = _skins.FirstOrDefault(s => s.Name == selectedSkinName);

                            if (_activeSkin != null)
                            {
                                // ChangeSkin also writes the SelectedSkin line back through
                                // SaveSelectedSkinToConfig.
                                ChangeSkin(_activeSkin);
                            }
                        }
                        else if (line.StartsWith("ActivityMonitorTop="))
                        {
                            // Parsed with the current culture; a value that does not parse throws
                            // and ends loading.
                            this.ActivityMonitorTop = double.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("ActivityMonitorLeft="))
                        {
                            this.ActivityMonitorLeft = double.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("ShowActivityMonitorOnStartup="))
                        {
                            this.lastShowActivityMonitorValue = bool.Parse(line.Split('=')[1]);
                        }
                        else if (line.StartsWith("ShowWhatsNew="))
                        {
                            showWhatsNew = true;
                        }
                        else if (line.StartsWith("DoseVolume="))
                        {
                            // Stored on the same 0 to 100 scale as the slider, so it is copied to
                            // both unchanged.
                            _player.Volume = double.Parse(line.Split('=')[1]);
                            doseVolumeSlider.Value = _player.Volume;
                        }
                        else if (line.StartsWith("BackgroundVolume="))
                        {
                            // Stored on the 0 to 100 slider scale. For example, 40 sets the player
                            // to 0.4 and the slider to 40.
                            double bgVolumeValue = double.Parse(line.Split('=')[1]);
                            _backgroundMusicPlayer.Volume = bgVolumeValue / 100.0; // Convert to from 0.0-1.0 floating point range for player
                            backgroundVolumeSlider.Value = bgVolumeValue; // Set original slider value for correct UI display
                        }
                    }
                    // Refreshes the enabled states after the queue and checkboxes have changed.
                    UpdateButtonStates();
                }
                catch (Exception ex)
                {
                    // Settings already applied before the failing line stay in effect.
                    Trace.WriteLine("Error loading settings: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Turns a stored code back into a display name. Any unknown code, including a damaged
        /// value, falls back to System Light.
        /// </summary>
        private string GetSkinNameFromCode(string skinCode)
        {
            switch (skinCode)
            {
                case "SLT123": return "System Light";
                case "SDK456": return "System Dark";
                case "AOR789": return "Anniversary Orange";
                case "AFZ923": return "Azure Frost";
                case "CHB234": return "Cherry Blossom";
                case "CTT876": return "Citrine Twilight";
                case "CLW654": return "Clear Waters";
                case "CLC321": return "Coral Cove";
                case "EMG543": return "Emerald Grove";
                case "MHT654": return "Mahogany Mist";
                case "SSW234": return "Scarlet Shadow";
                case "SLE987": return "Solar Eclipse";
                case "TCF432": return "Terracotta Fusion";
                case "VVL765": return "Violet Veil";
                default: return "System Light"; // Default to System Light if skin not found
            }
        }

        /// <summary>
        /// Reapplies the skin from the file on its own. Only the first SelectedSkin line counts,
        /// and the free-edition check replaces any other name with System Light. If System Light
        /// itself is missing from _skins, FirstOrDefault returns null and ChangeSkin(null) runs.
        /// </summary>
        private void ApplySelectedSkin()
        {
            string tempFolderPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp/zalveLix");
            string settingsFilePath = System.IO.Path.Combine(tempFolderPath, "Settings.cfg");

            string skinCode = "SLT123"; // Default skin code

            // Check if the settings file exists
            if (File.Exists(settingsFilePath))
            {
                try
                {
                    string[] lines = File.ReadAllLines(settingsFilePath);
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("SelectedSkin="))
                        {
                            // The first matching line wins; SaveSelectedSkinToConfig keeps only
                            // one SelectedSkin line anyway.
                            skinCode = line.Split('=')[1];
                            break;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A read failure keeps the default code, so System Light is applied.
                    Trace.WriteLine("Error loading selected skin: " + ex.Message);
                }
            }

            // Get the skin name from the saved skin code
            string selectedSkinName = GetSkinNameFromCode(skinCode);

            // Free - Edition Starts
            // Force free skin if it is a premium skin. This means that a free installer while premium Skin Active
            if (selectedSkinName != "System Light" && selectedSkinName != "System Dark" && selectedSkinName != "Anniversary Orange")
            {
                Trace.WriteLine("Free Edition launched with Premium Edition Skin. Resetting to System Light.");
                selectedSkinName = "System Light"; // Reset to System Light or any default skin
            }
            // Free - Edition Ends

            // Find the skin with the name corresponding to the skin name
            SkinBase selectedSkin = _skins.FirstOrDefault(s => s.Name == selectedSkinName);

            // Apply the selected skin
            if (selectedSkin != null)
            {
                ChangeSkin(selectedSkin);
            }
            else
            {
                // When System Light did not load either, ChangeSkin(null) unloads the current skin
                // and saves the default code.
                ChangeSkin(_skins.FirstOrDefault(s => s.Name == "System Light")); // Use default skin if selected skin not found
            }
        }

        /// <summary>
        /// Gives the update feed, changelog and download the same basic-auth credentials. It
        /// attaches the check and exit handlers, then Start runs the check against the feed URL.
        /// The handlers are attached before Start so the first result already reaches
        /// AutoUpdaterOnCheckForUpdateEvent and not the library's own prompts.
        /// </summary>
        private void InitializeAutoUpdater()
        {
            string updateURL = "https://updates.example/update/winfree/winfreeupdate.xml";
            string username = "<UPDATE_USERNAME>";
            string password = "<UPDATE_PASSWORD>";

            BasicAuthentication basicAuthentication = new BasicAuthentication(username, password);
            Trace.WriteLine("Running Free Build.");
            AutoUpdater.BasicAuthChangeLog = basicAuthentication;
            AutoUpdater.BasicAuthDownload = basicAuthentication;
            AutoUpdater.BasicAuthXML = basicAuthentication;

            AutoUpdater.CheckForUpdateEvent += AutoUpdaterOnCheckForUpdateEvent;
            AutoUpdater.ApplicationExitEvent += AutoUpdater_ApplicationExitEvent;

            AutoUpdater.Start(updateURL);
        }

        /// <summary>
        /// Runs inside Dispatcher.Invoke so the dialogs and UpdateCheckWindow calls happen on the
        /// UI thread. There are three outcomes: an update is available, no version came back from
        /// the feed (treated as no connection), or the app is up to date. Only a manual check
        /// reports the last two to the user.
        /// </summary>
        private void AutoUpdaterOnCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Get the current and available update versions
                string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // The version advertised by the update feed. When it is empty, the feed could not
                // be read.
                string availableUpdateVersion = args.CurrentVersion;

                // Log the current and available version
                Trace.WriteLine("Current Application Version: " + currentVersion);
                Trace.WriteLine("Update Version Available: " + availableUpdateVersion);

                if (args.IsUpdateAvailable)
                {
                    Trace.WriteLine("Update is available.");

                    // A manual check reports into the already open UpdateCheckWindow. An automatic
                    // one asks with a Yes/No MessageBox.
                    if (isManualCheck)
                    {
                        // Show update available message using UpdateCheckWindow
                        UpdateCheckWindow.Instance.UpdateStatus(args);
                    }
                    else // Show MessageBox for applying the update
                    {
                        var dialogResult = MessageBox.Show(
                            "There is a new version available. Do you want to update now?",
                            "Update Available",
                            MessageBoxButton.YesNo
                        );

                        if (dialogResult == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // Hands the download to AutoUpdater. If it throws, the error is
                                // traced and shown, and the app keeps running.
                                AutoUpdater.DownloadUpdate(args);
                            }
                            catch (Exception exception)
                            {
                                Trace.WriteLine("Error during update: " + exception.Message);
                                MessageBox.Show(
                                    "There was an error while updating the application: " + exception.Message,
                                    "Update Error",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Error
                                );
                            }
                        }
                    }
                }
                else if (string.IsNullOrEmpty(availableUpdateVersion))
                {
                    // No update was flagged and no version came back, so the server is treated as
                    // unreachable. An automatic check says nothing to the user.
                    Trace.WriteLine("Can't Connect to Internet for Update Check.");

                    if (isManualCheck)
                    {
                        // Show up-to-date message using UpdateCheckWindow
                        UpdateCheckWindow.Instance.NoUpdateAvailable(args, false);
                    }
                }
                else // Nothing is Wrong - No Updates are Available
                {
                    // The feed answered and the installed version is current.
                    Trace.WriteLine("No Update Available.");

                    if (isManualCheck)
                    {
                        // Show no update available message using UpdateCheckWindow
                        UpdateCheckWindow.Instance.NoUpdateAvailable(args, true);
                    }
                }
                // Reset after every outcome so a later automatic check does not report into
                // UpdateCheckWindow.
                isManualCheck = false; // Reset the flag after the manual check
            });
        }

        /// <summary>
        /// AutoUpdater raises this before the app exits to install an update. It shows a notice on
        /// the UI thread and closes nothing itself.
        /// </summary>
        private void AutoUpdater_ApplicationExitEvent()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                Trace.WriteLine("Application is exiting for update.");
                MessageBox.Show("The application is going to exit for updating.");
            });
        }

        /// <summary>
        /// Opens the check window as a modal dialog. This handler does not set isManualCheck.
        /// </summary>
        private void OnCheckForUpdates(object sender, RoutedEventArgs e)
        {
            UpdateCheckWindow updateCheckWindow = new UpdateCheckWindow();
            updateCheckWindow.ShowDialog();
        }

        /// <summary>
        /// Keeps one Changelog window at a time. The menu item that opened it stays disabled while
        /// it is open, and the captured sender turns it back on in Closed. After closing, IsLoaded
        /// is false, so the next click builds a new window.
        /// </summary>
        private void OnChangelog(object sender, RoutedEventArgs e)
        {
            if (changelogWindow == null || !changelogWindow.IsLoaded)
            {
                changelogWindow = new Changelog();
                changelogWindow.Closed += (s, args) => { ((MenuItem)sender).IsEnabled = true; };
                changelogWindow.Show();
                ((MenuItem)sender).IsEnabled = false;
            }
            else
            {
                changelogWindow.Focus();
            }
        }

        /// <summary>
        /// At most one visualization window and one moodscape window are tracked. Null or not
        /// loaded means none is showing, and the click handlers offer to close one kind before
        /// opening the other.
        /// </summary>
        public VideoPlayerWindow videoWindow;
        public MoodscapesWindow moodWindow;

        /// <summary>
        /// Shuts down in order: it stops the dose and background audio and closes the video and
        /// mood windows. It then deletes the extracted temp folders, ends its WebView2 processes,
        /// deletes their data folder, closes the Activity Monitor, saves settings and calls
        /// Environment.Exit(0). Exit ends the process right there, so the close is never cancelled
        /// and nothing after this handler runs.
        /// </summary>
        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // Set before Stop so OnPlaybackStateChanged treats the Stopped event as a user stop
            // and does not start the next dose.
            _manualStop = true;

            // Stop the player if it is playing
            if (_player.IsPlaying || _player.IsPaused)
            {
                // Stops the dose only when it is playing or paused.
                _player.Stop();
                Trace.WriteLine("Playback stopped.");
            }

            // Stop background music if it is playing
            _backgroundMusicPlayer.Stop();
            Trace.WriteLine("Background music stopped.");

            // Close any open video window if it exists
            if (videoWindow != null && videoWindow.IsLoaded)
            {
                // The windows are closed before their folders are deleted, because they play files
                // from there. A file still open would make Directory.Delete throw, and that
                // exception is only traced.
                videoWindow.Close();
                Trace.WriteLine("Closed Playing Visualization.");
            }

            // Close any open mood window if it exists
            if (moodWindow != null && moodWindow.IsLoaded)
            {
                moodWindow.Close();
                Trace.WriteLine("Closed Playing Moodscape.");
            }

            // Clear the temporary folder if it exists
            if (!string.IsNullOrEmpty(tempFolderPath))
            {
                // Deletes the Visualizations extraction folder recursively; the next launch
                // extracts it again.
                if (Directory.Exists(tempFolderPath))
                {
                    try
                    {
                        Directory.Delete(tempFolderPath, true);
                        Trace.WriteLine("Cleaned up Visualizations.");
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Error cleaning up Visualizations.");
                    }
                }
            }

            // Clear the temporary folder if it exists
            if (!string.IsNullOrEmpty(tempSystemBeepFolderPath))
            {
                // Deletes the SystemBeep extraction folder recursively, with the same trace-only
                // error handling.
                if (Directory.Exists(tempSystemBeepFolderPath))
                {
                    try
                    {
                        Directory.Delete(tempSystemBeepFolderPath, true);
                        Trace.WriteLine("Cleaned up System Beep.");
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Error cleaning up System Beep.");
                    }
                }
            }

            // Terminate msedgewebview2 processes
            Process[] webProcesses = Process.GetProcessesByName("msedgewebview2");
            // GetProcessesByName returns every msedgewebview2 process this process can see; only
            // the browser processes this app started are killed, each with its child processes,
            // and waited on for at most five seconds.
            int terminatedCount = 0;
            foreach (Process process in webProcesses)
            {
                if (!WebViewSetup.BrowserProcessIds.Contains(process.Id))
                {
                    continue;
                }
                try
                {
                    process.Kill(true);
                    process.WaitForExit(5000);
                    terminatedCount++;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Failed to terminate Web process: " + ex.Message);
                }
            }

            if (terminatedCount > 0)
            {
                // For example, a count of 3 logs "Terminated 3 Web processes."; a count of 1 drops
                // the "es".
                Trace.WriteLine($"Terminated {terminatedCount} Web process{(terminatedCount > 1 ? "es" : "")}.");
            }
            else
            {
                Trace.WriteLine("No Web processes were running.");
            }

            // Clear web user data folder if it exists
            string webUserDataFolderPath = Path.Combine(Path.GetTempPath(), "zalveLix", "WebUserData");
            // The WebView2 user data folder is deleted only after the processes above have exited,
            // because running processes keep files open inside it.
            if (!string.IsNullOrEmpty(webUserDataFolderPath) && Directory.Exists(webUserDataFolderPath))
            {
                try
                {
                    Directory.Delete(webUserDataFolderPath, true);
                    Trace.WriteLine("Cleaned up Web Data.");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error cleaning up Web Data: " + ex.Message);
                }
            }

            // Clear the temporary folder if it exists
            if (!string.IsNullOrEmpty(tempMoodFolderPath))
            {
                if (Directory.Exists(tempMoodFolderPath))
                {
                    try
                    {
                        // Deletes the shared Moodscapes folder, which holds both the .mp3 and .mp4
                        // files.
                        Directory.Delete(tempMoodFolderPath, true);
                        Trace.WriteLine("Cleaned up Moodscapes Video and Audio.");
                    }
                    catch (Exception)
                    {
                        Trace.WriteLine("Error cleaning up Moodscapes.");
                    }
                }
            }

            // The Activity Monitor is closed before settings are saved.
            ActivityMonitorInstance?.Close();
            // Saved last, after playback has stopped, so the file records the final queue,
            // checkboxes and skin.
            SaveSettingsToFile();
            Trace.WriteLine("Shutting down application.");
            // Ends the process with exit code 0.
            Environment.Exit(0);
        }

        /// <summary>
        /// Extracts every embedded resource whose name contains the Visualizations prefix and ends
        /// in .mp4 into a temp folder, one file per resource. File.Create overwrites, so the files
        /// are extracted again on every launch. An exception stops the loop, and the resources
        /// after it are not extracted.
        /// </summary>
        private void CopyEmbeddedVisMp4Files()
        {
            try
            {
                // Get the TEMP folder in the application data folder
                tempFolderPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalveLix", "Visualizations");

                // The folder is created once; later launches reuse it and overwrite its files.
                if (!Directory.Exists(tempFolderPath))
                {
                    Directory.CreateDirectory(tempFolderPath);
                    Trace.WriteLine("Preparing Visualizaions.");
                }

                // Define the path where the .mp4 files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources. Each version has its own files
                string filterPrefix = "Installer.Visualizations";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    // Contains, not StartsWith, so the prefix may appear anywhere in the manifest
                    // name.
                    if (resourceName.EndsWith(".mp4") && resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name before the extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // Takes the text between the last two dots. For
                        // "A.Installer.Visualizations.Clip.mp4", lastDotIndex falls before "mp4"
                        // and secondLastDotIndex before "Clip", which gives "Clip". A base name
                        // with its own inner dot, "X.Y", would come out as "Y".
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name between the last two dots
                        string fileName = resourceName.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        // The menu header becomes the base name of this file, and the click and
                        // hover handlers match on that header.
                        string destinationPath = System.IO.Path.Combine(tempFolderPath, fileName + ".mp4");

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            // A resource that cannot be opened is skipped, and the loop goes on to
                            // the next one.
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = System.IO.File.Create(destinationPath))
                            {
                                // File.Create truncates any existing file, so this overwrites what
                                // an earlier launch extracted.
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Error copying Visualizations.");
            }
        }

        /// <summary>
        /// Extracts the free-edition .drg dose files into a "Dose Files" folder under Documents,
        /// overwriting files with the same names. After the try block it always calls
        /// Librarian.ReloadLibrary, even after a copy failure, so the library lists whatever is in
        /// the folder.
        /// </summary>
        private void CopyDoseFilesToDocuments()
        {
            try
            {
                // Define the Dose Files folder in Documents
                string documentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dose Files");

                // Creates the Documents folder when it is missing; existing user files there are
                // kept unless an embedded file has the same name.
                if (!Directory.Exists(documentsPath))
                {
                    Directory.CreateDirectory(documentsPath);
                }

                // Define the path where the files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources. Each version has its own files
                // Change For Paid - .Paid or .Free
                string filterPrefix = "Installer.Doses.Free";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    // The Free segment of the prefix selects this edition's dose set; resources
                    // for other editions are left out.
                    if (resourceName.EndsWith(".drg") && resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name before the extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // Same last-two-dots rule as the visualization copy:
                        // "A.Installer.Doses.Free.Focus.drg" becomes "Focus" plus ".drg".
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name between the last two dots
                        string fileName = resourceName.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        string destinationPath = Path.Combine(documentsPath, fileName + ".drg");

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = File.Create(destinationPath))
                            {
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
                // Traced after the loop, so it appears only when no exception occurred.
                Trace.WriteLine("Preparing Free Doses.");
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error copying Dose files: " + ex.Message);
            }

            // Reload the Library Files
            Librarian.ReloadLibrary();
        }

        /// <summary>
        /// Extracts every resource whose name contains the Code prefix into Documents\Dose
        /// Files\Code. There is no extension filter, and unlike the media copies it keeps the
        /// extension in the file name.
        /// </summary>
        private void CopySbaGenDllCode()
        {
            try
            {
                // Define the Code folder in Documents
                string documentsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dose Files", "Code");

                // Ensure the directory exists
                if (!Directory.Exists(documentsPath))
                {
                    Directory.CreateDirectory(documentsPath);
                    Trace.WriteLine("Preparing Source Code.");
                }

                // Define the path where the files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources
                string filterPrefix = "Installer.Code";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    // Must contain the filter for Code
                    if (resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name with its extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // With "A.Installer.Code.main.c", the second-last dot comes before "main"
                        // and the substring after it is "main.c". A name with two dots in its last
                        // part would keep only its final segment and extension.
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name and extension after the second last dot
                        string fileName = resourceName.Substring(secondLastDotIndex + 1);
                        // Overwrites any existing file with the same name in the Code folder.
                        string destinationPath = Path.Combine(documentsPath, fileName);

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = File.Create(destinationPath))
                            {
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error copying Source Code to Documents: " + ex.Message);
            }
        }

        /// <summary>
        /// Ensures the "MP3 Backgrounds" folder under Dose Files exists. No files are written here.
        /// </summary>
        private void CopyMp3LoopFilesToDocuments()
        {
            try
            {
                // Define the MP3 Background folder in Documents
                string mp3BackgroundPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Dose Files", "MP3 Backgrounds");

                if (!Directory.Exists(mp3BackgroundPath))
                {
                    Directory.CreateDirectory(mp3BackgroundPath);
                    Trace.WriteLine("Preparing MP3 Backgrounds.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error copying MP3 files to Documents: " + ex.Message);
            }
        }

        /// <summary>
        /// Extracts the moodscape .mp3 resources into the shared Moodscapes temp folder and sets
        /// tempMoodFolderPath. HandleMoodscapes finds each audio file by swapping its video file's
        /// .mp4 extension for .mp3, so both files must share a base name.
        /// </summary>
        private void CopyEmbeddedMoodMp3Files()
        {
            try
            {
                // Get the TEMP folder for Moods in the application data folder
                tempMoodFolderPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalveLix", "Moodscapes");

                if (!Directory.Exists(tempMoodFolderPath))
                {
                    Directory.CreateDirectory(tempMoodFolderPath);
                    Trace.WriteLine("Preparing Moodscape Audio.");
                }

                // Define the path where the .mp3 files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources. Each version has its own files
                string filterPrefix = "Installer.Moodscapes";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    // Only .mp3 resources under the Moodscapes prefix; CopyEmbeddedMoodMp4Files
                    // handles the video in the same folder.
                    if (resourceName.EndsWith(".mp3") && resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name before the extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // For "A.Installer.Moodscapes.Forest Creek.mp3" this gives "Forest Creek",
                        // the same base name as the matching .mp4.
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name between the last two dots
                        string fileName = resourceName.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        string destinationPath = System.IO.Path.Combine(tempMoodFolderPath, fileName + ".mp3");

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = System.IO.File.Create(destinationPath))
                            {
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Error premaring Moodscape Audio.");
            }
        }

        /// <summary>
        /// Extracts the moodscape .mp4 resources into the same folder the .mp3 copy uses.
        /// LoadMoodscapes lists only .mp4 files, so a moodscape appears in the menu only if its
        /// video was extracted.
        /// </summary>
        private void CopyEmbeddedMoodMp4Files()
        {
            try
            {
                // Get the TEMP folder for Moods in the application data folder
                tempMoodFolderPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalveLix", "Moodscapes");

                if (!Directory.Exists(tempMoodFolderPath))
                {
                    Directory.CreateDirectory(tempMoodFolderPath);
                    Trace.WriteLine("Preparing Moodscapes.");
                }

                // Define the path where the .mp4 files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources. Each version has its own files
                string filterPrefix = "Installer.Moodscapes";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    // Only .mp4 resources under the Moodscapes prefix become menu entries.
                    if (resourceName.EndsWith(".mp4") && resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name before the extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // Same last-two-dots naming as the .mp3 copy, so a video and its audio end
                        // up with the same base name.
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name between the last two dots
                        string fileName = resourceName.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        string destinationPath = System.IO.Path.Combine(tempMoodFolderPath, fileName + ".mp4");

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = System.IO.File.Create(destinationPath))
                            {
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Error premaring Moodscapes.");
            }
        }

        /// <summary>
        /// Set by both moodscape copy methods to the same folder. LoadMoodscapes lists it and
        /// MainWindow_Closing deletes it.
        /// </summary>
        private string tempMoodFolderPath;

        /// <summary>
        /// Extracts the .mp3 resources under the SystemBeep prefix into their own temp folder.
        /// PlayBeepBetweenDoses later looks for Effect_BeepBetween.mp3 there and stays silent if it
        /// was not extracted.
        /// </summary>
        private void CopyEmbeddedSystemBeep()
        {
            try
            {
                // Get the TEMP folder for the System Beep in the application data folder
                tempSystemBeepFolderPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalveLix", "SystemBeep");

                if (!Directory.Exists(tempSystemBeepFolderPath))
                {
                    Directory.CreateDirectory(tempSystemBeepFolderPath);
                    Trace.WriteLine("Preparing System Beep.");
                }

                // Define the path where the .mp3 files will be copied
                var assembly = Assembly.GetExecutingAssembly();

                // Define the prefix to filter resources. Each version has its own files
                string filterPrefix = "Installer.SystemBeep";

                // Get all resource names in the assembly
                var resourceNames = assembly.GetManifestResourceNames();

                // Iterate through each resource
                foreach (var resourceName in resourceNames)
                {
                    if (resourceName.EndsWith(".mp3") && resourceName.Contains(filterPrefix))
                    {
                        // Find the last two dots to extract the file name before the extension
                        int lastDotIndex = resourceName.LastIndexOf(".");
                        // "A.Installer.SystemBeep.Effect_BeepBetween.mp3" becomes
                        // "Effect_BeepBetween.mp3", the exact name PlayBeepBetweenDoses expects.
                        int secondLastDotIndex = resourceName.LastIndexOf(".", lastDotIndex - 1);

                        // Extract the file name between the last two dots
                        string fileName = resourceName.Substring(secondLastDotIndex + 1, lastDotIndex - secondLastDotIndex - 1);
                        string destinationPath = System.IO.Path.Combine(tempSystemBeepFolderPath, fileName + ".mp3");

                        // Open the resource stream
                        using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
                        {
                            if (resourceStream == null)
                            {
                                Trace.WriteLine("Resource stream for " + resourceName + " is null.");
                                continue; // Skip this resource if it's null
                            }

                            // Write the stream to the destination file
                            using (var fileStream = System.IO.File.Create(destinationPath))
                            {
                                resourceStream.CopyTo(fileStream);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Trace.WriteLine("Error preparing System Beep.");
            }
        }

        /// <summary>
        /// Set by CopyEmbeddedSystemBeep and deleted on close. PlayBeepBetweenDoses rebuilds the
        /// same path itself instead of reading this field.
        /// </summary>
        private string tempSystemBeepFolderPath;

        /// <summary>
        /// Brush for the X button on every queue row. The row template binds to it through
        /// RelativeSource AncestorType=Window, and because it is a dependency property, rows
        /// already on screen repaint when it changes.
        /// </summary>
        public Brush RemoveButtonBackground
        {
            get { return (Brush)GetValue(RemoveButtonBackgroundProperty); }
            set { SetValue(RemoveButtonBackgroundProperty, value); }
        }

        /// <summary>
        /// Registered with a default of Brushes.Transparent, which applies until a skin with a
        /// skinColors entry is loaded.
        /// </summary>
        public static readonly DependencyProperty RemoveButtonBackgroundProperty =
            DependencyProperty.Register("RemoveButtonBackground", typeof(Brush), typeof(MainWindow), new PropertyMetadata(Brushes.Transparent));

        /// <summary>
        /// Called from ChangeSkin after a skin loads. A skin missing from skinColors, or no active
        /// skin, leaves the current brush unchanged.
        /// </summary>
        private void UpdateRemoveButtonBackground()
        {
            if (_activeSkin != null && skinColors.TryGetValue(_activeSkin.Name, out var color))
            {
                RemoveButtonBackground = color;
            }
            else
            {
                Trace.WriteLine("No background color found for the active skin or no active skin set.");
            }
        }

        /// <summary>
        /// Runs once the window is shown. It first handles a file passed on the command line, then
        /// may show What's New modally, hooks background music end handling and may open the
        /// Activity Monitor. The analytics event is awaited last, so the network call does not hold
        /// up the UI.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            string[] commandLineArgs = Environment.GetCommandLineArgs();
            // Element 0 is the executable path, so element 1 is the first user argument, for
            // example a dose file opened from the shell.
            if (commandLineArgs.Length > 1)
            {
                Librarian.ProcessShellFile(this, commandLineArgs[1]);
            }

            // Show What's New
            if (showWhatsNew)
            {
                // ShowDialog blocks here until the user closes it, so everything below waits for
                // that.
                var whatsNewWindow = new WhatsNewWindow { Owner = this };
                whatsNewWindow.ShowDialog();
            }

            // Subscribed once here, so looping and unloading the background track only work after
            // the window has loaded.
            _backgroundMusicPlayer.MediaEnded += BackgroundMusicPlayer_MediaEnded;

            // Restores the Activity Monitor if it was showing when settings were last saved.
            if (lastShowActivityMonitorValue) // Check if the Activity Monitor should be displayed based on the last saved value
            {
                ShowActivityMonitor();
            }

            // The single launch analytics event.
            await SendAnalyticsDataAsync("zalveLixFree_Opened");
        }

        #region Analytics

        /// <summary>
        /// Sends one event through the Google Analytics 4 Measurement Protocol. Each call gets a
        /// new random client_id, so separate launches share no identifier. The post is tried up to
        /// three times. An exception waits before the next try, while a non-success response is
        /// logged and tried again at once. Network errors never reach the caller.
        /// </summary>
        private async Task SendAnalyticsDataAsync(string eventName)
        {
            Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
            Trace.AutoFlush = true;

            var httpClient = new HttpClient();
            var measurementId = "<GA4_MEASUREMENT_ID>"; // GA4 measurement ID
            var apiSecret = "<GA4_API_SECRET>"; // GA4 API secret

            // Serialises to {"client_id":"<guid>","events":[{"name":"<eventName>"}]}; no event
            // parameters are sent.
            var payload = JsonConvert.SerializeObject(new
            {
                client_id = Guid.NewGuid().ToString(), // Generate a unique client ID
                events = new[]
                {
                    new
                    {
                        name = eventName,
                        // The params section is empty, so no additional parameters are sent
                    }
                }
            });

            // The same StringContent instance is passed to every attempt.
            var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // The measurement ID and API secret go in the query string.
            var url = $"https://www.google-analytics.com/mp/collect?measurement_id={measurementId}&api_secret={apiSecret}";

            // Retry logic for connectivity issues
            int maxAttempts = 3;
            // attempt counts 0, 1, 2. A successful status breaks out at once.
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                try
                {
                    var response = await httpClient.PostAsync(url, content);
                    // Logged whenever PostAsync returns a response, whatever its status code.
                    Trace.WriteLine($"Attempt {attempt + 1}: HTTPS Connection Verified.");

                    if (response.IsSuccessStatusCode)
                    {
                        Trace.WriteLine("Internet Connection Verified.");
                        break; // Exit the loop if the request succeeds
                    }
                    else
                    {
                        // A non-success response is not delayed; the loop goes straight to the
                        // next attempt.
                        Trace.WriteLine("Failed to Verify Internet. Response: " + await response.Content.ReadAsStringAsync());
                    }
                }
                catch (Exception)
                {
                    Trace.WriteLine($"Attempt {attempt + 1}: Failed to Verify Internet.");
                    if (attempt < maxAttempts - 1)
                    {
                        // Waits 1000 * 2^attempt ms: 1000 ms after the first failure and 2000 ms
                        // after the second. The third failure takes the else branch and only logs.
                        await Task.Delay(1000 * (int)Math.Pow(2, attempt)); // Exponential backoff
                    }
                    else
                    {
                        Trace.WriteLine("Failed to Verify Internet. Check Connection or Disable VPN.");
                    }
                }
            }
        }

        #endregion Analytics

        /// <summary>
        /// Attached in the markup, so it is subscribed before MainWindow_Closing and runs first. It
        /// stops playback with _manualStop set so the queue does not advance during shutdown.
        /// </summary>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _manualStop = true;
            _player.Stop();
            _backgroundMusicPlayer.Stop();
            ActivityMonitorInstance?.Close();
        }

        /// <summary>
        /// false turns off the countdown; the window is otherwise the same one shown at startup.
        /// </summary>
        private void OnWhatsNew(object sender, RoutedEventArgs e)
        {
            ShowWhatsNew(false); // Pass false to disable the countdown timer
        }

        private void ActivityMonitor(object sender, RoutedEventArgs e)
        {
            ShowActivityMonitor();
        }

        /// <summary>
        /// Opens the Activity Monitor only if no instance is stored. A saved position applies only
        /// when both coordinates are numbers. The menu item is disabled while the window is open
        /// and re-enabled when it closes.
        /// </summary>
        private void ShowActivityMonitor()
        {
            if (ActivityMonitorInstance == null)
            {
                ActivityMonitorInstance = new ActivityMonitorWindow();
                // Set initial position if saved
                if (!double.IsNaN(ActivityMonitorTop) && !double.IsNaN(ActivityMonitorLeft))
                {
                    ActivityMonitorInstance.Top = ActivityMonitorTop;
                    ActivityMonitorInstance.Left = ActivityMonitorLeft;
                }
                ActivityMonitorInstance.Closed += (s, args) => {
                    activityMonitorMenuItem.IsEnabled = true;
                };
                activityMonitorMenuItem.IsEnabled = false;
                ActivityMonitorInstance.Show();
            }
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            var aboutWindow = new AboutWindow { Owner = this };
            aboutWindow.ShowDialog();
        }

        /// <summary>
        /// Shared by the Store links and Support. The URL comes from the clicked item's Tag, and a
        /// missing or non-string Tag does nothing.
        /// </summary>
        private void OnOpenLocation(object sender, RoutedEventArgs e)
        {
            if (!(e.OriginalSource is MenuItem mi)) return;

            var url = mi.Tag as string;

            if (url != null)
            {
                Utility.FS.OpenLocation(url);
            }
        }

        /// <summary>
        /// Opens the store address from Utility.FS.ZalveLixStoreURL.
        /// </summary>
        private void OnBuyDose(object sender, RoutedEventArgs e)
        {
            Utility.FS.OpenLocation(Utility.FS.ZalveLixStoreURL);
        }

        /// <summary>
        /// Opens the library as a modal dialog owned by this window.
        /// </summary>
        private void OnBrowseLibrary(object sender, RoutedEventArgs e)
        {
            var libraryWindow = new LibraryWindow { Owner = this };
            libraryWindow.ShowDialog();
        }

        /// <summary>
        /// In this edition, export only opens the upsell window.
        /// </summary>
        private void OnExportToFile(object sender, RoutedEventArgs e)
        {
            ShowUpsell(this, UpsellType.ExportMP3);
        }

        /// <summary>
        /// Play button: from Stopped it starts the queue after the agreement dialog, from Playing
        /// it asks whether to pause or stop, and from Paused it resumes. The button text set by
        /// GetPlaybackButtonText mirrors these states.
        /// </summary>
        private void OnPlaybackStart(object sender, RoutedEventArgs e)
        {
            if (_player.State == PlaybackState.Stopped)
            {
                // An empty queue makes the button do nothing.
                if (Librarian.Queue.Count == 0)
                    return;

                var dialog = new AgreementWindow { Owner = this };
                bool? dialogResult = dialog.ShowDialog();
                // Playback starts only when the dialog returns true; closing it returns null,
                // which counts as false.
                if (!dialogResult.GetValueOrDefault())
                    return;

                // Clears leftover progress from an earlier run so the queue bar starts at zero.
                _elapsedSumm = 0;
                foreach (var item in Librarian.Queue)
                    item.PlayProgress = 0;

                // Always starts from the first queued dose. OnPlaybackStateChanged then moves
                // through the rest as each one ends.
                BeginPlayback(Librarian.Queue[0]);

                if (playBackgroundSound && !string.IsNullOrEmpty(backgroundFilePath))
                {
                    // The loop checkbox is read here only, so toggling it during playback has no
                    // effect until the next start.
                    loopBackgroundSound = backgroundMusicCheckBox.IsChecked == true;
                    _backgroundMusicPlayer.Open(new Uri(backgroundFilePath));
                    // Slider runs 0 to 100 and the player takes 0.0 to 1.0; 80 becomes 0.8.
                    _backgroundMusicPlayer.Volume = backgroundVolumeSlider.Value / 100.0;
                    _backgroundMusicPlayer.Position = TimeSpan.Zero;
                    _backgroundMusicPlayer.Play();

                    string bgMusicName = Path.GetFileNameWithoutExtension(backgroundFilePath);
                    Trace.WriteLine("Playing background music: " + bgMusicName);
                }
            }
            else if (_player.State == PlaybackState.Playing)
            {
                // StopWindow asks whether to pause or stop. Any other result leaves playback
                // running.
                var stopWindow = new StopWindow(this) { Owner = this };
                stopWindow.ShowDialog();

                if (stopWindow.Result == StopResult.Paused)
                {
                    _player.Pause();
                    _backgroundMusicPlayer.Pause();
                }
                else if (stopWindow.Result == StopResult.Stopped)
                {
                    // Must be set before Stop so the Stopped event is not read as a dose ending on
                    // its own.
                    _manualStop = true;
                    _player.Stop();
                    _backgroundMusicPlayer.Stop();
                    SetActiveDose(null);
                    // Clears the elapsed sum and shows the full queue duration again.
                    ResetQueueProgress(true);
                }
            }
            else if (_player.State == PlaybackState.Paused)
            {
                // Resumes the dose where it paused.
                _player.Resume();

                if (playBackgroundSound && !string.IsNullOrEmpty(backgroundFilePath))
                {
                    // Re-opens the track if the player has no source, for example after
                    // UnloadBackgroundMusic closed it.
                    if (_backgroundMusicPlayer.Source == null)
                    {
                        _backgroundMusicPlayer.Open(new Uri(backgroundFilePath));
                    }
                    _backgroundMusicPlayer.Volume = backgroundVolumeSlider.Value / 100.0;
                    // The background track restarts from the beginning on resume, not from where
                    // it paused.
                    _backgroundMusicPlayer.Position = TimeSpan.Zero;
                    _backgroundMusicPlayer.Play();
                }
            }
        }

        /// <summary>
        /// Zeroes the queue bar and shows the whole queue as remaining. Passing false keeps
        /// _elapsedSumm for callers that only want the display reset.
        /// </summary>
        internal void ResetQueueProgress(bool resetElapsed = true)
        {
            if (resetElapsed)
            {
                _elapsedSumm = 0;
            }

            queueProgress.Value = 0;
            // Uses Librarian.Queue.Duration, truncated to int before it is formatted.
            queueLabel.Content = string.Format("Queue Progress ({0} Remaining)", DurationToStringConverter.Convert((int)Librarian.Queue.Duration));
        }

        /// <summary>
        /// Called on every player tick. The work is marshalled to the UI thread, and only while a
        /// dose is active and the player reports Playing.
        /// </summary>
        private void OnPlaybackTimerTick(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Only update the queue time interval if we are truly playing. This
                // timer will continue updating for a short interval after stopped (?)
                if (_activeDose != null && _player.State == PlaybackState.Playing)
                {
                    // Example: doses of 600, 300 and 900 with the second one 120 in gives 600 +
                    // 120 = 720 played of 1800, so the bar reads 40 and 1080 remains.
                    double totalPlayed = _elapsedSumm + _activeDose.PlayProgress;
                    double totalTime = RecalculateQueueDuration();
                    queueProgress.Value = (100.0 * totalPlayed) / totalTime;
                    queueLabel.Content = string.Format("Queue Progress: ({0} Remaining)", DurationToStringConverter.Convert((int)(totalTime - totalPlayed)));
                    // Remaining time for the dose is its Duration minus PlayProgress, truncated to
                    // int.
                    doseLabel.Content = string.Format("Dose Progress: ({0} / {1} Remaining)", _activeDose.DoseName, DurationToStringConverter.Convert((int)(_activeDose.Duration - _activeDose.PlayProgress)));
                }
            });
        }

        /// <summary>
        /// Adds the finished dose's length to the elapsed sum. When the next dose starts,
        /// SetActiveDose recomputes the sum from queue positions anyway.
        /// </summary>
        public void OnDoseFinished(PlayDoseItem finishedDose)
        {
            _elapsedSumm += finishedDose.Duration;
            UpdateQueueStatus();
        }

        /// <summary>
        /// Runs on every queue change: it recomputes the elapsed sum from the active dose's new
        /// position, refreshes labels and buttons and, after an add, scrolls to the last item
        /// added.
        /// </summary>
        private void OnQueueChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateElapsedSumm();
            UpdateQueueStatus();
            UpdateButtonStates();

            // Scroll to the newly added item
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                // For a batch add, the last item in NewItems is the one scrolled to.
                DragListBox.ScrollIntoView(e.NewItems[e.NewItems.Count - 1]);
            }
        }

        /// <summary>
        /// Bound to the Browse Library button. Playback state changes and UpdateButtonStates set it
        /// true only while stopped.
        /// </summary>
        public bool IsLoadDosesButtonEnabled
        {
            get { return _isLoadDosesButtonEnabled; }
            set
            {
                _isLoadDosesButtonEnabled = value;
                NotifyPropertyChanged("IsLoadDosesButtonEnabled");
            }
        }

        /// <summary>
        /// Bound to the top Buy Doses button and follows the same stopped-only rule.
        /// </summary>
        public bool IsBuyDosesButtonEnabled
        {
            get { return _isBuyDosesButtonEnabled; }
            set
            {
                _isBuyDosesButtonEnabled = value;
                NotifyPropertyChanged("IsBuyDosesButtonEnabled");
            }
        }

        /// <summary>
        /// Bound to the Export button. UpdateButtonStates also requires a queue that is not empty.
        /// </summary>
        public bool IsExportButtonEnabled
        {
            get { return _isExportButtonEnabled; }
            set
            {
                _isExportButtonEnabled = value;
                NotifyPropertyChanged("IsExportButtonEnabled");
            }
        }

        /// <summary>
        /// Central handler for player state. It records the previous state, refreshes buttons, and
        /// in Stopped either advances the queue or resets everything. The advance happens only for
        /// a Playing to Stopped change with _manualStop false and an active dose. The handler is
        /// async void, so the remaining lines run after HandleNextDose's short delay.
        /// </summary>
        private async void OnPlaybackStateChanged(object sender, PlaybackStateEventArgs e)
        {
            // Kept so the Stopped and Playing cases can tell how they were reached.
            _previousState = _currentState;
            _currentState = e.CurrentState;

            UpdateButtonStates();
            IsLoadDosesButtonEnabled = _currentState == PlaybackState.Stopped;
            IsBuyDosesButtonEnabled = _currentState == PlaybackState.Stopped;
            IsExportButtonEnabled = _currentState == PlaybackState.Stopped;

            switch (_currentState)
            {
                case PlaybackState.Stopped:
                    // Background music never keeps playing once the dose has stopped.
                    _backgroundMusicPlayer.Stop();

                    // A Playing to Stopped change that no UI action caused means the dose reached
                    // its end.
                    if (_previousState == PlaybackState.Playing && !_manualStop && _activeDose != null)
                    {
                        // Example: with four doses and the active one at index 2, 2 < 3, so the
                        // dose at index 3 plays next. At index 3 the queue is finished and
                        // progress resets.
                        int currentIndex = Librarian.Queue.IndexOf(_activeDose);
                        if (currentIndex < Librarian.Queue.Count - 1)
                        {
                            await HandleNextDose(currentIndex);
                        }
                        else
                        {
                            SetActiveDose(null);
                            ResetQueueProgress(true);
                        }
                    }
                    else
                    {
                        // User stop, shutdown, or a stop that was not from Playing: clear the
                        // active dose and return the list to the top.
                        if (_activeDose != null)
                        {
                            _activeDose.IsPlaying = false;
                        }
                        SetActiveDose(null);
                        ResetQueueProgress(true);

                        if (Librarian.Queue.Count > 0)
                        {
                            DragListBox.ScrollIntoView(Librarian.Queue[0]);
                        }
                    }
                    // Closes any visualization or moodscape, since neither stays open while
                    // stopped.
                    UpdateVisualizationState();
                    UpdateMoodscapeState();
                    break;

                case PlaybackState.Paused:
                    // Pauses the background track with the dose.
                    _backgroundMusicPlayer.Pause();
                    break;

                case PlaybackState.Playing:
                    // Coming back from Paused restarts background playback, but only when a track
                    // is loaded.
                    if (_previousState == PlaybackState.Paused && playBackgroundSound && !string.IsNullOrEmpty(backgroundFilePath))
                    {
                        _backgroundMusicPlayer.Play();
                    }
                    // The radio window is closed once a dose starts playing.
                    if (radioWindow != null && radioWindow.IsLoaded)
                    {
                        radioWindow.Close();
                        radioWindow = null;
                        Trace.WriteLine("Playback Started. Radio is open.");
                    }
                    if (ActiveDose != null)
                    {
                        DragListBox.ScrollIntoView(ActiveDose);
                    }
                    break;

                default:
                    Trace.WriteLine("Unexpected playback state: " + _currentState);
                    break;
            }

            // Button text follows the new state; the visualization and moodscape click handlers
            // read this text to learn the state.
            playButton.Content = GetPlaybackButtonText();
            if (_currentState == PlaybackState.Paused || _currentState == PlaybackState.Playing)
            {
                // Handled by UpdateQueueProgress timer.
            }
            else
            {
                // Only Stopped refreshes here. While playing the tick updates the labels, and
                // UpdateQueueStatus returns early while paused.
                UpdateQueueStatus();
            }
        }

        // Handle Next Dose Queue Start
        public void StopPlayback()
        {
            // Public full stop: the manual-stop flag goes first, then the player and background
            // stop, then every label, button and side window resets at once instead of waiting for
            // the state event.
            Trace.WriteLine("StopPlayback: Stopping playback");
            _manualStop = true;
            _player.Stop();
            _backgroundMusicPlayer.Stop();
            if (_activeDose != null)
            {
                _activeDose.IsPlaying = false;
            }
            SetActiveDose(null);
            ResetQueueProgress(true);
            UpdateButtonStates();
            UpdateQueueStatus();
            UpdateVisualizationState(); // Close the visualization window when stopping playback
            UpdateMoodscapeState();
            Trace.WriteLine("StopPlayback: Playback stopped and UI updated.");
        }

        /// <summary>
        /// Closes the visualization window whenever the player is stopped or paused.
        /// UpdateButtonStates calls this too, so any button refresh enforces it.
        /// </summary>
        internal void UpdateVisualizationState()
        {
            // Check visualization to make sure window is closed when not playing
            if (videoWindow != null && videoWindow.IsLoaded)
            {
                if (_player.State == PlaybackState.Stopped || _player.State == PlaybackState.Paused)
                {
                    videoWindow.Close(); // Close the visualization window when stopping playback
                    videoWindow = null;
                    Trace.WriteLine("Closed Visualization window due to player stop or pause.");
                }
            }
        }

        /// <summary>
        /// Moodscape counterpart of UpdateVisualizationState, with the same stopped-or-paused rule.
        /// </summary>
        internal void UpdateMoodscapeState()
        {
            // Check moodscape to make sure window is closed when not playing
            if (moodWindow != null && moodWindow.IsLoaded)
            {
                if (_player.State == PlaybackState.Stopped || _player.State == PlaybackState.Paused)
                {
                    moodWindow.Close(); // Close the Moodscape window when stopping playback
                    moodWindow = null;
                    Trace.WriteLine("Closed Moodscape window due to player stop or pause.");
                }
            }
        }

        /// <summary>
        /// Waits 100 ms, then starts the dose after index only if the state is still Stopped. If
        /// something else started playback during the wait, this does nothing. The caller has
        /// already checked that index + 1 is inside the queue.
        /// </summary>
        private async Task HandleNextDose(int index)
        {
            await Task.Delay(100);
            if (_currentState == PlaybackState.Stopped)
            {
                if (beepBetweenDosesCheckBox.IsChecked == true)
                {
                    await PlayBeepBetweenDoses();
                }
                var nextDose = Librarian.Queue[index + 1];
                BeginPlayback(nextDose);
            }
        }

        /// <summary>
        /// Computed on every read with no backing field, so the Clear Queue button updates only
        /// when NotifyPropertyChanged("CanClearQueue") is raised, which UpdateButtonStates does.
        /// </summary>
        public bool CanClearQueue
        {
            get
            {
                // Clearing the queue is only allowed when there are doses in the queue and the player is stopped.
                return Librarian.Queue.Count > 0 && _player.State == PlaybackState.Stopped;
            }
        }

        /// <summary>
        /// Refreshes every piece of control state that depends on the queue, the playback state or
        /// the background track. It also calls the visualization and moodscape checks, so those
        /// windows close on any refresh while stopped or paused.
        /// </summary>
        internal void UpdateButtonStates()
        {
            bool hasItems = Librarian.Queue.Count > 0;

            // Play needs at least one queued dose.
            playButton.IsEnabled = hasItems;
            IsExportButtonEnabled = hasItems && _currentState == PlaybackState.Stopped;
            NotifyPropertyChanged("IsExportButtonEnabled");
            NotifyPropertyChanged("IsLoadDosesButtonEnabled");
            NotifyPropertyChanged("IsBuyDosesButtonEnabled");
            NotifyPropertyChanged("CanClearQueue");
            UpdateRadioButtonState();
            UpdateBlogButtonState();
            UpdateVisualizationState(); // Ensure the visualization window is closed when controls are changed
            UpdateMoodscapeState();
            IsLoadDosesButtonEnabled = _currentState == PlaybackState.Stopped;
            IsBuyDosesButtonEnabled = _currentState == PlaybackState.Stopped;
            // Exactly one of Load MP3 and Unload MP3 is enabled, depending on whether a background
            // path is set.
            loadMp3Button.IsEnabled = string.IsNullOrEmpty(backgroundFilePath);
            unloadMp3Button.IsEnabled = !string.IsNullOrEmpty(backgroundFilePath);
        }

        private void OnClearQueue(object sender, RoutedEventArgs e)
        {
            // Nothing changes unless the user confirms; the button states are refreshed either
            // way.
            if (MessageBox.Show("Clear the Dose Queue?", "Confirm Clear Queue", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Clear raises CollectionChanged, so OnQueueChanged also runs.
                Librarian.Queue.Clear();
                SetActiveDose(null);
                UpdateQueueStatus();
                Trace.WriteLine("Queue cleared.");
            }
            UpdateButtonStates();
        }

        // Play Beep Between Doses - Start

        internal Task PlayBeepBetweenDoses()
        {
            // Plays the between-doses beep from the SystemBeep temp folder on the window's
            // dispatcher, whose loop raises MediaEnded. A missing file completes silently. Each
            // call makes a new MediaPlayer, which closes itself when the media ends.
            return Dispatcher.InvokeAsync(() =>
            {
                string tempSystemBeepFolderPath = System.IO.Path.Combine(Path.GetTempPath(), "zalveLix", "SystemBeep");
                string beepFilePath = System.IO.Path.Combine(tempSystemBeepFolderPath, "Effect_BeepBetween.mp3");

                if (File.Exists(beepFilePath))
                {
                    Trace.WriteLine("Playing Beep Between Dose.");
                    MediaPlayer beepPreview = new MediaPlayer();
                    beepPreview.Open(new Uri(beepFilePath));
                    beepPreview.Play();
                    // Dispose the MediaPlayer after playback
                    beepPreview.MediaEnded += (sender, args) =>
                    {
                        beepPreview.Close();
                    };
                }
            }).Task;
        }

        // Play Beep Between Doses - Ends

        private void UpdateQueueButtonState()
        {
            // Check if music is playing or paused from PlaybackState
            if (_player.IsPlaying || _player.IsPaused)
            {
                zalveLixRadioButton.IsEnabled = false; // Disable the button
                SetRadioButtonState("disabled");
            }
            else
            {
                zalveLixRadioButton.IsEnabled = true; // Enable the button
                SetRadioButtonState("normal");
            }
        }

        private void TraceStateChange(string message)
        {
            Trace.WriteLine($"{DateTime.UtcNow}: {message}");
        }

        // For Debugging
        private void VerifyPlayerStateConsistency()
        {
            if (_currentState == PlaybackState.Stopped && Librarian.Queue.Count > 0 && _activeDose != null && !_queueFinished)
            {
                int index = Librarian.Queue.IndexOf(_activeDose);
                Trace.WriteLine($"VerifyPlayerStateConsistency: Active Dose Index: {index}, Queue Count: {Librarian.Queue.Count}");
                if (index < Librarian.Queue.Count - 1)
                {
                    Trace.WriteLine("VerifyPlayerStateConsistency: Inconsistent state detected, resuming playback.");
                    BeginPlayback(Librarian.Queue[index + 1]);
                }
            }
        }

        private bool _queueFinished;
        private PlaybackState _previousState;
        private PlaybackState _currentState;

        /// <summary>
        /// Public reset for the visualization menu: drops the videoWindow reference and clears
        /// every item's highlight. Enabled states are left as they are.
        /// </summary>
        public void ResetMenuItemHighlight()
        {
            Trace.WriteLine("ResetMenuItemHighlight: Resetting menu item highlights.");
            videoWindow = null;
            foreach (var item in visualizationsMenu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    menuItem.Background = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Handles the X on a queue row. The dose that is playing cannot be removed. Removing the
        /// last dose also stops the player and resets the labels.
        /// </summary>
        private void OnRemoveDose(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button sits inside the row DataTemplate, so its TemplatedParent is the row's
                // ContentPresenter, whose Content is the PlayDoseItem.
                if (e.OriginalSource is Button button &&
                        button.TemplatedParent is ContentPresenter listItem &&
                        listItem.Content is PlayDoseItem doseItem)
                {
                    // Do nothing if the active dose is being removed.
                    if (doseItem != _activeDose)
                    {
                        Trace.WriteLine("Removing dose '" + doseItem.DoseName + "' from queue.");
                        // Remove raises CollectionChanged, which runs OnQueueChanged.
                        Librarian.Queue.Remove(doseItem);
                        // Recomputes the elapsed sum, since the active dose may have moved up a
                        // place.
                        UpdateElapsedSumm();

                        // With no doses left, the player is stopped and the active dose cleared.
                        if (Librarian.Queue.Count == 0)
                        {
                            Trace.WriteLine("Queue is empty. Stopping playback and resetting UI.");
                            _player.Stop();
                            SetActiveDose(null);
                            UpdateQueueStatus();
                            ResetUIOnEmptyQueue();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only traced.
                Trace.WriteLine("Exception in OnRemoveDose: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        private void ResetUIOnEmptyQueue()
        {
        }

        /// <summary>
        /// Drop onto the queue: refused while playing or paused. A dragged PlayDoseItem is added as
        /// a new item, and dropped files go through Librarian.ProcessShellFile one at a time, the
        /// same path used for a command-line file.
        /// </summary>
        private void OnQueueDrop(object sender, DragEventArgs e)
        {
            Trace.WriteLine("OnQueueDrop: Queue drop triggered.");
            if (_player.IsPlaying || _player.IsPaused)
            {
                // None tells the drag source the drop was refused, and Handled stops further
                // processing.
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            if (e.Data.GetDataPresent("PlayDoseItemFormat"))
            {

                // The queue gets a new PlayDoseItem built from the dragged one, not the dragged
                // object itself.
                PlayDoseItem doseItem = (PlayDoseItem)e.Data.GetData("PlayDoseItemFormat");
                Trace.WriteLine("OnQueueDrop: Adding dose '" + doseItem.DoseName + "' to queue.");
                Librarian.Queue.Add(new PlayDoseItem(doseItem));
                Trace.WriteLine($"OnQueueDrop: Queue now contains {Librarian.Queue.Count} items.");
            }
            else if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The autoConvert flag is true, and the data comes back as an array of full paths.
                string[] dragFiles = (string[])e.Data.GetData(DataFormats.FileDrop, true);
                foreach (string file in dragFiles)
                {
                    Trace.WriteLine("OnQueueDrop: Processing file '" + file + "'.");
                    Librarian.ProcessShellFile(this, file);
                }
            }
        }

        /// <summary>
        /// While playing or paused, clicks on the queue are swallowed so items can't be picked up.
        /// Clicks inside a ScrollBar still go through, so the list can be scrolled during playback.
        /// </summary>
        private void OnQueuePreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);

            // Null means the click did not land inside a ScrollBar.
            var scrollBar = FindVisualParent<ScrollBar>(e.OriginalSource as DependencyObject);
            if (scrollBar == null)
            {
                if (_player.IsPlaying || _player.IsPaused)
                {
                    _isDragging = false;
                    e.Handled = true;
                    return;
                }
            }

            _isDragging = true;
        }

        /// <summary>
        /// While playing or paused, a move with no drag in progress is marked handled so the list
        /// does not react to it.
        /// </summary>
        private void OnQueuePreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_player.IsPlaying || _player.IsPaused)
            {
                // Only handle the event if the mouse move is not initiated by a drag-and-drop action
                if (!_isDragging)
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// A released button always ends the drag flag.
        /// </summary>
        private void OnQueuePreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _isDragging = false;
        }

        private bool _isDragging;
        private System.Windows.Point _dragStartPoint;

        /// <summary>
        /// Walks up the visual tree and returns the nearest ancestor of type T, not including child
        /// itself. It returns null when the root is reached without a match.
        /// </summary>
        private T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null)
                return null;

            if (parentObject is T parent)
                return parent;
            else
                return FindVisualParent<T>(parentObject);
        }

        /// <summary>
        /// Decides at drag entry whether a drop is allowed. A file drop passes if any file has the
        /// dose extension. An internal PlayDoseItem passes unless it comes from this same control.
        /// Everything else gets DragDropEffects.None.
        /// </summary>
        private void OnQueueDragEnter(object sender, DragEventArgs e)
        {
            Trace.WriteLine("OnQueueDragEnter: Drag enter triggered.");
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] dragFiles = (string[])e.Data.GetData(DataFormats.FileDrop, true);
                foreach (string f in dragFiles)
                {
                    // The extension is lower-cased before comparing, so ".DRG" and ".drg" match
                    // alike. One matching file accepts the whole drop, even if other files do not
                    // match.
                    if (Path.GetExtension(f).ToLower() == Utility.FS.DoseExtension)
                    {
                        Trace.WriteLine("OnQueueDragEnter: Valid file '" + f + "' detected.");
                        return;  // Valid, do not mark the event as handled
                    }
                }
            }
            else if (e.Data.GetDataPresent("PlayDoseItemFormat") && sender != e.Source)  // Cannot drop onto self
            {
                // Allowed because the drag source is a different control from this one.
                Trace.WriteLine("OnQueueDragEnter: Valid PlayDoseItem detected.");
                return;
            }

            Trace.WriteLine("OnQueueDragEnter: Invalid drag detected, blocking drop.");
            // Refused drags get no effect and are marked handled.
            e.Effects = DragDropEffects.None;
            e.Handled = true;  // Kill the event for invalid drag actions
        }

        /// <summary>
        /// Moves a dragged row in front of the row it was dropped on, then clears all play
        /// progress. It is refused while playing or paused.
        /// </summary>
        private void OnItemReordered(object sender, ItemReorderEventArgs e)
        {
            // Stop all editing when playing or paused
            if (_player.IsPlaying || _player.IsPaused)
            {
                MessageBox.Show("Stop the Playing or Paused Dose to Edit Queue",
                    "Edit Queue", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var targetItem = e.TargetItem;

            if (targetItem == null) return;

            // Source and target are row containers whose Content is the PlayDoseItem.
            var sitem = (PlayDoseItem)((ContentControl)e.SourceItem).Content;
            var titem = (PlayDoseItem)((ContentControl)targetItem).Content;
            Trace.WriteLine($"Reordering dose '{sitem.DoseName}' relative to '{titem.DoseName}'.");

            Librarian.Queue.Remove(sitem);
            int index = Librarian.Queue.IndexOf(titem);
            // Example: [A,B,C,D], drop D on B: removing D leaves [A,B,C], B is at 1, result
            // [A,D,B,C]. If the target is not found after the removal, IndexOf gives -1 and the
            // item is put at the front.
            Librarian.Queue.Insert(index < 0 ? 0 : index, sitem);

            // Reset progress status in case currently playing (or has been played)
            _elapsedSumm = 0;
            // Clears the bar and every item's progress, since positions have changed.
            queueProgress.Value = 0;

            foreach (var item in Librarian.Queue)
            {
                item.PlayProgress = 0;
            }

            // Recomputes from the active dose's new position and refreshes labels.
            UpdateElapsedSumm();
            UpdateQueueStatus();
        }

        /// <summary>
        /// Sums Duration over the whole queue, for example 600 + 300 + 900 = 1800. An empty queue
        /// gives 0, which UpdateQueueStatus and the tick treat specially.
        /// </summary>
        private double RecalculateQueueDuration()
        {
            // Hold your horses! Do not think about optimizing this. All playlists are not big (20-30 items tops, clear queue often).
            // More larger lists are played as single episodes (e.g. originals). Playlists with 20-30 items is the normal use to
            // quick queue without having to edit queues afterwards too often.

            double totalDurationInitially = 0;

            // Calculate total duration of items in the queue
            foreach (var item in Librarian.Queue)
            {
                totalDurationInitially += item.Duration;
            }

            return totalDurationInitially;
        }

        /// <summary>
        /// Switches the active dose. The old one's PlayProgress goes back to 0. Null clears the bar
        /// and labels, while a dose recomputes the elapsed sum from its queue position.
        /// </summary>
        internal void SetActiveDose(PlayDoseItem dose)
        {
            // Clear old
            if (_activeDose != null)
            {
                _activeDose.PlayProgress = 0;
            }

            // Set through the property so bindings to ActiveDose update.
            this.ActiveDose = dose;

            // When nothing is active, only reset progress bar.
            if (dose == null)
            {
                _elapsedSumm = 0;
                queueProgress.Value = 0;
                doseLabel.Content = "No Active Dose";
            }
            else
            {
                UpdateElapsedSumm();
                UpdateQueueStatus();
            }
        }

        /// <summary>
        /// Sets _elapsedSumm to the total Duration of every item before the active dose, then
        /// refreshes labels. With durations 600, 300, 900 and the third active, the sum is 900.
        /// </summary>
        private void UpdateElapsedSumm()
        {
            _elapsedSumm = 0;

            if (_activeDose != null)
            {
                // -1 when there is no active dose or it is not in the queue; the loop then adds
                // nothing and the sum stays 0.
                int index = Librarian.Queue.IndexOf(_activeDose);

                // Calculating summ of all item until current
                for (int i = 0; i < index; i++)
                {
                    _elapsedSumm += Librarian.Queue[i].Duration;
                }
            }
            UpdateQueueStatus();
        }

        /// <summary>
        /// Redraws the queue label, bar and background label from _elapsedSumm alone, without the
        /// active dose's progress. It returns at once while paused, so the shown time stays frozen.
        /// </summary>
        internal void UpdateQueueStatus()
        {
            if (_currentState == PlaybackState.Paused)
            {
                // When paused, do not change any text. Keep the time like it was
                return;
            }

            double totalDurationInitially = RecalculateQueueDuration();
            double totalPlayed = _elapsedSumm;

            // With "Rain.mp3" loaded the label reads " with Rain Background"; with no path it
            // reads " with No Background".
            string mp3Loop = string.IsNullOrEmpty(backgroundFilePath) ? "No Background" : $"{Path.GetFileNameWithoutExtension(backgroundFilePath)} Background";
            mp3BackgroundLabel.Content = " with " + mp3Loop;

            // An empty queue would make the percentage divide by zero, so it shows zero instead.
            if (totalDurationInitially == 0)
            {
                queueLabel.Content = "Queue Progress (0 Remaining)";
                queueProgress.Value = 0;
            }
            else
            {
                queueLabel.Content = string.Format("Queue Progress ({0} Remaining)", DurationToStringConverter.Convert((int)(totalDurationInitially - totalPlayed)));
                double progress = 100.0 * totalPlayed / totalDurationInitially;

                // Guards the ProgressBar from NaN or infinite values.
                if (!double.IsNaN(progress) && !double.IsInfinity(progress))
                {
                    queueProgress.Value = progress;
                }
            }
        }

        /// <summary>
        /// Starts one dose: clears IsPlaying on every item, makes the dose active, starts the
        /// player and then clears _manualStop. Clearing the flag lets the next natural end move the
        /// queue on. A null dose does nothing.
        /// </summary>
        public void BeginPlayback(PlayDoseItem dose)
        {
            if (dose != null)
            {
                Trace.WriteLine("Starting playback for dose '" + dose.DoseName + "'");

                // Only one row shows as playing at a time.
                foreach (var item in Librarian.Queue) item.IsPlaying = false;
                SetActiveDose(dose);
                dose.IsPlaying = true;
                _player.Play(dose);
                // Cleared after Play, so the next Stopped event that is not a user action advances
                // the queue.
                _manualStop = false;
                UpdateQueueStatus();
            }
        }

        /// <summary>
        /// Text for the play button. The visualization and moodscape click handlers compare against
        /// "Play" and "Resume", so those strings must stay in step with them.
        /// </summary>
        private string GetPlaybackButtonText()
        {
            switch (_currentState)
            {
                case PlaybackState.Playing:
                    return "Stop";
                case PlaybackState.Paused:
                    return "Resume";
                case PlaybackState.Stopped:
                default:
                    return "Play";
            }
        }

        /// <summary>
        /// The dose player takes the slider's raw 0 to 100 value, unlike the background player's
        /// 0.0 to 1.0.
        /// </summary>
        private void OnDoseVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            _player.Volume = (sender as Slider).Value;
        }

        /// <summary>
        /// At the end of the background track it restarts from zero when looping, or unloads the
        /// track otherwise.
        /// </summary>
        private void BackgroundMusicPlayer_MediaEnded(object sender, EventArgs e)
        {
            if (loopBackgroundSound)
            {
                _backgroundMusicPlayer.Position = TimeSpan.Zero;
                _backgroundMusicPlayer.Play();
            }
            else
            {
                // Use dispatcher to ensure UI update happens on the UI thread
                Dispatcher.Invoke(() =>
                {
                    // Marshalled to the UI thread because unloading touches buttons and labels.
                    UnloadBackgroundMusic();
                });
            }
        }

        /// <summary>
        /// Drops the background track completely: clears the path and flag, saves settings, stops
        /// and closes the player, then refreshes buttons and labels.
        /// </summary>
        private void UnloadBackgroundMusic()
        {
            backgroundFilePath = string.Empty;
            playBackgroundSound = false;
            SaveSettingsToFile();
            _backgroundMusicPlayer.Stop();
            _backgroundMusicPlayer.Close();
            UpdateButtonStates();
            UpdateQueueStatus();
            // Setting IsChecked from code does not raise Click, so OnBgLoopModeChanged and its
            // upsell are not triggered.
            backgroundMusicCheckBox.IsChecked = false;
        }

        /// <summary>
        /// Maps 0 to 100 onto 0.0 to 1.0, for example 75 to 0.75. It is applied to an open
        /// moodscape's audio and to the background player, so one slider controls both.
        /// </summary>
        private void OnBgVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            double volume = e.NewValue / 100.0;

            // Set moodscape volume if it is open
            if (moodWindow != null && moodWindow.IsLoaded)
            {
                moodWindow.AudioVolume = volume;
            }

            // Always set the background player too so both stay in sync.
            _backgroundMusicPlayer.Volume = volume;
        }

        /// <summary>
        /// Runs only on a user click: the box is unticked straight away and the upsell opens
        /// instead.
        /// </summary>
        private void OnBgLoopModeChanged(object sender, RoutedEventArgs e)
        {
            backgroundMusicCheckBox.IsChecked = false;
            ShowUpsell(this, UpsellType.BgMusic);
        }

        /// <summary>
        /// Loading, clearing and looping background music all open the same upsell in this edition.
        /// </summary>
        private void OnLoadBgMusic(object sender, RoutedEventArgs e)
        {
            ShowUpsell(this, UpsellType.BgMusic);
        }

        /// <summary>
        /// Public way for other code to reset the background slider to full; the ValueChanged
        /// handler then sets both players to 1.0.
        /// </summary>
        public void SetBackgroundVolumeSliderTo100()
        {
            backgroundVolumeSlider.Value = 100;
        }

        private void OnClearBgMusic(object sender, RoutedEventArgs e)
        {
            ShowUpsell(this, UpsellType.BgMusic);
        }

        /// <summary>
        /// Opens What's New. Passing false turns off its countdown. If the dialog returns true and
        /// has an image link, that link is opened. Failures are only traced.
        /// </summary>
        private void ShowWhatsNew(bool useCounter)
        {
            try
            {
                var whatsNewWindow = new WhatsNewWindow { Owner = this };

                if (!useCounter)
                {
                    whatsNewWindow.DisableCountdown();
                }
                if (whatsNewWindow.ShowDialog() == true && !string.IsNullOrEmpty(whatsNewWindow.ImageLink))
                {
                    Utility.FS.OpenLocation(whatsNewWindow.ImageLink);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Exception in ShowWhatsNew: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Builds one XamlSkin per name in skinNames, adds it to _skins and adds a styled menu item
        /// for it. A Separator follows Violet Veil, which splits the premium skins from the three
        /// free ones below. A failure for one skin is traced and the loop goes on.
        /// </summary>
        private void LoadSkins()
        {
            if (_activeSkin != null)
            {
                _activeSkin.Unload();
                _activeSkin = null;
            }

            // Needed for Dark and Light Theme
            var assembly = Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();
            // This order sets both the menu order and the _skins order.
            string[] skinNames = {
                "Azure Frost", "Cherry Blossom", "Citrine Twilight", "Clear Waters", "Coral Cove", "Emerald Grove",
                "Mahogany Mist", "Scarlet Shadow", "Solar Eclipse", "Terracotta Fusion", "Violet Veil",
                "Anniversary Orange", "System Dark", "System Light"
                    };

            // Load predefined skins
            foreach (var skinName in skinNames)
            {
                try
                {
                    // Define the URI to the embedded XAML resource
                    Uri uri = new Uri($"pack://application:,,,/ZalveLix Free;component/Installer/Skins/{skinName}.xaml");
                    // Each skin comes from a XAML resource dictionary in the "ZalveLix Free"
                    // assembly under Installer/Skins.
                    var xamlSkin = new XamlSkin(skinName, uri);

                    // Add the skin to the collection of skins
                    _skins.Add(xamlSkin);

                    // Create a menu item for the skin
                    var menuItem = new MenuItem
                    {
                        Header = xamlSkin.Name,
                        DataContext = xamlSkin,
                        Style = (Style)FindResource("SkinMenuItemStyle"),
                        Tag = xamlSkin.Name == (_activeSkin?.Name ?? string.Empty)
                    };

                    // Add mouse enter event handler
                    menuItem.MouseEnter += SkinMenuItem_MouseEnter;
                    // The MenuItem's DataContext is the XamlSkin itself; OnChangeSkin reads the
                    // skin back from there.
                    skinsMenu.Items.Add(menuItem);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"Error loading predefined skin {skinName}: {ex.Message}");
                }

                // Add Separator after Violet Veil
                if (skinName == "Violet Veil")
                {
                    // The separator is added even if loading Violet Veil failed, because it sits
                    // outside the try.
                    skinsMenu.Items.Add(new Separator());
                }
            }
        }

        // Start - Skin Buy
        private void ShowUpsellForSkins(Window owner, UpsellType upsellType)
        {
            // Shows the upsell only for UpsellType.Skins; any other type does nothing.
            if (upsellType == UpsellType.Skins)
            {
                var upsellWindow = new UpsellWindow();
                upsellWindow.LoadUpsellImage(upsellType);
                upsellWindow.Owner = owner;
                upsellWindow.ShowDialog();
            }
        }

        /// <summary>
        /// Public static so other windows can open the same modal upsell. The owner centres and
        /// blocks it.
        /// </summary>
        public static void ShowUpsell(Window owner, UpsellType upsellType)
        {
            var upsellWindow = new UpsellWindow();
            upsellWindow.LoadUpsellImage(upsellType);
            upsellWindow.Owner = owner;
            upsellWindow.ShowDialog();
        }
        // End - Skin Buy

        // Free - Edition Starts
        private void OnChangeSkin(object sender, RoutedEventArgs e)
        {
            var previousSkin = _activeSkin;
            // The Click handler sits on the parent Skins item, so OriginalSource is the clicked
            // sub-item, and its DataContext holds the SkinBase.
            var selectedSkin = ((FrameworkElement)e.OriginalSource).DataContext as SkinBase;

            if (selectedSkin != null)
            {
                // Only System Dark, System Light and Anniversary Orange are applied; the name
                // check ignores letter case.
                if (ShouldSkipSkinUpsell(selectedSkin.Name))
                {
                    ChangeSkin(selectedSkin);
                }
                else
                {
                    ShowUpsellForSkins(this, UpsellType.Skins);
                    Closed += (closedSender, closedArgs) =>
                    {
                        ChangeSkin(previousSkin);
                    };
                }
            }
            else
            {
                // A source with no SkinBase unloads the current skin.
                ChangeSkin(null);
            }

            // Persists the full settings, including the SelectedSkin code for the skin now active.
            SaveSettingsToFile();
        }
        // Free - Edition Ends

        private void ChangeSkin(SkinBase selectedSkin)
        {
            // The old skin's resources are removed before the new ones load.
            if (_activeSkin != null)
            {
                _activeSkin.Unload();
            }

            _activeSkin = selectedSkin;

            if (selectedSkin != null)
            {
                // The skin must be loaded before WindowBackgroundBrush is looked up, because that
                // resource comes from it. TryFindResource returns null if the skin does not define
                // it, and the window background is then cleared.
                selectedSkin.Load();
                SaveSelectedSkinToConfig(_activeSkin.Name);
                Background = TryFindResource("WindowBackgroundBrush") as Brush;
                UpdateRemoveButtonBackground();
            }
            else
            {
                // A null skin saves the default code, since GetSkinCode maps string.Empty to it.
                SaveSelectedSkinToConfig(string.Empty);
            }

            // Update the Tag property of the menu items to reflect the current skin
            foreach (var item in skinsMenu.Items)
            {
                // Tag true marks the current skin, and that item is disabled so it can't be chosen
                // again. With no active skin every item is enabled.
                if (item is MenuItem menuItem && menuItem.DataContext is SkinBase skin)
                {
                    menuItem.Tag = skin.Name == _activeSkin?.Name;
                    menuItem.IsEnabled = !menuItem.Tag.Equals(true);
                }
            }
        }

        /// <summary>
        /// Updates only the SelectedSkin line: it reads all lines, removes every existing
        /// SelectedSkin entry, appends one new entry and writes the file back. The other keys keep
        /// their values and order, and the skin line moves to the end.
        /// </summary>
        private void SaveSelectedSkinToConfig(string skinName)
        {
            string tempFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Temp/zalveLix");
            if (!Directory.Exists(tempFolderPath))
            {
                Directory.CreateDirectory(tempFolderPath);
            }

            string settingsFilePath = Path.Combine(tempFolderPath, "Settings.cfg");

            try
            {
                // A missing file starts from an empty list, so the first call creates a file with
                // just this line.
                var fileLines = File.Exists(settingsFilePath) ? File.ReadAllLines(settingsFilePath).ToList() : new List<string>();

                // Find and update the SelectedSkin line
                fileLines.RemoveAll(line => line.StartsWith("SelectedSkin="));

                // Map the skin name to the appropriate code
                var skinCode = GetSkinCode(skinName);

                fileLines.Add($"SelectedSkin={skinCode}");

                // Overwrites the whole file with the edited lines.
                File.WriteAllLines(settingsFilePath, fileLines);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error saving selected skin: " + ex.Message);
            }
        }

        // Free - Edition Starts
        private bool ShouldSkipSkinUpsell(string skinName)
        {
            // Allow selected skins to bypass the upsell
            return new[] { "System Dark", "System Light", "Anniversary Orange" }.Contains(skinName, StringComparer.OrdinalIgnoreCase);
        }
        // Free - Edition Ends

        private void MoodscapesMenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Shows a preview image beside a moodscape menu item while the pointer is over it. The
            // popup closes, and both leave handlers detach, when the pointer leaves either the
            // item or the popup.
            var menuItem = sender as MenuItem;
            Popup popup = null;
            if (menuItem != null)
            {
                // StaysOpen false also closes the popup on a click outside it.
                popup = new Popup
                {
                    PlacementTarget = menuItem,
                    Placement = PlacementMode.Right,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    StaysOpen = false
                };

                Image image = new Image();
                Uri imageUri = null;

                // The header must match a case exactly. An unknown header leaves the Image without
                // a source, so an empty popup opens.
                switch (menuItem.Header.ToString())
                {
                    case "Anniversary Vibes":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_AnniversaryVibes.jpg");
                        break;
                    case "Autumn Thoughts":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_AutumnThoughts.jpg");
                        break;
                    case "Brain Trap":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_BrainTrap.jpg");
                        break;
                    case "Dark Evening":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_DarkEvening.jpg");
                        break;
                    case "Deep Space":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_DeepSpace.jpg");
                        break;
                    case "Dreamland Abyss":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_DreamlandAbyss.jpg");
                        break;
                    case "Electronic Ballet":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_ElectronicBallet.jpg");
                        break;
                    case "Forest Creek":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_ForestCreek.jpg");
                        break;
                    case "Hallowed Halls":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_HallowedHalls.jpg");
                        break;
                    case "Hazy Nights":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_HazyNights.jpg");
                        break;
                    case "Imperfect Memories":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_ImperfectMemories.jpg");
                        break;
                    case "In The Desert":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_InTheDesert.jpg");
                        break;
                    case "Life Abounds":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_LifeAbounds.jpg");
                        break;
                    case "Light Spaces":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_LightSpaces.jpg");
                        break;
                    case "Lonely Alone":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_LonelyAlone.jpg");
                        break;
                    case "Long Breath":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_LongBreath.jpg");
                        break;
                    case "Melancholy Moves":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_MelancholyMoves.jpg");
                        break;
                    case "Mindful Storm":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_MindfulStorm.jpg");
                        break;
                    case "Morning Birds":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_MorningBirds.jpg");
                        break;
                    case "Next Galaxy":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_NextGalaxy.jpg");
                        break;
                    case "Paddington Isle":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_PaddingtonIsle.jpg");
                        break;
                    case "Peaceful Drift":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_PeacefulDrift.jpg");
                        break;
                    case "Productivity Abounds":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_ProductivityAbounds.jpg");
                        break;
                    case "Sadness Serene":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_SadnessSerene.jpg");
                        break;
                    case "Seamless Waves":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_SeamlessWaves.jpg");
                        break;
                    case "Smooth Chill":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_SmoothChill.jpg");
                        break;
                    case "Summer Heat":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_SummerHeat.jpg");
                        break;
                    case "Thoughtful Rain":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_ThoughtfulRain.jpg");
                        break;
                    case "Universal Chimes":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_UniversalChimes.jpg");
                        break;
                    case "Wandering Aimless":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/MoodHover_WanderingAimless.jpg");
                        break;
                }

                if (imageUri != null)
                {
                    image.Source = new BitmapImage(imageUri);
                }

                popup.Child = image;
                popup.IsOpen = true;

                menuItem.MouseLeave -= MenuItem_MouseLeave;
                popup.MouseLeave -= Popup_MouseLeave;

                // Leaving the item or the popup closes it.
                menuItem.MouseLeave += MenuItem_MouseLeave;
                popup.MouseLeave += Popup_MouseLeave;
            }

            // Logs which item was browsed, then closes the popup.
            void MenuItem_MouseLeave(object leaveSender, MouseEventArgs leaveArgs)
            {
                Trace.WriteLine($"Browsing {menuItem.Header} Moodscapes Menu.");
                ClosePopup(popup);
            }

            void Popup_MouseLeave(object popupSender, MouseEventArgs popupEventArgs)
            {
                ClosePopup(popup);
            }

            // Closes the popup and unhooks both leave handlers from the item and the popup.
            void ClosePopup(Popup p)
            {
                p.IsOpen = false;
                menuItem.MouseLeave -= MenuItem_MouseLeave;
                popup.MouseLeave -= Popup_MouseLeave;
            }
        }

        private void VisualizationMenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same hover preview as the moodscape menu, using the VisHover images matched by
            // visualization header.
            var menuItem = sender as MenuItem;
            Popup popup = null;
            if (menuItem != null)
            {
                popup = new Popup
                {
                    PlacementTarget = menuItem,
                    Placement = PlacementMode.Right,
                    AllowsTransparency = true,
                    PopupAnimation = PopupAnimation.Fade,
                    StaysOpen = false
                };

                Image image = new Image();
                Uri imageUri = null;

                // Unknown headers give an empty popup, as in the moodscape preview.
                switch (menuItem.Header.ToString())
                {
                    case "Abstract Vista":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_AbstractVista.jpg");
                        break;
                    case "Anniversary Orange":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_AnniversaryOrange.jpg");
                        break;
                    case "Black Hole":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_BlackHole.jpg");
                        break;
                    case "Cognitive Cloud":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_CognitiveCloud.jpg");
                        break;
                    case "Data Stream":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_DataStream.jpg");
                        break;
                    case "Deep Sea":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_DeepSea.jpg");
                        break;
                    case "Dynamic Plasma":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_DynamicPlasma.jpg");
                        break;
                    case "Evening Moon":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_EveningMoon.jpg");
                        break;
                    case "God Particle":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_GodParticle.jpg");
                        break;
                    case "Kaleidoscopic Vision":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_KaleidoscopicVision.jpg");
                        break;
                    case "Lucid Strand":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_LucidStrand.jpg");
                        break;
                    case "Mindful Defrag":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_MindfulDefrag.jpg");
                        break;
                    case "Perpetual Motion":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_PerpetualMotion.jpg");
                        break;
                    case "Refractive Beam":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_RefractiveBeam.jpg");
                        break;
                    case "Signal Ripple":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_SignalRipple.jpg");
                        break;
                    case "Symmetric Fragments":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_SymmetricFragments.jpg");
                        break;
                    case "System Dark":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_SystemDark.jpg");
                        break;
                    case "System Light":
                        imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/VisHover_SystemLight.jpg");
                        break;
                }

                if (imageUri != null)
                {
                    image.Source = new BitmapImage(imageUri);
                }

                popup.Child = image;
                popup.IsOpen = true;

                menuItem.MouseLeave -= MenuItem_MouseLeave;
                popup.MouseLeave -= Popup_MouseLeave;

                menuItem.MouseLeave += MenuItem_MouseLeave;
                popup.MouseLeave += Popup_MouseLeave;
            }

            void MenuItem_MouseLeave(object leaveSender, MouseEventArgs leaveArgs)
            {
                Trace.WriteLine($"Browsing {menuItem.Header} Visualization Menu.");
                ClosePopup(popup);
            }

            void Popup_MouseLeave(object popupSender, MouseEventArgs popupEventArgs)
            {
                ClosePopup(popup);
            }

            void ClosePopup(Popup p)
            {
                p.IsOpen = false;
                menuItem.MouseLeave -= MenuItem_MouseLeave;
                popup.MouseLeave -= Popup_MouseLeave;
            }
        }

        private void SkinMenuItem_MouseEnter(object sender, MouseEventArgs e)
        {
            // Same hover preview for skins, keyed by the skin Name in the item's DataContext. It
            // first runs CloseSkinPopup. Items without a SkinBase get no popup.
            var menuItem = sender as MenuItem;
            SkinBase skin = null;
            Popup popup = null;
            if (menuItem != null)
            {
                skin = menuItem.DataContext as SkinBase;
                // A skin item whose DataContext is not a SkinBase shows nothing.
                if (skin != null) // Check if skin is not null
                {
                    // Close any existing popup
                    CloseSkinPopup();

                    popup = new Popup
                    {
                        PlacementTarget = menuItem,
                        Placement = PlacementMode.Right,
                        AllowsTransparency = true,
                        PopupAnimation = PopupAnimation.Fade,
                        StaysOpen = false
                    };

                    Image image = new Image();
                    Uri imageUri = null;

                    // Set the hover image based on the skin name
                    switch (skin.Name)
                    {
                        case "Anniversary Orange":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_AnniversaryOrange.jpg");
                            break;
                        case "Azure Frost":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_AzureFrost.jpg");
                            break;
                        case "Cherry Blossom":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_CherryBlossom.jpg");
                            break;
                        case "Citrine Twilight":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_CitrineTwlight.jpg");
                            break;
                        case "Clear Waters":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_ClearWaters.jpg");
                            break;
                        case "Coral Cove":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_CoralCove.jpg");
                            break;
                        case "Emerald Grove":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_EmeraldGrove.jpg");
                            break;
                        case "Mahogany Mist":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_MahoganyMist.jpg");
                            break;
                        case "Scarlet Shadow":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_ScarletShadow.jpg");
                            break;
                        case "Solar Eclipse":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_SolarEclipse.jpg");
                            break;
                        case "System Dark":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_SystemDark.jpg");
                            break;
                        case "System Light":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_SystemLight.jpg");
                            break;
                        case "Terracotta Fusion":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_TerracottaFusion.jpg");
                            break;
                        case "Violet Veil":
                            imageUri = new Uri("pack://application:,,,/ZalveLix Free;component/Hovers/SkinHover_VioletVeil.jpg");
                            break;
                    }

                    if (imageUri != null)
                    {
                        image.Source = new BitmapImage(imageUri);
                    }

                    popup.Child = image;
                    popup.IsOpen = true;

                    menuItem.MouseLeave -= MenuItem_MouseLeave;
                    popup.MouseLeave -= Popup_MouseLeave;

                    menuItem.MouseLeave += MenuItem_MouseLeave;
                    popup.MouseLeave += Popup_MouseLeave;
                }
            }

            void MenuItem_MouseLeave(object leaveSender, MouseEventArgs leaveArgs)
            {
                // Logs the skin name before closing the popup.
                Trace.WriteLine($"Browsing {skin.Name} Skin Menu.");
                ClosePopup(popup);
            }

            void Popup_MouseLeave(object popupSender, MouseEventArgs popupEventArgs)
            {
                ClosePopup(popup);
            }

            void ClosePopup(Popup p)
            {
                p.IsOpen = false;
                menuItem.MouseLeave -= MenuItem_MouseLeave;
                popup.MouseLeave -= Popup_MouseLeave;
            }
        }

        /// <summary>
        /// Closes a popup and clears its Image source and Child; null is ignored.
        /// </summary>
        private void CleanupPopup(Popup popup)
        {
            if (popup != null)
            {
                popup.IsOpen = false;
                if (popup.Child is Image image)
                {
                    image.Source = null; // Explicitly release the image resource
                }
                popup.Child = null; // Clear popup child to release resources
            }
        }

        /// <summary>
        /// Finds every MenuItem in this window's visual tree whose Tag holds a Popup, cleans that
        /// popup up and clears the Tag. Items whose Tag holds anything else are left alone.
        /// </summary>
        private void CloseSkinPopup()
        {
            foreach (var item in FindVisualChildren<MenuItem>(this))
            {
                if (item.Tag is Popup popup)
                {
                    CleanupPopup(popup);
                    item.Tag = null; // Clear the reference
                }
            }
        }

        /// <summary>
        /// Depth-first walk that yields each matching child before its descendants. It is lazy, so
        /// the tree is read as the caller enumerates. A null root yields nothing.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the Visualizations menu from the .mp4 files in tempFolderPath. Premium entries
        /// come first, then a separator, then the three free ones, each group in the order
        /// Directory.GetFiles returns. If the folder is missing the menu stays empty.
        /// </summary>
        private void LoadVisualizations()
        {
            // Visuals added here
            visualizationsMenu.Items.Clear();

            Trace.WriteLine("Preparing Visualization Menu.");

            string visualizationFolder = tempFolderPath;
            string searchPattern = "*.mp4";

            if (Directory.Exists(visualizationFolder))
            {
                // Only the top folder is searched; subfolders are ignored.
                var files = Directory.GetFiles(visualizationFolder, searchPattern, SearchOption.TopDirectoryOnly);
                Trace.WriteLine($"Found {files.Length} Total Visualizations.");
                // Lists to hold separate groups of menu items
                List<MenuItem> premiumMenuItems = new List<MenuItem>();
                List<MenuItem> freeMenuItems = new List<MenuItem>();

                foreach (var file in files)
                {
                    var baseName = Path.GetFileNameWithoutExtension(file);

                    var item = new MenuItem
                    {
                        Header = baseName,
                        Tag = file,
                        Style = (Style)FindResource("SkinMenuItemStyle")
                    };

                    // Every item, free or premium, gets the same handlers; the click handler
                    // decides whether to open it or show the upsell.
                    item.Click += VisualizationMenuItem_Click;
                    item.MouseEnter += VisualizationMenuItem_MouseEnter;

                    // Categorize items based on their base name
                    if (baseName.Equals("System Dark", StringComparison.OrdinalIgnoreCase) ||
                        baseName.Equals("System Light", StringComparison.OrdinalIgnoreCase) ||
                        baseName.Equals("Anniversary Orange", StringComparison.OrdinalIgnoreCase))
                    {
                        // These three base names, matched ignoring case, are the free
                        // visualizations.
                        freeMenuItems.Add(item);
                    }
                    else
                    {
                        premiumMenuItems.Add(item);
                    }
                }

                // Add premium items to the menu
                foreach (var menuItem in premiumMenuItems)
                {
                    visualizationsMenu.Items.Add(menuItem);
                }
                Trace.WriteLine($"Added {premiumMenuItems.Count} Premium Visualizations.");

                // Add a separator
                if (freeMenuItems.Any())
                {
                    // The separator is added only when at least one free item exists.
                    visualizationsMenu.Items.Add(new Separator());

                    // Add free items to the menu
                    foreach (var menuItem in freeMenuItems)
                    {
                        visualizationsMenu.Items.Add(menuItem);
                    }
                    Trace.WriteLine($"Added {freeMenuItems.Count} Free Visualizations.");
                }
            }
            else
            {
                Trace.WriteLine("Visualization preparation does not exist.");
            }
        }

        // Keep to open Submenu directly instead menu having to Read and Load List
        private void OnChangeVisualization(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens a visualization only when it is one of the free three, a dose is playing and no
        /// moodscape is left open. A locked item shows the upsell. Stopped or paused playback gets
        /// a message instead.
        /// </summary>
        private void VisualizationMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var clickedMenu = sender as MenuItem;
            // The free check compares the exact header text; any other header leads to the upsell.
            string clickedMenuHeader = clickedMenu.Header.ToString();

            // Free versions - Start
            if ((clickedMenuHeader != "Anniversary Orange") && (clickedMenuHeader != "System Dark") && (clickedMenuHeader != "System Light"))
            {
                // Show upsell for non-free items
                ShowUpsellForVisualizations(this, UpsellType.Visuals);
                return;
            }
            // Free versions - End

            if (playButton.Content.ToString() == "Play")
            {
                // "Play" on the button means the player is stopped, and "Resume" means it is
                // paused; both refuse to open.
                MessageBox.Show("Play Dose to Open Visualizations.",
                "Playback State", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (playButton.Content.ToString() == "Resume")
            {
                MessageBox.Show("Resume Playing to Open Visualizations.",
                "Paused", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A stored moodscape window counts even if it has closed; declining the prompt cancels
            // the visualization.
            if (moodWindow != null)
            {
                if (MessageBox.Show("Moodscape is playing. Close Moodscape and open Visualization?",
                    "Moodscape Running", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    moodWindow.Close();
                    moodWindow = null;
                }
                else
                {
                    return;
                }
            }

            HandleVisualization(clickedMenu);
        }

        /// <summary>
        /// Opens the file stored in the item's Tag. It asks before closing a running moodscape,
        /// reuses an open video window or makes a new one, then updates the menu highlight and
        /// enabled states.
        /// </summary>
        private void HandleVisualization(MenuItem clickedMenu)
        {
            var assetPath = clickedMenu.Tag as string;
            if (!string.IsNullOrEmpty(assetPath))
            {
                // Tag holds the full path of the extracted .mp4, which becomes a file URI.
                var asset = new Uri(assetPath);
                var titleBarText = clickedMenu.Header.ToString();

                // Do not play visualization if Moodscape is playing
                if (moodWindow != null && moodWindow.IsLoaded)
                {
                    if (MessageBox.Show("Moodscape is playing. Close Moodscape and open Visualization?",
                        "Moodscape Running", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        moodWindow.Close();
                        moodWindow = null;

                        // Reset highlight on other sub menu items if any
                        foreach (var item in moodscapesMenu.Items)
                        {
                            if (item is MenuItem menuItem)
                            {
                                menuItem.Background = Brushes.Transparent;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Reset highlight on other sub menu items if any
                foreach (var item in visualizationsMenu.Items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.Background = Brushes.Transparent;
                    }
                }

                // An open window is reused: only its source and title change, and playback
                // restarts.
                if (videoWindow != null && videoWindow.IsLoaded)
                {
                    // Reuse the existing window
                    videoWindow.videoPlayer.Source = asset;
                    videoWindow.Title = titleBarText;
                    videoWindow.videoPlayer.Play();
                }
                else
                {
                    // Create a new window
                    videoWindow = new VideoPlayerWindow(asset, titleBarText);
                    // When the window closes, OnVideoWindowClosed clears the reference and
                    // restores the menu.
                    videoWindow.Closed += (s, args) => OnVideoWindowClosed();
                    videoWindow.Show();
                }

                // The clicked item is disabled and all others are enabled, so the running
                // visualization can't be opened twice but another can replace it.
                foreach (var item in visualizationsMenu.Items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.IsEnabled = menuItem != clickedMenu; // Disable all items except the clicked one
                    }
                }

                // Light blue marks the running entry; OnVideoWindowClosed clears it.
                clickedMenu.Background = Brushes.LightBlue;

                Trace.WriteLine("Opened " + titleBarText + " Visualization.");
            }
        }

        /// <summary>
        /// Opens the modal upsell for locked visualizations.
        /// </summary>
        private void ShowUpsellForVisualizations(Window owner, UpsellType upsellType)
        {
            var upsellWindow = new UpsellWindow();
            upsellWindow.LoadUpsellImage(upsellType);
            upsellWindow.Owner = owner;
            upsellWindow.ShowDialog();
        }

        /// <summary>
        /// Runs on the video window's Closed event: drops the reference and re-enables and clears
        /// every Visualizations item.
        /// </summary>
        private void OnVideoWindowClosed()
        {
            videoWindow = null;
            foreach (var item in visualizationsMenu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    menuItem.Background = Brushes.Transparent;
                    menuItem.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the Moodscapes menu the same way as LoadVisualizations, from the .mp4 files in
        /// tempMoodFolderPath. The .mp3 files in the same folder are not listed, because each is
        /// used as the audio of its same-named video.
        /// </summary>
        private void LoadMoodscapes()
        {
            // Moods added here
            moodscapesMenu.Items.Clear();

            Trace.WriteLine("Preparing Moodscapes Menu.");

            // Set by the moodscape copy methods, which must run before this.
            string moodFolder = tempMoodFolderPath;
            string searchPattern = "*.mp4";

            if (Directory.Exists(moodFolder))
            {
                var files = Directory.GetFiles(moodFolder, searchPattern, SearchOption.TopDirectoryOnly);
                Trace.WriteLine($"Found {files.Length} Total Moodscapes.");
                // Lists to hold separate groups of menu items
                List<MenuItem> premiumMenuItems = new List<MenuItem>();
                List<MenuItem> freeMenuItems = new List<MenuItem>();

                foreach (var file in files)
                {
                    var baseName = Path.GetFileNameWithoutExtension(file);

                    var item = new MenuItem
                    {
                        Header = baseName,
                        Tag = file,
                        Style = (Style)FindResource("SkinMenuItemStyle")
                    };

                    item.Click += MoodscapesMenuItem_Click;
                    item.MouseEnter += MoodscapesMenuItem_MouseEnter;

                    // Categorize items based on their base name
                    if (baseName.Equals("Dark Evening", StringComparison.OrdinalIgnoreCase) ||
                        baseName.Equals("Light Spaces", StringComparison.OrdinalIgnoreCase) ||
                        baseName.Equals("Anniversary Vibes", StringComparison.OrdinalIgnoreCase))
                    {
                        // These three base names, matched ignoring case, are the free moodscapes.
                        freeMenuItems.Add(item);
                    }
                    else
                    {
                        premiumMenuItems.Add(item);
                    }
                }

                // Add premium items to the menu
                foreach (var menuItem in premiumMenuItems)
                {
                    moodscapesMenu.Items.Add(menuItem);
                }
                Trace.WriteLine($"Added {premiumMenuItems.Count} Premium Moodscapes.");

                // Add a separator
                if (freeMenuItems.Any())
                {
                    moodscapesMenu.Items.Add(new Separator());

                    // Add free items to the menu
                    foreach (var menuItem in freeMenuItems)
                    {
                        moodscapesMenu.Items.Add(menuItem);
                    }
                    Trace.WriteLine($"Added {freeMenuItems.Count} Free Moodscapes.");
                }
            }
            else
            {
                Trace.WriteLine("Moodscape preparation does not exist.");
            }
        }

        // Keep to open Submenu directly instead menu having to Read and Load List
        private void OnChangeMoodscapes(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Opens a moodscape only when it is one of the free three, no background MP3 is loaded, a
        /// dose is playing and no visualization is left open.
        /// </summary>
        private void MoodscapesMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var clickedMenu = sender as MenuItem;
            // Any header other than the three free names shows the moodscape upsell.
            string clickedMenuHeader = clickedMenu.Header.ToString();

            // Free versions - Start
            if ((clickedMenuHeader != "Dark Evening") && (clickedMenuHeader != "Light Spaces") && (clickedMenuHeader != "Anniversary Vibes"))
            {
                // Show upsell for non-free items
                ShowUpsellForMoodscapes(this, UpsellType.Moodscapes);
                return;
            }
            // Free versions - End

            if (unloadMp3Button.IsEnabled)
            {
                // The Unload MP3 button is enabled exactly when a background path is set, so its
                // state shows that a track is loaded.
                MessageBox.Show("You currently have an MP3 loaded. Unload MP3 to load Moodscapes.",
                "MP3 Loaded", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Button text "Play" means stopped and "Resume" means paused, the same as in the
            // visualization handler.
            if (playButton.Content.ToString() == "Play")
            {
                MessageBox.Show("Play Dose to Open Moodscapes.",
                "Playback State", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (playButton.Content.ToString() == "Resume")
            {
                MessageBox.Show("Resume Playing to Open Moodscapes.",
                "Paused", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A stored visualization window counts even if it has closed; declining the prompt
            // cancels the moodscape.
            if (videoWindow != null)
            {
                if (MessageBox.Show("Visualization is playing. Close Visualization and open Moodscape?",
                    "Visualization Running", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    videoWindow.Close();
                    videoWindow = null;
                }
                else
                {
                    return;
                }
            }

            HandleMoodscapes(clickedMenu);
        }

        private void ShowUpsellForMoodscapes(Window owner, UpsellType upsellType)
        {
            var upsellWindow = new UpsellWindow();
            upsellWindow.LoadUpsellImage(upsellType);
            upsellWindow.Owner = owner;
            upsellWindow.ShowDialog();
        }

        /// <summary>
        /// Plays a moodscape's video with its matching audio file, closing any visualization first
        /// if the user agrees. It reuses an open window or makes a new one at the background
        /// slider's volume. It then updates the menu and disables Load MP3 while the moodscape is
        /// open.
        /// </summary>
        private void HandleMoodscapes(MenuItem clickedMenu)
        {
            var assetPath = clickedMenu.Tag as string;
            if (!string.IsNullOrEmpty(assetPath))
            {
                // The audio sits beside the video with the same base name: "Forest Creek.mp4"
                // pairs with "Forest Creek.mp3" in the same folder.
                var videoAsset = new Uri(assetPath);
                var titleBarText = clickedMenu.Header.ToString();

                // Construct the audio file asset path by replacing the .mp4 extension with .mp3
                Uri audioAsset = new Uri(Path.Combine(Path.GetDirectoryName(assetPath), Path.GetFileNameWithoutExtension(assetPath) + ".mp3"));

                // Check if Visualization window is running. It cannot play both Visualization and Moodscape at the same time.
                if (videoWindow != null && videoWindow.IsLoaded)
                {
                    if (MessageBox.Show("Visualization is playing. Close Visualization and open Moodscape?",
                        "Visualization Running", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        videoWindow.Close();
                        videoWindow = null;
                        // Reset highlight on other sub menu items if any
                        foreach (var item in visualizationsMenu.Items)
                        {
                            if (item is MenuItem menuItem)
                            {
                                menuItem.Background = Brushes.Transparent;
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }

                // Reset highlight on other sub menu items if any
                foreach (var item in moodscapesMenu.Items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.Background = Brushes.Transparent;
                    }
                }

                // An open window is reused, and both players get new sources and restart together.
                if (moodWindow != null && moodWindow.IsLoaded)
                {
                    // Reuse the existing window
                    moodWindow.moodscapesPlayer.Source = videoAsset;
                    moodWindow.audioPlayer.Source = audioAsset;
                    moodWindow.Title = titleBarText;
                    moodWindow.moodscapesPlayer.Play();
                    moodWindow.audioPlayer.Play();
                }
                else
                {
                    // Create a new window
                    moodWindow = new MoodscapesWindow(videoAsset, audioAsset, titleBarText);
                    // When the window closes, OnMoodscapeWindowClosed resets the menu and turns
                    // Load MP3 back on.
                    moodWindow.Closed += (s, args) => OnMoodscapeWindowClosed();
                    // The audio volume is set after Show, from the background slider divided by
                    // 100.
                    moodWindow.Show();

                    // Set the volume for the new window's audio player
                    moodWindow.AudioVolume = backgroundVolumeSlider.Value / 100.0;
                }

                // As with visualizations, only the clicked item is disabled and every other one is
                // enabled.
                foreach (var item in moodscapesMenu.Items)
                {
                    if (item is MenuItem menuItem)
                    {
                        menuItem.IsEnabled = menuItem != clickedMenu; // Disable all items except the clicked one
                    }
                }

                clickedMenu.Background = Brushes.LightBlue;
                // Load MP3 stays off for as long as the moodscape window is open.
                loadMp3Button.IsEnabled = false; // Disable the MP3 player button while a moodscape is playing

                Trace.WriteLine("Opened " + titleBarText + " Moodscape.");
            }
        }

        private MoodscapesWindow MoodscapesWindowInstance { get; set; }

        /// <summary>
        /// Runs on the moodscape window's Closed event: clears the reference, turns Load MP3 back
        /// on and resets every Moodscapes item.
        /// </summary>
        private void OnMoodscapeWindowClosed()
        {
            moodWindow = null;
            loadMp3Button.IsEnabled = true; // Re-enable the MP3 player button when the window is closed

            foreach (var item in moodscapesMenu.Items)
            {
                if (item is MenuItem menuItem)
                {
                    menuItem.Background = Brushes.Transparent;
                    menuItem.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Disables the radio button while a dose is playing or paused and restores it when
        /// stopped; any other state leaves it unchanged.
        /// </summary>
        private void UpdateRadioButtonState()
        {
            if (_player.State == PlaybackState.Playing || _player.State == PlaybackState.Paused)
            {
                SetRadioButtonState("disabled");
            }
            else if (_player.State == PlaybackState.Stopped)
            {
                SetRadioButtonState("normal");
            }
        }

        /// <summary>
        /// Opens a single radio window and shows the "enabled" image while it is open; a second
        /// click while it is open does nothing.
        /// </summary>
        private void OnRadioButtonClick(object sender, RoutedEventArgs e)
        {
            if (radioWindow == null)
            {
                radioWindow = new ZalveLix.Windows.zalveLixRadio();
                radioWindow.Closed += RadioWindow_Closed;
                radioWindow.Show();
                SetRadioButtonState("enabled");
            }
        }

        /// <summary>
        /// Clears the reference so the button can open a new window. It restores the normal image
        /// unless isRadioClosedProgrammatically is set, and then resets that flag.
        /// </summary>
        private void RadioWindow_Closed(object sender, EventArgs e)
        {
            radioWindow = null;

            if (!isRadioClosedProgrammatically)
            {
                SetRadioButtonState("normal");
            }

            isRadioClosedProgrammatically = false;
        }

        /// <summary>
        /// Builds a fresh template that draws the radio button as a 25x25 image for the given
        /// state. "normal" also enables the button and "disabled" disables it. "enabled" changes
        /// only the image, and an unknown state changes nothing.
        /// </summary>
        public void SetRadioButtonState(string state)
        {
            Button btn = zalveLixRadioButton;
            string imagePath;

            switch (state)
            {
                case "normal":
                    imagePath = "pack://application:,,,/Resources/Buttons/btradionormal.png";
                    btn.IsEnabled = true; // Always enabled for 'normal'
                    break;
                case "enabled":
                    imagePath = "pack://application:,,,/Resources/Buttons/btradioenable.png";
                    break;
                case "disabled":
                    imagePath = "pack://application:,,,/Resources/Buttons/btradiodisable.png";
                    btn.IsEnabled = false; // Disabled
                    break;
                default:
                    return;
            }

            // The whole button is drawn by this one Image, so it has no border or hover visuals of
            // its own.
            ControlTemplate customButtonTemplate = new ControlTemplate(typeof(Button));
            FrameworkElementFactory imageFactory = new FrameworkElementFactory(typeof(Image));
            imageFactory.SetValue(Image.SourceProperty, new BitmapImage(new Uri(imagePath)));
            imageFactory.SetValue(Image.WidthProperty, 25.0);
            imageFactory.SetValue(Image.HeightProperty, 25.0);
            imageFactory.SetValue(Image.StretchProperty, Stretch.Fill);
            customButtonTemplate.VisualTree = imageFactory;

            // A new template replaces the old one on every call.
            btn.Template = customButtonTemplate;
        }

        /// <summary>
        /// Blog button counterpart of UpdateRadioButtonState, with the same playing-or-paused rule.
        /// </summary>
        private void UpdateBlogButtonState()
        {
            if (_player.State == PlaybackState.Playing || _player.State == PlaybackState.Paused)
            {
                SetBlogButtonState("disabled");
            }
            else if (_player.State == PlaybackState.Stopped)
            {
                SetBlogButtonState("normal");
            }
        }

        /// <summary>
        /// Opens a single blog window and shows the "enabled" image while it is open.
        /// </summary>
        private void OnBlogButtonClick(object sender, RoutedEventArgs e)
        {
            if (blogWindow == null)
            {
                blogWindow = new ZalveLix.Windows.zalveLixBlog();
                blogWindow.Closed += BlogWindow_Closed;
                blogWindow.Show();
                SetBlogButtonState("enabled");
            }
        }

        /// <summary>
        /// Clears the reference and restores the normal image unless isBlogClosedProgrammatically
        /// is set, then resets that flag.
        /// </summary>
        private void BlogWindow_Closed(object sender, EventArgs e)
        {
            blogWindow = null;

            if (!isBlogClosedProgrammatically)
            {
                SetBlogButtonState("normal");
            }

            isBlogClosedProgrammatically = false;
        }

        /// <summary>
        /// Same image-template approach as SetRadioButtonState, using the blog button images and
        /// the same three state strings.
        /// </summary>
        public void SetBlogButtonState(string state)
        {
            Button btn = zalveLixBlogButton;
            string imagePath;

            switch (state)
            {
                case "normal":
                    imagePath = "pack://application:,,,/Resources/Buttons/btblognormal.png";
                    btn.IsEnabled = true; // Always enabled for 'normal'
                    break;
                case "enabled":
                    imagePath = "pack://application:,,,/Resources/Buttons/btblogenable.png";
                    break;
                case "disabled":
                    imagePath = "pack://application:,,,/Resources/Buttons/btblogdisable.png";
                    btn.IsEnabled = false; // Disabled
                    break;
                default:
                    return;
            }

            ControlTemplate customButtonTemplate = new ControlTemplate(typeof(Button));
            FrameworkElementFactory imageFactory = new FrameworkElementFactory(typeof(Image));
            imageFactory.SetValue(Image.SourceProperty, new BitmapImage(new Uri(imagePath)));
            imageFactory.SetValue(Image.WidthProperty, 25.0);
            imageFactory.SetValue(Image.HeightProperty, 25.0);
            imageFactory.SetValue(Image.StretchProperty, Stretch.Fill);
            customButtonTemplate.VisualTree = imageFactory;

            // Replaces the blog button's template on every call.
            btn.Template = customButtonTemplate;
        }
    }
}
