/*
 * View model for a find-and-replace dialog that keeps the find, replace and location texts and the
 * match options, and raises PropertyChanged so bound controls refresh. The location list starts
 * with four fixed choices followed by a RAPID modules folder path, and the first choice is
 * selected. Changing the find or location text also re-announces both computed enable flags,
 * because they are derived from those two texts.
 */
using DRAVEVIOInternal.GUISupport;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace RobotStudio.UI.Rapid
{
    class VmRapidSearch : INotifyPropertyChanged
    {
        private string _findText = "";
        private string _locationText = "";
        private string _replaceWithText = "";

        public VmRapidSearch()
        {
            FindItems = new ObservableCollection<string>();
            ReplaceWithItems = new ObservableCollection<string>();
            LocationItems = new ObservableCollection<string>();

            LocationItems.Add(Resource.FindReplaceLocationCurrentDoc);
            LocationItems.Add(Resource.FindReplaceLocationCurrentSys);
            LocationItems.Add(Resource.FindReplaceLocationCurrentTask);
            LocationItems.Add(Resource.FindReplaceLocationSelection);
            // The fifth default entry is a folder path from the application configuration rather
            // than a resource string.
            LocationItems.Add(AppConfiguration.GetDocumentFolder(FolderType.RapidModules, true));

            // Recorded after the defaults are added, so any later entries sit at index
            // DefaultLocationsCount or above; with five defaults, the first extra entry is index
            // 5.
            DefaultLocationsCount = LocationItems.Count;
            _locationText = LocationItems[0];
        }

        public ObservableCollection<string> FindItems { get; private set; }
        public ObservableCollection<string> ReplaceWithItems { get; private set; }
        public ObservableCollection<string> LocationItems { get; private set; }
        public int DefaultLocationsCount { get; private set; }

        public bool MatchCase { get; set; }
        public bool MatchWholeWord { get; set; }

        /// <summary>
        /// True only when the current-document choice is selected and find text is non-empty; for
        /// example, choosing the selection location gives false even when find text is present.
        /// </summary>
        public bool SingleFindReplaceEnabled
        {
            get { return LocationText == Resource.FindReplaceLocationCurrentDoc && !string.IsNullOrEmpty(FindText); }
        }

        public bool MultiFindReplaceEnabled
        {
            get { return !string.IsNullOrEmpty(FindText); }
        }

        public string FindText
        {
            get { return this._findText; }
            set
            {
                // Assigning an equal value raises nothing, so setting the same text twice notifies
                // only once.
                if (this._findText != value)
                {
                    this._findText = value;
                    this.Notify("FindText");
                    this.Notify("SingleFindReplaceEnabled");
                    this.Notify("MultiFindReplaceEnabled");
                }
            }
        }

        public string ReplaceWithText
        {
            get { return this._replaceWithText; }
            set { if (this._replaceWithText != value) { this._replaceWithText = value; this.Notify("ReplaceWithText"); } }
        }

        public string LocationText
        {
            get { return this._locationText; }
            set 
            { 
                if (this._locationText != value) 
                { 
                    this._locationText = value; 
                    this.Notify("LocationText");
                    this.Notify("SingleFindReplaceEnabled");
                    this.Notify("MultiFindReplaceEnabled");
                } 
            }
        }

        private void Notify(string prop)
        {
            if (this.PropertyChanged != null) { this.PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
