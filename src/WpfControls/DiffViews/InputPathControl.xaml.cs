using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using System.Windows;
using System.Windows.Controls;

namespace RobotStudio.UI.Rapid.WpfControls.DiffViews
{
    /// <summary>
    /// A path box with a Browse button, for one side of a comparison. The path is typed or
    /// browsed; the browse dialog starts in DefaultPath and moves it to where the user browsed.
    /// </summary>
    public partial class InputPathControl : UserControl
    {
        public static readonly DependencyProperty SelectedPathProperty = DependencyProperty.Register("SelectedPath", typeof(string), typeof(InputPathControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty DefaultPathProperty = DependencyProperty.Register("DefaultPath", typeof(string), typeof(InputPathControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty BrowseFolderProperty = DependencyProperty.Register("BrowseFolder", typeof(bool), typeof(InputPathControl), new PropertyMetadata(false));
        public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(InputPathControl), new PropertyMetadata(false, IsReadOnlyChanged));

        public InputPathControl()
        {
            InitializeComponent();
        }

        public string SelectedPath
        {
            get => (string)GetValue(SelectedPathProperty);
            set => SetValue(SelectedPathProperty, value);
        }

        public string DefaultPath
        {
            get => (string)GetValue(DefaultPathProperty);
            set => SetValue(DefaultPathProperty, value);
        }

        /// <summary>
        /// True to browse for a folder, false to browse for a file.
        /// </summary>
        public bool BrowseFolder
        {
            get => (bool)GetValue(BrowseFolderProperty);
            set => SetValue(BrowseFolderProperty, value);
        }

        /// <summary>
        /// A read-only box shows a caption and cannot be browsed.
        /// </summary>
        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        private static void IsReadOnlyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((InputPathControl)d)._browseButton.IsEnabled = !(bool)e.NewValue;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            ShellFileDialog dlg = BrowseFolder ? (ShellFileDialog)new ShellFolderBrowser() : new ShellOpenFileDialog();
            dlg.InitialDirectory = DefaultPath;
            if (dlg.ShowDialog(UIEnvironment.MainWindow) != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            string path = BrowseFolder ? dlg.SelectedPath : dlg.FileName;
            DefaultPath = BrowseFolder ? path : System.IO.Path.GetDirectoryName(path);
            SelectedPath = path;
        }
    }
}
