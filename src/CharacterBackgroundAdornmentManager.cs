/*
 * Draws colored rectangles behind spans of editor text, using highlight data stored on the
 * document under the "CharacterHighlightData" property. The constructor subscribes to the view's
 * text area layout event. Each layout clears the adornment layer and rebuilds every rectangle from
 * that data, so changes to the data show up on the next layout. OnClosed unsubscribes and clears
 * the layer.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Text.Implementation;

namespace RobotStudio.UI.Rapid
{
    internal class CharacterBackgroundAdornmentManager : AdornmentManagerBase<IEditorView>
    {

        #region Nested classes

        /// <summary>
        /// One highlighted span: a brush, a start character offset and a character count, all on a
        /// single document line.
        /// </summary>
        public class CharacterHighlightContainer
        {
            public Brush Brush { get; }

            public int Index { get; }

            public int Length { get; }

            public int LineNumber { get; set; }

            public CharacterHighlightContainer(Brush brush, int index, int length, int lineNumber)
            {
                this.Brush = brush;
                this.Index = index;
                this.Length = length;
                this.LineNumber = lineNumber;
            }
        }

        public class CharacterHighlightData
        {
            /// <summary>
            /// Only the values are used for drawing; the int key plays no part in where a rectangle
            /// is placed.
            /// </summary>
            public Dictionary<int, CharacterHighlightContainer> Lines = new Dictionary<int, CharacterHighlightContainer>();
        }
        #endregion

        #region statics
        /// <summary>
        /// The layer is ordered before the text background layer in the editor's layer order.
        /// </summary>
        private static AdornmentLayerDefinition _layerDefinition = new AdornmentLayerDefinition(
                        "Diff", new Ordering[] {
                new Ordering(AdornmentLayerDefinitions.TextBackground.Key, OrderPlacement.Before) });
        #endregion

        /// <summary>
        /// Fallback width, used when a span's start and end bounds share the same left edge (as
        /// with a zero-length span), so the span still shows as a thin bar.
        /// </summary>
        double _widthNoCharacter = 2;
        #region Construction

        public CharacterBackgroundAdornmentManager(IEditorView view) : base(view, _layerDefinition, false)
        {
            view.TextAreaLayout += OnViewTextAreaLayout;

        }
        #endregion

        void UpdateAdornment()
        {
            // Clearing first stops rectangles from an earlier layout from piling up, because
            // everything is rebuilt below.
            AdornmentLayer.RemoveAllAdornments();

            // With no data, or data of another type, the layer stays empty.
            if (!View.SyntaxEditor.Document.Properties.ContainsKey("CharacterHighlightData"))
                return;
            CharacterHighlightData data = View.SyntaxEditor.Document.Properties["CharacterHighlightData"] as CharacterHighlightData;
            if (data == null)
                return;
            int startLine = View.VisibleViewLines[0].StartPosition.DisplayLine - 1;
            int end = View.VisibleViewLines[View.VisibleViewLines.Count - 1].StartPosition.DisplayLine;

            foreach (var kvPair in data.Lines)
            {
                // Null entries and transparent brushes draw nothing, so they are skipped.
                if (kvPair.Value != null && kvPair.Value.Brush != Brushes.Transparent)
                {
                    IEditorViewLine viewLine = View.GetViewLine(new TextPosition(kvPair.Value.LineNumber, 0));
                    TextBounds textBoundsIndex = View.GetCharacterBounds(new TextPosition(kvPair.Value.LineNumber, kvPair.Value.Index));
                    // The bounds of the character just past the span give the span's right edge.
                    TextBounds textBoundsLength = View.GetCharacterBounds(new TextPosition(kvPair.Value.LineNumber, (kvPair.Value.Index + kvPair.Value.Length)));

                    if (viewLine != null)
                    {
                        if (viewLine.Visibility != TextViewLineVisibility.Invisible)
                        {
                            // Example: if offset 4 starts at x=32 and offset 7 starts at x=56, a
                            // span with Index 4 and Length 3 is 24 wide.
                            double width = (textBoundsLength.Left - textBoundsIndex.Left);
                            if (width == 0)
                                width = _widthNoCharacter;

                            Rectangle rectangle = new Rectangle()
                            {
                                Margin = new Thickness(textBoundsIndex.Left, 0, 0, 0),
                                Width = width,
                                Height = viewLine.Bounds.Height,
                                Fill = kvPair.Value.Brush
                            };

                            // Placed at the view line's top; the left offset comes from the
                            // rectangle's margin.
                            this.AdornmentLayer.AddAdornment(rectangle, new Point(0, viewLine.Bounds.Top), viewLine, null);
                        }
                    }
                }
            }
        }

        void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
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
