/*
 * Draws a full-width background rectangle behind the line that holds the caret, on its own
 * adornment layer. The constructor subscribes to layout, selection and read-only changes. Each of
 * them rebuilds the rectangle through UpdateAdornment. OnClosed detaches those handlers and clears
 * the layer. While the document is read-only, the fill and stroke come from a second, slightly
 * darker pair of brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;

using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;

namespace RobotStudio.UI.Rapid
{
	internal class CurrentLineAdornmentManager : AdornmentManagerBase<IEditorView>
	{

		/// <summary>
		/// The brushes and layer definition are static, so every instance shares them and they are
		/// built once per type.
		/// </summary>
		static CurrentLineAdornmentManager()
		{
			_layerDefinition = new AdornmentLayerDefinition("CurrentLine", new Ordering[] { new Ordering(ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.Before)});
			_brush = new SolidColorBrush(Color.FromArgb(255, 248, 248, 248));
			_brushReadOnly = new SolidColorBrush(Color.FromArgb(255, 242, 242, 242));
			_borderBrush = new SolidColorBrush(Color.FromArgb(255, 230, 230, 230));
			_borderBrushReadOnly = new SolidColorBrush(Color.FromArgb(255, 226, 226, 226));
			_brush.Freeze();
			_borderBrush.Freeze();
		}

		public CurrentLineAdornmentManager(IEditorView view) : base(view, _layerDefinition, false)
		{
			view.TextAreaLayout += new EventHandler<TextViewTextAreaLayoutEventArgs>(OnViewTextAreaLayout);
			view.SyntaxEditor.ViewSelectionChanged += new EventHandler<EditorViewSelectionEventArgs>(OnViewSelectionChanged);
			view.SyntaxEditor.DocumentIsReadOnlyChanged += SyntaxEditor_DocumentIsReadOnlyChanged;
		}

		private void UpdateAdornment()
		{
			// Each event adds a new rectangle instead of moving the old one, so the layer is
			// cleared first to keep at most one highlight on it.
			AdornmentLayer.RemoveAllAdornments();
			TextPosition position = View.SyntaxEditor.Caret.Position;
			IEditorViewLine viewLine = View.GetViewLine(position);
			// If the caret has no view line, or that line is invisible, nothing is drawn and the
			// layer stays empty.
			if ((viewLine != null) && (viewLine.Visibility != TextViewLineVisibility.Invisible))
			{
				Rectangle borderShape = new Rectangle();
				// The negative left margin and the huge width let the rectangle run past both
				// edges of the text area, so it covers the whole line at any horizontal scroll.
				borderShape.Margin = new Thickness(-100, 0, 0, 0);
				borderShape.Width = 1000000;
				borderShape.Height = viewLine.Bounds.Height;
				borderShape.Fill = View.SyntaxEditor.IsDocumentReadOnly ? _brushReadOnly : _brush;
				borderShape.Stroke = View.SyntaxEditor.IsDocumentReadOnly ? _borderBrushReadOnly : _borderBrush;
				// The rectangle is anchored to this view line at its top, using the line's own
				// height.
				_adornment = AdornmentLayer.AddAdornment(borderShape, new Point(0, viewLine.Bounds.Top), viewLine);
			}
		}

		void SyntaxEditor_DocumentIsReadOnlyChanged(object sender, RoutedEventArgs e)
		{
			UpdateAdornment();
		}

		private void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
		{
			UpdateAdornment();
		}

		private void OnViewSelectionChanged(object sender, EditorViewSelectionEventArgs e)
		{
			UpdateAdornment();
		}

		protected override void OnClosed()
		{
			View.SyntaxEditor.ViewSelectionChanged -= new EventHandler<EditorViewSelectionEventArgs>(OnViewSelectionChanged);
			View.TextAreaLayout -= new EventHandler<TextViewTextAreaLayoutEventArgs>(OnViewTextAreaLayout);
			View.SyntaxEditor.DocumentIsReadOnlyChanged -= new RoutedEventHandler(SyntaxEditor_DocumentIsReadOnlyChanged);
			AdornmentLayer.RemoveAllAdornments();
		}

		private static AdornmentLayerDefinition _layerDefinition;
		private static SolidColorBrush _brush;
		private static SolidColorBrush _brushReadOnly;
		private static SolidColorBrush _borderBrush;
		private static SolidColorBrush _borderBrushReadOnly;
		private IAdornment _adornment;

	}

}
