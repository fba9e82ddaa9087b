/*
 * WPF control that hosts a diff view, with a DiffMainViewModel as its data context that it
 * disposes along with itself. Both constructors are private, so instances come from the two static
 * factories, for folder or file comparison. Each constructor gives the location and options panels
 * the same light theme background.
 */
using System.CodeDom.Compiler;
using System.Windows;
using DRAVEVIOInternal.GUISupport;


namespace RobotStudio.UI.Rapid.WpfControls.DiffViews
{
    using System.Windows.Controls;
    using System.Windows.Media;
    using DiffViewModels;


    /// <summary>
    /// Interaction logic for DiffMainControl.xaml
    /// </summary>
    public partial class DiffMainControl : UserControl, System.IDisposable
    {
        private DiffMainControl()
        {
            // The data context is set before InitializeComponent, so bindings see the view model
            // when the XAML loads.
            DataContext = new DiffMainViewModel();
            InitializeComponent();
            SetColors();
        }

        public void Dispose()
        {
            (DataContext as DiffMainViewModel)?.Dispose();
        }

        public object GetCurrentDiffViewModelBase()
        {
            // The cast throws when the data context is not a DiffMainViewModel.
            return ((DiffMainViewModel)DataContext).CurrentViewModel;
        }

        private DiffMainControl(object dataContext)
        {
            this.DataContext = dataContext;
            InitializeComponent();
            SetColors();
        }
        private void SetColors()
        {
            var br = new SolidColorBrush(new ThemeAdapter().BackColorLight);
            _locationPanel.Background = br;
            _options.Background = br;
        }

        public static DiffMainControl GetDiffMainControlForFolders()
        {
            return new DiffMainControl(DiffMainViewModel.GetDiffMainViewModelForFolders());
        }

        public static DiffMainControl GetDiffMainControlForFiles()
        {
            return new DiffMainControl(DiffMainViewModel.GetDiffMainViewModelForFiles());
        }
    }
}
