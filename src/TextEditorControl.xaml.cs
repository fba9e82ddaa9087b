using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;

namespace RobotStudio.UI.Rapid
{
	/// <summary>
	/// Interaction logic for TextEditorControl.xaml
	/// </summary>
	public partial class TextEditorControl : UserControl
    {
        static TextEditorControl()
        {
            //Many things will register for you on initialization.
            var w =new ActiproSoftware.Windows.Controls.SyntaxEditor.DisplayItemClassificationTypeProvider();
            // Registers the classification types once for each process, before any editor instance
            // is created.
            w.RegisterAll();
        }

        public TextEditorControl()
        {
            this.InitializeComponent();

            _syntaxEditor.IsCollapsibleRegionHighlightingEnabled = false;
            _syntaxEditor.IsIndicatorMarginVisible = false;
            _syntaxEditor.IsLineNumberMarginVisible = true;
            _syntaxEditor.IsOutliningMarginVisible = true;
            _syntaxEditor.IsIncrementalSearchResultHighlightingEnabled = true;
            _syntaxEditor.IsCurrentLineHighlightingEnabled = true;

            //The provider allows you to create text property objects that are registered with an associated key.
            //We prefer to do this at the start of an application for easy access later on (for Languages).
            ActiproSoftware.Windows.Controls.SyntaxEditor.DisplayItemClassificationTypeProvider displayItemClassificationTypeProvider = new ActiproSoftware.Windows.Controls.SyntaxEditor.DisplayItemClassificationTypeProvider();
            // Registers the classification types again for each instance. This duplicates the
            // static constructor's call.
            displayItemClassificationTypeProvider.RegisterAll();

            System.Windows.Media.TextOptions.SetTextFormattingMode(_syntaxEditor, System.Windows.Media.TextFormattingMode.Display);
            _syntaxEditor.FontFamily = new FontFamily("Consolas");
            _syntaxEditor.FontSize = 13;
            // An optional CustomScale app setting, parsed with the invariant culture, scales the
            // default zoom. Example: 1.5 turns 100% into 150%. A missing or unparsable value
            // leaves the zoom as it is.
            double scale;
            if(double.TryParse(System.Configuration.ConfigurationManager.AppSettings["CustomScale"], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out scale))
            {
                _syntaxEditor.ZoomLevel *= scale;
            }

            _syntaxEditor.CutCopyDrag += delegate(object s, CutCopyDragEventArgs e)
            {
                // Only drags carry the snapshot range under a custom key, so that a drop target in
                // this app can read the original range. Cut and copy are left as they are.
                if (e.Action == CutCopyDragAction.Drag)
                {
                    e.DataStore.SetData("TextEditor.SnapshotRange", _syntaxEditor.ActiveView.Selection.SnapshotRange, false);
                }
            };

            // Mark not writeable areas with another background color
            var roBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(248,248,248));
            // Frozen so the single brush can be shared by the handler every time read-only
            // changes.
            roBrush.Freeze();
            _syntaxEditor.DocumentIsReadOnlyChanged += delegate (object s, System.Windows.RoutedEventArgs e)
            {
                // The background only changes when the read-only state changes, so the starting
                // state gets no tint until the first change.
                if (_syntaxEditor.IsDocumentReadOnly)
                {
                    _syntaxEditor.Background = roBrush;
                }
                else
                {
                    _syntaxEditor.Background = System.Windows.SystemColors.WindowBrush;
                }
            };
        }

        public ActiproSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor SyntaxEditor
        {
            get { return _syntaxEditor; }
        }
    }

    /// <summary>
    /// Override to be able to set focus to the a content to ensure
    /// key events are routed correctly. 
    /// http://social.msdn.microsoft.com/forums/en-US/wpf/thread/b05b0c60-2b58-4a24-81b3-4b14a361bc9e/
    /// </summary>
    public class FocusableElementHost : ElementHost
    {
        /// <summary>
        /// Focus that goes to the Windows Forms host is passed on to the WPF element, so that key
        /// events reach it.
        /// </summary>
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (null != this.FocusElement)
                this.FocusElement.Focus();
        }

        // The element that will be focused when the Host receives focus.
        public UIElement FocusElement { get; set; }
    }
}
