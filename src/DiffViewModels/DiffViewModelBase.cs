using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace RobotStudio.UI.Rapid.DiffViewModels
{
    /// <summary>
    /// Holds what the file and the folder comparison share: the two paths, the compare options
    /// and the commands behind the buttons of the main control.
    /// </summary>
    public abstract class DiffViewModelBase : INotifyPropertyChanged, IDisposable
    {
        private string _leftPath;
        private string _rightPath;
        private bool _leftPathIsReadOnly;
        private bool _rightPathIsReadOnly;
        private string _defaultPathLeft;
        private string _defaultPathRight;
        private bool _browseFolder;
        private Visibility _showNextDifferenceButton;
        private bool _enableRapidSpecifics;
        private bool _ignoreComments;
        private bool _ignorePersVariables;
        private bool _ignoreWhiteSpace;
        private bool _ignoreBackInfo;
        private bool _ignoreCase;
        private bool _showOnlyDifferences;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised when a path changes, with the name the window's tab should show.
        /// </summary>
        public event EventHandler<NewTabNameEventArgs> NewTabName;

        public class NewTabNameEventArgs : EventArgs
        {
            public string TabName { get; set; }
        }

        public ICommand NextDiffCommandViewModel { get; protected set; }

        public ICommand PreviousDiffCommandViewModel { get; protected set; }

        public ICommand RunDiffCommandViewModel { get; protected set; }

        public virtual string LeftPath
        {
            get { return _leftPath; }
            set
            {
                _leftPath = value;
                RaisePropertyChanged("LeftPath");
                RaiseNewTabName();
            }
        }

        public virtual string RightPath
        {
            get { return _rightPath; }
            set
            {
                _rightPath = value;
                RaisePropertyChanged("RightPath");
                RaiseNewTabName();
            }
        }

        /// <summary>
        /// A read-only side shows a caption instead of a path and cannot be browsed.
        /// </summary>
        public bool LeftPathIsReadOnly
        {
            get { return _leftPathIsReadOnly; }
            set
            {
                _leftPathIsReadOnly = value;
                RaisePropertyChanged("LeftPathIsReadOnly");
            }
        }

        public bool RightPathIsReadOnly
        {
            get { return _rightPathIsReadOnly; }
            set
            {
                _rightPathIsReadOnly = value;
                RaisePropertyChanged("RightPathIsReadOnly");
            }
        }

        /// <summary>
        /// The folder where the browse dialog of the left side starts.
        /// </summary>
        public virtual string DefaultPathLeft
        {
            get { return _defaultPathLeft; }
            set
            {
                _defaultPathLeft = value;
                RaisePropertyChanged("DefaultPathLeft");
            }
        }

        public virtual string DefaultPathRight
        {
            get { return _defaultPathRight; }
            set
            {
                _defaultPathRight = value;
                RaisePropertyChanged("DefaultPathRight");
            }
        }

        /// <summary>
        /// True when the browse buttons pick folders, false when they pick files.
        /// </summary>
        public bool BrowseFolder
        {
            get { return _browseFolder; }
            set
            {
                _browseFolder = value;
                RaisePropertyChanged("BrowseFolder");
            }
        }

        public Visibility ShowNextDifferenceButton
        {
            get { return _showNextDifferenceButton; }
            set
            {
                _showNextDifferenceButton = value;
                RaisePropertyChanged("ShowNextDifferenceButton");
            }
        }

        /// <summary>
        /// True when the RAPID-only options (comments, PERS variables, back info) apply.
        /// </summary>
        public bool EnableRapidSpecifics
        {
            get { return _enableRapidSpecifics; }
            set
            {
                _enableRapidSpecifics = value;
                RaisePropertyChanged("EnableRapidSpecifics");
            }
        }

        public virtual bool IgnoreComments
        {
            get { return _ignoreComments; }
            set
            {
                _ignoreComments = value;
                RaisePropertyChanged("IgnoreComments");
            }
        }

        public virtual bool IgnorePersVariables
        {
            get { return _ignorePersVariables; }
            set
            {
                _ignorePersVariables = value;
                RaisePropertyChanged("IgnorePersVariables");
            }
        }

        public virtual bool IgnoreWhiteSpace
        {
            get { return _ignoreWhiteSpace; }
            set
            {
                _ignoreWhiteSpace = value;
                RaisePropertyChanged("IgnoreWhiteSpace");
            }
        }

        public virtual bool IgnoreBackInfo
        {
            get { return _ignoreBackInfo; }
            set
            {
                _ignoreBackInfo = value;
                RaisePropertyChanged("IgnoreBackInfo");
            }
        }

        public virtual bool IgnoreCase
        {
            get { return _ignoreCase; }
            set
            {
                _ignoreCase = value;
                RaisePropertyChanged("IgnoreCase");
            }
        }

        public virtual bool ShowOnlyDifferences
        {
            get { return _showOnlyDifferences; }
            set
            {
                _showOnlyDifferences = value;
                RaisePropertyChanged("ShowOnlyDifferences");
            }
        }

        public abstract void Dispose();

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Saves an option of the compare control under "CompareMainControl." + key.
        /// </summary>
        protected void SetValue(object value, string key)
        {
            DRAVEVIO.Robotics.RobotStudio.Options.SetValue("RobotStudio", "CompareMainControl." + key, value);
        }

        /// <summary>
        /// The tab name joins the names of the sides that are set: the file or folder name of a
        /// path that exists, otherwise the text as given (a caption).
        /// </summary>
        private void RaiseNewTabName()
        {
            string left = GetName(LeftPath);
            string right = GetName(RightPath);
            string tabName = left != "" && right != "" ? left + " - " + right : left + right;
            NewTabName?.Invoke(this, new NewTabNameEventArgs { TabName = tabName });
        }

        private static string GetName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }
            if (File.Exists(path) || Directory.Exists(path))
            {
                string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                // A drive root has no name of its own.
                if (name != "")
                {
                    return name;
                }
            }
            return path;
        }
    }
}
