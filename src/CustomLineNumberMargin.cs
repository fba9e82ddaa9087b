using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins.Implementation;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace RobotStudio.UI.Rapid
{
  /// <summary>
  /// Left-hand margin that draws mapped line numbers from the document's "LineNumberMapping"
  /// property instead of raw document lines.
  /// </summary>
  internal class CustomLineNumberMargin : System.Windows.Controls.Control, IEditorViewMargin
  {
    private IEditorView _view = null; 
    /// <summary>
    /// Both view events are unsubscribed when the margins are destroyed, so the view does not keep
    /// this margin alive.
    /// </summary>
    public CustomLineNumberMargin(IEditorView view) : base()
    {
      _view = view;

      // Set a fixed width
      this.Width = 40;

      // Listen for events so the line number margin state can update
      view.MarginsDestroyed += new EventHandler(this.OnViewMarginsDestroyed);
      view.TextAreaLayout += new EventHandler<TextViewTextAreaLayoutEventArgs>(
        this.OnViewTextAreaLayout);
    }

    private void OnViewMarginsDestroyed(object sender, EventArgs e)
    {
      _view.MarginsDestroyed -= 
        new EventHandler(this.OnViewMarginsDestroyed);
      _view.TextAreaLayout -= 
        new EventHandler<TextViewTextAreaLayoutEventArgs>(this.OnViewTextAreaLayout);
    }

    /// <summary>
    /// Width is fixed, so layout changes only require a redraw, never a remeasure.
    /// </summary>
    private void OnViewTextAreaLayout(object sender, TextViewTextAreaLayoutEventArgs e)
    {
      // Only update if this margin is visible since the width doesn't change
      if (this.Visibility == Visibility.Visible)
      {
        // Trigger a rendering call
        this.InvalidateVisual();
      }
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);

      // Check if there are any line number mappings
      if (!_view.SyntaxEditor.Document.Properties.ContainsKey("LineNumberMapping"))
        return;

      // Keys are 0-based document line indexes and values are 0-based target lines; anything but a
      // Dictionary<int, int> draws nothing.
      var lineMapping =
        _view.SyntaxEditor.Document.Properties["LineNumberMapping"] as Dictionary<int, int>;
      
      // No mapping (should not happen)
      if (lineMapping == null)
        return;

      // Create the typeface
      var typeface = new Typeface(
        _view.SyntaxEditor.LineNumberMarginFontFamily,
        this.FontStyle,
        this.FontWeight,
        this.FontStretch); 

      // This value is not used for drawing; the text uses the editor's line number margin font
      // size.
      double fontSize = this.FontSize;                


      // Draw line numbers
      foreach (IEditorViewLine viewLine in _view.VisibleViewLines)
      {
        // Lines without a mapping entry get no number, and lines wrapped across several view lines
        // take the number from their start line.
        int lineIndex = viewLine.StartPosition.Line;

        // Does this line have a mapping?
        int newLineNumber;
        if (lineMapping.TryGetValue(lineIndex, out newLineNumber))
        {
          // Only valid numbers > -1
          if (newLineNumber < 0) continue;

          // Transform to view-coordinates
          Rect lineBounds = _view.TransformFromTextArea(viewLine.Bounds);                    

          // Target indexes are shown 1-based, so a mapping value of 0 draws "1".
          FormattedText formattedText = new FormattedText((newLineNumber + 1).ToString(),
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            _view.SyntaxEditor.LineNumberMarginFontSize,
            _view.SyntaxEditor.LineNumberMarginForeground);

          // Figure out the x and y values - align right
          double textX = this.Width - formattedText.WidthIncludingTrailingWhitespace - 4;
          // Aligns the number's baseline with the text line's baseline, so it stays level with the
          // code at any font size.
          double textY = lineBounds.Top + viewLine.Baseline - formattedText.Baseline;
          dc.DrawText(formattedText, new Point(textX, textY));
        }
      }
    }

    #region IEditorViewMargin interface implementation

    /// <summary>Gets the placement of this margin</summary>
    public EditorViewMarginPlacement Placement
    {
      get { return EditorViewMarginPlacement.Left; }
    }

    /// <summary>Gets the element that is associated with this margin</summary>
    /// <value>A <see cref="FrameworkElement" /> instance that is associated with this margin, which can be itself.</value>
    public FrameworkElement VisualElement
    {
      get { return this; }
    }

    #endregion

    #region IOrderable interface implementation

    /// <summary>Gets a collection of <see cref="Ordering" /> instances for the object to specify its placement compared to other objects.</summary>
    /// <value>A collection of <see cref="Ordering" /> instances for the object to specify its placement compared to other objects.</value>
    public IEnumerable<Ordering> Orderings
    {
      get
      {
        // Placed before the built-in line number and selection margins so it sits at the far left
        // of them.
        return new Ordering[] {
        new Ordering("Line Number", OrderPlacement.Before), 
        new Ordering("Selection", OrderPlacement.Before)                    
        };
      }
    }

    #endregion

    #region IKeyedObject interface implementation

    /// <summary>Gets a value that is used to uniquely identify the object.</summary>
    /// <value>A value that is used to uniquely identify the object.</value>
    public string Key
    {
      get { return "CustomLineNumberMargin"; }
    }

    #endregion   
  }

  /// <summary>
  /// Each view gets its own margin instance, because the margin holds that view's events.
  /// </summary>
  public class CustomLineNumberMarginFactory : IEditorViewMarginFactory
  {
    public IEditorViewMarginCollection CreateMargins(IEditorView view)
    {
      EditorViewMarginCollection margins = new EditorViewMarginCollection();
      // Add a regular margin
      margins.Add(new CustomLineNumberMargin(view));
      return margins;
    }
  }

}
