/*
 * Paints per-line background colours from a map of line index to brush. Other code stores that map
 * in the document's Properties under the key "LineHighlightData". On every text-area layout pass
 * the layer is cleared. A full-width rectangle is then added for each mapped line that lies in the
 * visible range and has a drawable brush. The map is read only at layout time, so a change to it
 * appears at the next layout.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

using ActiproSoftware.Text;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using RobotStudio.UI.Rapid.Providers;

namespace RobotStudio.UI.Rapid

{
	public class LineBackgroundAdornmentManager : AdornmentManagerBase<IEditorView>
	{
		public class LineHighlightData
		{
			/// <summary>
			/// Keys are used as the line of a TextPosition at column 0, and values are that line's
			/// fill.
			/// </summary>
			public Dictionary<int, Brush> Lines = new Dictionary<int, Brush>();
		}

		private static AdornmentLayerDefinition _layerDefinition = new AdornmentLayerDefinition("Diff", new Ordering[] { new Ordering(AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.Before) });

		public LineBackgroundAdornmentManager(IEditorView view)
			: base(view, _layerDefinition, false)
		{
			view.TextAreaLayout += OnViewTextAreaLayout;
		}

		private void UpdateAdornment()
		{
			AdornmentLayer.RemoveAllAdornments();

			// If the key is missing, or its value is of another type, the layer is left empty.
			if (!View.SyntaxEditor.Document.Properties.ContainsKey("LineHighlightData"))
				return;

			LineHighlightData loadedState = View.SyntaxEditor.Document.Properties["LineHighlightData"] as LineHighlightData;
			if (loadedState == null)
				return;


			// Find visible lines.
			if (View.VisibleViewLines.Count == 0)
				return;
			int firstVisibleLine = View.VisibleViewLines[0].StartPosition.DisplayLine - 1;
			if (firstVisibleLine < 0)
				firstVisibleLine = 0;
			int lastVisibleLine = View.VisibleViewLines[View.VisibleViewLines.Count - 1].StartPosition.DisplayLine;
			// The two helpers turn the visible line range into positions in the map's enumeration
			// order. Only entries whose position lies in [firstIndex, endIndex) are drawn.
			int firstIndex = BackGroundAdornmentHelper.FindStartIndex(loadedState.Lines, firstVisibleLine);
			int endIndex = BackGroundAdornmentHelper.FindEndIndex(loadedState.Lines, lastVisibleLine);
			
			int currentIndex = 0;

			// currentIndex counts entries in enumeration order. It must advance on every path,
			// skipped ones included, to stay aligned with firstIndex and endIndex.
			foreach (KeyValuePair<int, Brush> pair in loadedState.Lines)
			{
				if (currentIndex < firstIndex || currentIndex >= endIndex)
				{
					currentIndex++;
					continue;
				}

				// The comparison with Brushes.Transparent is by reference, so only that shared
				// instance is skipped.
				if (pair.Value == null || pair.Value == Brushes.Transparent)
				{
					currentIndex++;
					continue;
				}

				IEditorViewLine viewLine = View.GetViewLine(new TextPosition(pair.Key, 0));
				// A mapped line with no view line, or an invisible one, gets no rectangle but
				// still uses up an index.
				if ((viewLine != null) && (viewLine.Visibility != TextViewLineVisibility.Invisible))
				{
					Rectangle borderShape = new Rectangle();
					borderShape.Margin = new Thickness(0, 0, 0, 0);
					borderShape.Width = 1000000;
					borderShape.Height = viewLine.Bounds.Height;
					borderShape.Fill = pair.Value;
					AdornmentLayer.AddAdornment(borderShape, new Point(0, viewLine.Bounds.Top), viewLine);
				}
				currentIndex++;
			}

		}

		private void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
		{
			UpdateAdornment();
		}

		protected override void OnClosed()
		{
			View.TextAreaLayout -= OnViewTextAreaLayout;
			AdornmentLayer.RemoveAllAdornments();
		}
	}

}
