using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.Services.Rapid;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.UI.Rapid.DiffViewModels;
using System.Windows;
using System.Windows.Controls;

namespace RobotStudio.UI.Rapid.WpfControls.DiffViews.DiffDirectoryViews
{
    /// <summary>
    /// Interaction logic for DiffDirectoryControl.xaml
    /// </summary>
    public partial class DiffDirectoryControl : UserControl
    {
        public DiffDirectoryControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Both viewers share this handler, and only the vertical offset is mirrored, so horizontal
        /// scrolling stays independent. The inequality checks stop the echo: scrolling the other
        /// viewer raises ScrollChanged there, finds the offsets equal and stops.
        /// </summary>
        private void ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollViewer scrollViewer = sender as ScrollViewer;
            if (sender == _leftScroll)
            {
                if (_rightScroll.VerticalOffset != scrollViewer.VerticalOffset)
                    _rightScroll.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
            }
            else
            {
                if (_leftScroll.VerticalOffset != scrollViewer.VerticalOffset)
                    _leftScroll.ScrollToVerticalOffset(scrollViewer.VerticalOffset);
            }
        }

        /// <summary>
        /// A chosen file node becomes the selection, so that the commands that open it in an
        /// editor can run; any other node clears the selection.
        /// </summary>
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            SelectedObjects.Clear();
            if (e.NewValue is WpfTreeNodeDiff node && node.FilePath != null)
            {
                SelectedObjects.Add(CompareFolderModuleBase.FromFile(node.FilePath));
            }
        }
    }
}
