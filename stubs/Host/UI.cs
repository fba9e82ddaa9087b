// Stand-in for the host application's shared UI types: the compare text types and the WPF tree node (see README).
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace DRAVEVIO.Robotics.RobotStudio.UI
{
    public enum DiffTextType
    {
        File,
        Folder,
        Module,
        RAPID,
        PlainText,
    }

    // A node of a WPF tree view. A node added to Children gets this node as its Parent.
    public class WpfTreeNode : INotifyPropertyChanged
    {
        string _text;
        Brush _foreground;
        bool _isExpanded;

        public WpfTreeNode()
        {
            Children.CollectionChanged += Children_CollectionChanged;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public WpfTreeNode Parent { get; private set; }

        public ObservableCollection<WpfTreeNode> Children { get; } = new ObservableCollection<WpfTreeNode>();

        public string Text
        {
            get { return _text; }
            set { SetField(ref _text, value, nameof(Text)); }
        }

        public Brush Foreground
        {
            get { return _foreground; }
            set { SetField(ref _foreground, value, nameof(Foreground)); }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set { SetField(ref _isExpanded, value, nameof(IsExpanded)); }
        }

        // Takes the node out of its parent's children.
        public void Remove()
        {
            Parent?.Children.Remove(this);
            Parent = null;
        }

        void SetField<T>(ref T field, T value, string propertyName)
        {
            if (Equals(field, value))
            {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        void Children_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (WpfTreeNode child in e.NewItems)
                {
                    child.Parent = this;
                }
            }
        }
    }

    // A tree view of WpfTreeNode items: each shows its Text in its Foreground, with its Children
    // below it, and expands with its IsExpanded.
    public class WpfTreeView : TreeView
    {
        public WpfTreeView()
        {
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(nameof(WpfTreeNode.Text)));
            text.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(WpfTreeNode.Foreground)));
            ItemTemplate = new HierarchicalDataTemplate(typeof(WpfTreeNode))
            {
                ItemsSource = new Binding(nameof(WpfTreeNode.Children)),
                VisualTree = text,
            };
            var itemStyle = new Style(typeof(TreeViewItem));
            itemStyle.Setters.Add(new Setter(TreeViewItem.IsExpandedProperty, new Binding(nameof(WpfTreeNode.IsExpanded)) { Mode = BindingMode.TwoWay }));
            ItemContainerStyle = itemStyle;
        }
    }
}
