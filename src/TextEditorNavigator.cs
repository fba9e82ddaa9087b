/*
 * Keeps a back and forward history of caret positions across text editor windows. A marker is
 * pushed onto the backward stack when the active editor changes or when the caret jumps more than
 * ten lines, and every new marker empties the forward stack. Navigating pushes the current
 * position onto the opposite stack, then activates the popped marker's window at its offset
 * translated into the document's latest snapshot. Initialize has to run to hook window activation
 * and removal. _isNavigating stops the history from recording its own jumps.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using ActiproSoftware.Text;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RobotStudio.UI.Rapid
{
    static class TextEditorNavigator
    {
        /// <summary>
        /// One history entry: a window plus an offset tied to the snapshot it was taken in. Tying
        /// it to the snapshot lets later edits be mapped through TranslateTo.
        /// </summary>
        class Marker
        {
            public TextEditorWindow Window;
            public TextSnapshotOffset SnapshotOffset;

            public Marker(TextEditorWindow wnd, int offs)
            {
                Window = wnd;
                SnapshotOffset = new TextSnapshotOffset(wnd.SyntaxEditor.Document.CurrentSnapshot, offs);
            }

            public override string ToString()
            {
                // Display text with a 1-based line. For example, caption Main at line index 4
                // gives Main:5.
                return Window.Caption + ":" + (SnapshotOffset.Line.Index + 1);
            }
        }

        /// <summary>
        /// The editor whose selection events are hooked. It is null while the active document is
        /// not a text editor.
        /// </summary>
        static TextEditorWindow _currentWindow;
        /// <summary>
        /// The top of each stack is the nearest entry in that direction.
        /// </summary>
        static Stack<Marker> _forwardStack = new Stack<Marker>();
        static Stack<Marker> _backwardStack = new Stack<Marker>();
        /// <summary>
        /// True while NavigateTo moves the caret, so AddMarker ignores the window and selection
        /// changes that this causes.
        /// </summary>
        static bool _isNavigating = false;

        public static void Initialize()
        {
            UIEnvironment.Windows.Removed +=
                new EventHandler<WindowCollectionChangedEventArgs>(Windows_Removed);
            DocumentWindow.ActiveDocumentWindowChanged +=
                new EventHandler(DocumentWindow_ActiveDocumentWindowChanged);
        }

        /// <summary>
        /// When leaving a text window, its caret position is recorded before the selection handler
        /// moves to the new window.
        /// </summary>
        static void DocumentWindow_ActiveDocumentWindowChanged(object sender, EventArgs e)
        {
            TextEditorWindow wnd = DocumentWindow.ActiveDocumentWindow as TextEditorWindow;
            if (_currentWindow == wnd)
                return;

            if (_currentWindow != null)
            {
                AddMarker();

                _currentWindow.SyntaxEditor.ActiveView.SelectionChanged -= ActiveView_SelectionChanged;
            }

            _currentWindow = wnd;

            if (_currentWindow != null)
            {
                // The hook is posted to run later through the current synchronization context.
                // _currentWindow is checked again there because another activation may have set it
                // to null in the meantime.
                System.Threading.SynchronizationContext.Current.Post((_) =>
                {
                    if (_currentWindow != null)
                        _currentWindow.SyntaxEditor.ActiveView.SelectionChanged += ActiveView_SelectionChanged;
                }, null);
            }
        }

        static void Windows_Removed(object sender, WindowCollectionChangedEventArgs e)
        {
            TextEditorWindow tew = e.Window as TextEditorWindow;
            if (tew != null)
            {
                // Markers for a closed window are dropped so navigation never activates a removed
                // window. A Stack enumerates from the top, so the kept markers are reversed back
                // before the stack is rebuilt.
                _forwardStack = new Stack<Marker>(_forwardStack.Where(m => m.Window != tew).Reverse());
                _backwardStack = new Stack<Marker>(_backwardStack.Where(m => m.Window != tew).Reverse());
            }
        }

        static void ActiveView_SelectionChanged(object sender, EditorViewSelectionEventArgs e)
        {
            try
            {
                // A negative line means there was no previous caret position to record.
                if (e.LastCaretPosition.Line < 0)
                    return;

                if (Math.Abs(e.LastCaretPosition.Line - e.CaretPosition.Line) > 10)
                {
                    // After an edit the old position may no longer exist, so its line and column
                    // are checked against the current snapshot before conversion. A column equal
                    // to the line length, meaning the caret is at the end of the line, is still
                    // accepted.
                    if (e.LastCaretPosition.Line < _currentWindow.SyntaxEditor.Document.CurrentSnapshot.Lines.Count)
                    {
                        if (e.LastCaretPosition.Character < _currentWindow.SyntaxEditor.Document.CurrentSnapshot.Lines[e.LastCaretPosition.Line].Length + 1)
                        {
                            int o = _currentWindow.SyntaxEditor.Document.CurrentSnapshot.PositionToOffset(e.LastCaretPosition);
                            // Offset 0, the start of the document, is never recorded.
                            if (o != 0)
                                AddMarker(o);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogExceptionOnce(ex);
            }
        }

        /// <summary>
        /// Without an argument, the caret offset of the current window is used, so _currentWindow
        /// must be non-null. Clearing the forward stack means a new jump throws away any forward
        /// history.
        /// </summary>
        public static void AddMarker(int? offs = null)
        {
            if (_isNavigating)
                return;

            var rec = new Marker(_currentWindow, offs ?? _currentWindow.SyntaxEditor.Caret.Offset);
            _backwardStack.Push(rec);
            _forwardStack.Clear();
        }

        public static void NavigateForward()
        {
            // A top entry equal to the caret's position would be a jump to the same place, so it
            // is dropped first. Callers should check CanNavigateForward, because Pop throws on an
            // empty stack.
            if (LastIsCurrent(_forwardStack))
                _forwardStack.Pop();

            // push curr marker
            _backwardStack.Push(new Marker(_currentWindow, _currentWindow.SyntaxEditor.Caret.Offset));

            // The position left behind is now on the backward stack, so NavigateBackward can
            // return to it.
            NavigateTo(_forwardStack.Pop());
        }

        public static void NavigateBackward()
        {
            // This mirrors NavigateForward with the stacks swapped: the caret position goes to the
            // forward stack so that the jump can be redone.
            if (LastIsCurrent(_backwardStack))
                _backwardStack.Pop();

            // push curr marker
            _forwardStack.Push(new Marker(_currentWindow, _currentWindow.SyntaxEditor.Caret.Offset));

            NavigateTo(_backwardStack.Pop());
        }

        public static bool CanNavigateForward
        {
            // False when the only candidate is the current position, the same case NavigateForward
            // drops.
            get { return _forwardStack.Count > 0 && !LastIsCurrent(_forwardStack); }
        }

        public static bool CanNavigateBackward
        {
            get { return _backwardStack.Count > 0 && !LastIsCurrent(_backwardStack); }
        }

        /// <summary>
        /// True when the top marker is in the current window at the caret's offset in the current
        /// snapshot. False for an empty stack or when no text window is current.
        /// </summary>
        static bool LastIsCurrent(Stack<Marker> stack)
        {
            if (stack.Count == 0)
                return false;

            if (_currentWindow == null)
                return false;

            TextSnapshotOffset tso = new TextSnapshotOffset(_currentWindow.SyntaxEditor.Document.CurrentSnapshot, _currentWindow.SyntaxEditor.Caret.Offset);
            var m = stack.Peek();
            return m.Window == _currentWindow && m.SnapshotOffset == tso;
        }

        static void NavigateTo(Marker m)
        {
            _isNavigating = true;

            // Activating the window can change the active document, which would push a marker if
            // _isNavigating had not been set first.
            Window.ActiveWindow = m.Window;

            // Maps the stored offset through any edits made since it was recorded, then collapses
            // the selection to that point so the caret lands there.
            var ro = m.SnapshotOffset.TranslateTo(m.Window.SyntaxEditor.Document.CurrentSnapshot);
            m.Window.SyntaxEditor.ActiveView.Selection.StartOffset = ro.Offset;
            m.Window.SyntaxEditor.ActiveView.Selection.EndOffset = ro.Offset;

            m.Window.SyntaxEditor.Focus();

            _isNavigating = false;
        }
    }
}
