/*
 * Holds a two-file comparison's state for the view: the two texts, their syntax languages and the
 * default browse folders. The three commands do not compare anything themselves. Each one flips a
 * bool property, so the work happens in whatever listens to PropertyChanged for that property.
 * Default folders are read from the options at construction and written back through SetValue on
 * every change.
 */
using ActiproSoftware.Text.Implementation;
using System.Windows;
using DRAVEVIO.Robotics.RobotStudio;
namespace RobotStudio.UI.Rapid.DiffViewModels.DiffFileViewModels
{
    public class DiffFileViewModel : DiffViewModelBase
    {
        /// <summary>
        /// Toggle flags: only the change notification matters, not whether the value is true or
        /// false.
        /// </summary>
        private bool _nextDiff;
        private bool _previousDiff;
        private bool _runDiff;
        private SyntaxLanguage _languageLeft;
        private SyntaxLanguage _languageRight;

        public DiffFileViewModel() : base()
        {
            BrowseFolder = false;
            // Visible here, unlike the folder view model, which hides the button and leaves its
            // step commands empty.
            ShowNextDifferenceButton = Visibility.Visible;
            NextDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(NextDiffMethod);
            PreviousDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(PreviousDiffMethod);
            RunDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(RunDiffMethod);
            //Update defaultpath
            DefaultPathLeft = (string)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "CompareMainControl.DefaultPathFileLeft");
            DefaultPathRight = (string)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "CompareMainControl.DefaultPathFileRight");
        }

        private string _leftText;
        public string LeftText
        {
            get
            { return _leftText; }
            set
            {
                _leftText = value;
                RaisePropertyChanged("LeftText");
            }
        }
        private string _rightText;

        public string RightText
        {
            get { return _rightText; }
            set
            {
                _rightText = value;
                RaisePropertyChanged("RightText");
            }
        }

        public bool NextDiffProp
        {
            get { return _nextDiff; }
            set
            {
                _nextDiff = value;
                RaisePropertyChanged("NextDiffProp");
            }
        }

        public bool PreviousDiffProp
        {
            get { return _previousDiff; }
            set
            {
                _previousDiff = value;
                RaisePropertyChanged("PreviousDiffProp");
            }
        }
        public bool RunDiffProp
        {
            get { return _runDiff; }
            set
            {
                _runDiff = value;
                RaisePropertyChanged("RunDiffProp");
            }
        }

        public SyntaxLanguage LangLeftProp
        {
            get { return _languageLeft; }
            set
            {
                _languageLeft = value;
                RaisePropertyChanged("LangLeftProp");
            }
        }

        public SyntaxLanguage LangRightProp
        {
            get { return _languageRight; }
            set
            {
                _languageRight = value;
                RaisePropertyChanged("LangRightProp");
            }
        }

        public override string DefaultPathLeft
        {
            get
            {
                return base.DefaultPathLeft;
            }

            set
            {
                base.DefaultPathLeft = value;
                //Save the options if it's change in the left side.
                SetValue(value, "DefaultPathFileLeft");
            }
        }
        public override string DefaultPathRight
        {
            get
            {
                return base.DefaultPathRight;
            }

            set
            {
                base.DefaultPathRight = value;
                //Save the options if it's change in the right side.
                SetValue(value, "DefaultPathFileRight");
            }
        }

        /// <summary>
        /// Nothing to release: the model holds only strings, flags and language references, and
        /// subscribes to no events.
        /// </summary>
        public override void Dispose()
        {

        }

        private void NextDiffMethod(object obj)
        {
            // Flipping rather than setting true guarantees a change on every press. Two presses
            // give true then false, and both raise PropertyChanged.
            NextDiffProp = !NextDiffProp;
        }

        private void PreviousDiffMethod(object obj)
        {
            PreviousDiffProp = !PreviousDiffProp;
        }

        private void RunDiffMethod(object obj)
        {
            RunDiffProp = !RunDiffProp;
        }
    }
}
