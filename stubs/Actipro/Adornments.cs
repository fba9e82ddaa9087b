// Stand-in for the third-party code-editor control and its text framework (see README).
// Adornments, margins, highlighting styles and outlining. They keep what is set or registered
// on them and draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Tagging;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments
{
    public interface IAdornment
    {
        UIElement VisualElement { get; }
    }

    public interface IAdornmentLayer
    {
        IAdornment AddAdornment(UIElement element, Point location, ITextViewLine viewLine, object tag = null);

        /// <summary>
        /// Adds an adornment tied to a text range; the callback runs when it is removed.
        /// </summary>
        IAdornment AddAdornment(UIElement element, Point location, ITextViewLine viewLine, TextSnapshotRange snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback);

        void RemoveAllAdornments();
    }

    public static class AdornmentLayerDefinitions
    {
        public static readonly AdornmentLayerDefinition TextBackground = new AdornmentLayerDefinition("TextBackground", new Ordering[0]);

        public static readonly AdornmentLayerDefinition TextForeground = new AdornmentLayerDefinition("TextForeground", new Ordering[0]);
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation
{
    public class AdornmentLayerDefinition
    {
        public AdornmentLayerDefinition(string key, IEnumerable<Ordering> orderings)
        {
            Key = key;
            Orderings = orderings;
        }

        public string Key { get; }

        public IEnumerable<Ordering> Orderings { get; }
    }

    internal sealed class Adornment : IAdornment
    {
        public Adornment(UIElement visualElement, Action<IAdornment> removedCallback)
        {
            VisualElement = visualElement;
            RemovedCallback = removedCallback;
        }

        public UIElement VisualElement { get; }

        public Action<IAdornment> RemovedCallback { get; }
    }

    internal sealed class AdornmentLayer : IAdornmentLayer
    {
        private readonly List<Adornment> _adornments = new List<Adornment>();

        /// <summary>
        /// This stub ignores the location, the view line and the tag, and only records the element.
        /// The Actipro layer places the element at the given location in the view.
        /// </summary>
        public IAdornment AddAdornment(UIElement element, Point location, ITextViewLine viewLine, object tag = null)
        {
            return Add(new Adornment(element, null));
        }

        /// <summary>
        /// This stub ignores the snapshot range and the tracking modes, so the adornment does not
        /// follow text changes as in Actipro. Here the callback runs only from RemoveAllAdornments.
        /// </summary>
        public IAdornment AddAdornment(UIElement element, Point location, ITextViewLine viewLine, TextSnapshotRange snapshotRange, TextRangeTrackingModes trackingModes, Action<IAdornment> removedCallback)
        {
            return Add(new Adornment(element, removedCallback));
        }

        public void RemoveAllAdornments()
        {
            Adornment[] removed = _adornments.ToArray();
            _adornments.Clear();
            foreach (Adornment adornment in removed)
            {
                adornment.RemovedCallback?.Invoke(adornment);
            }
        }

        private IAdornment Add(Adornment adornment)
        {
            _adornments.Add(adornment);
            return adornment;
        }
    }

    public abstract class AdornmentManagerBase<TView> where TView : class
    {
        protected AdornmentManagerBase(TView view, AdornmentLayerDefinition layerDefinition, bool isForLanguage)
        {
            View = view;
            LayerDefinition = layerDefinition;
            AdornmentLayer = new AdornmentLayer();
        }

        public TView View { get; }

        public AdornmentLayerDefinition LayerDefinition { get; }

        public IAdornmentLayer AdornmentLayer { get; }

        /// <summary>
        /// Called when the manager is closed; the stand-in never closes managers by itself.
        /// </summary>
        protected virtual void OnClosed()
        {
        }
    }

    /// <summary>
    /// Adds adornments for the tags of a type in the view; the stand-in lays out no lines, so it
    /// never asks for any.
    /// </summary>
    public abstract class DecorationAdornmentManagerBase<TView, TTag> : AdornmentManagerBase<TView>
        where TView : class
        where TTag : ITag
    {
        protected DecorationAdornmentManagerBase(TView view, AdornmentLayerDefinition layerDefinition, bool isForLanguage)
            : base(view, layerDefinition, isForLanguage)
        {
        }

        protected abstract void AddAdornment(ITextViewLine viewLine, TagSnapshotRange<TTag> tagRange, TextBounds bounds);
    }

    /// <summary>
    /// Names the adornment manager type that views of a language get; kept only.
    /// </summary>
    public class AdornmentManagerProvider<T>
    {
        public AdornmentManagerProvider(Type managerType)
        {
            ManagerType = managerType;
        }

        public Type ManagerType { get; }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Margins
{
    public enum EditorViewMarginPlacement
    {
        Left
    }

    public interface IEditorViewMargin : IKeyedObject
    {
        EditorViewMarginPlacement Placement { get; }

        FrameworkElement VisualElement { get; }

        IEnumerable<Ordering> Orderings { get; }
    }

    public interface IEditorViewMarginCollection : IList<IEditorViewMargin>
    {
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor
{
    using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;

    /// <summary>
    /// Makes the margins of a view; registered on a language, and kept only.
    /// </summary>
    public interface IEditorViewMarginFactory
    {
        IEditorViewMarginCollection CreateMargins(IEditorView view);
    }

}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Margins.Implementation
{
    using ActiproSoftware.Windows.Controls.SyntaxEditor.Margins;

    public class EditorViewMarginCollection : Collection<IEditorViewMargin>, IEditorViewMarginCollection
    {
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting
{
    using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;

    public interface IHighlightingStyleRegistry
    {
        /// <summary>
        /// Registers a style for a classification type, unless one is there already.
        /// </summary>
        void Register(IClassificationType classificationType, HighlightingStyle style);

        void Register(IClassificationType classificationType, HighlightingStyle style, bool overwriteExisting);
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation
{
    using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;

    public enum HighlightingStyleLineStyle
    {
        Solid
    }

    public class HighlightingStyle
    {
        public HighlightingStyle(Brush foreground)
            : this(foreground, null)
        {
        }

        public HighlightingStyle(Brush foreground, Brush background)
            : this(foreground, background, null, null, HighlightingStyleLineStyle.Solid)
        {
        }

        public HighlightingStyle(Brush foreground, Brush background, bool? bold, bool? italic, HighlightingStyleLineStyle underlineStyle)
        {
            Foreground = foreground;
            Background = background;
            Bold = bold;
            Italic = italic;
            UnderlineStyle = underlineStyle;
        }

        public Brush Foreground { get; }

        public Brush Background { get; }

        public bool? Bold { get; }

        public bool? Italic { get; }

        public HighlightingStyleLineStyle UnderlineStyle { get; }
    }

    /// <summary>
    /// The styles shared by every editor in the process.
    /// </summary>
    public class AmbientHighlightingStyleRegistry : IHighlightingStyleRegistry
    {
        private readonly Dictionary<IClassificationType, HighlightingStyle> _styles = new Dictionary<IClassificationType, HighlightingStyle>();

        private AmbientHighlightingStyleRegistry()
        {
        }

        public static AmbientHighlightingStyleRegistry Instance { get; } = new AmbientHighlightingStyleRegistry();

        public void Register(IClassificationType classificationType, HighlightingStyle style)
        {
            Register(classificationType, style, false);
        }

        public void Register(IClassificationType classificationType, HighlightingStyle style, bool overwriteExisting)
        {
            if (overwriteExisting || !_styles.ContainsKey(classificationType))
            {
                _styles[classificationType] = style;
            }
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining
{
    public enum AutomaticOutliningUpdateTrigger
    {
        TextChanged,
        ParseDataChanged
    }

    public interface IOutliningNode
    {
    }

    public interface IOutliningSource
    {
    }

    public interface IOutliner
    {
        AutomaticOutliningUpdateTrigger UpdateTrigger { get; }

        IOutliningSource GetOutliningSource(ITextSnapshot snapshot);
    }

    public interface IOutliningManager
    {
        void EnsureExpanded(TextSnapshotOffset snapshotOffset);
    }

    internal sealed class OutliningManager : IOutliningManager
    {
        /// <summary>
        /// This stub has an empty body and changes nothing. In Actipro, this call expands any
        /// collapsed outlining nodes that hide the offset.
        /// </summary>
        public void EnsureExpanded(TextSnapshotOffset snapshotOffset)
        {
        }
    }
}

namespace ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation
{
    public class OutliningNodeDefinition
    {
        public OutliningNodeDefinition(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public bool IsImplementation { get; set; }

        /// <summary>
        /// What a collapsed node shows; the stand-in shows nothing.
        /// </summary>
        public virtual object GetCollapsedContent(IOutliningNode node)
        {
            return null;
        }
    }

    /// <summary>
    /// An outlining source that keeps the ranges added to it, on its snapshot.
    /// </summary>
    public abstract class RangeOutliningSourceBase : IOutliningSource
    {
        private readonly List<KeyValuePair<TextSnapshotRange, OutliningNodeDefinition>> _nodes = new List<KeyValuePair<TextSnapshotRange, OutliningNodeDefinition>>();

        protected RangeOutliningSourceBase(ITextSnapshot snapshot)
        {
            Snapshot = snapshot;
        }

        public ITextSnapshot Snapshot { get; private set; }

        protected void AddNode(TextRange textRange, OutliningNodeDefinition definition)
        {
            _nodes.Add(new KeyValuePair<TextSnapshotRange, OutliningNodeDefinition>(new TextSnapshotRange(Snapshot, textRange), definition));
        }

        /// <summary>
        /// Moves the kept ranges onto another snapshot of the document.
        /// </summary>
        public void TranslateTo(ITextSnapshot snapshot)
        {
            for (int i = 0; i < _nodes.Count; i++)
            {
                _nodes[i] = new KeyValuePair<TextSnapshotRange, OutliningNodeDefinition>(_nodes[i].Key.TranslateTo(snapshot), _nodes[i].Value);
            }
            Snapshot = snapshot;
        }
    }
}
