using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;
using RobotStudio.UI.Rapid.DiffViewModels.GUISupport;
using System;
using System.Threading;
using System.ComponentModel;

namespace RobotStudio.UI.Rapid.DiffViewModels
{
    /// <summary>Represents a presentation element WpfTreeNodeDiff</summary>
    /// <remarks>
    /// This class decorates a component of class <see cref="Diff"/> and
    /// exposes it to a hierarchy in the user interface.
    /// When the diff starts or completes, the node updates its text and color,
    /// together with the corresponding node on the other side and its progenitors.
    /// 
    /// <para>
    /// <see cref="WpfTreeNode"/> enables to model the hierachy by providing a list of Children.
    /// All displayable items must inherit from this class to be able to be shown in the 
    /// user interface.
    /// </para>
    /// 
    /// <para>
    /// This node class knows about the presentation and about it's children and it's parent
    /// since the imnplementation of the <see cref="WpfTreeNode"/> recursivley support a 
    /// hierarchical tree.
    /// </para>
    /// </remarks>
    public class WpfTreeNodeDiff : WpfTreeNode
    {
        /// <summary>
        /// Paired node in the other tree. It must be set before any diff event fires, because the
        /// start and complete handlers call it without a null check.
        /// </summary>
        private WpfTreeNodeDiff _nodeDiffOnTheOtherSide;
        private CancellationToken _cancellationToken;

        /// <summary>
        /// Gets or sets the diff model of this node
        /// </summary>
        /// <remarks>
        /// This is the data beyond the presentation
        /// </remarks>
        public Diff Diff { get; set; }

        /// <summary>
        /// Gets or sets the full path of the file this node shows; null for a folder or an empty row.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// Counts completed children. The node finishes only when this equals Diff.NumChildren, so
        /// a child reporting twice or never would keep the node waiting forever.
        /// </summary>
        private int _numChildrenCompleted;
        /// <summary>
        /// Starts true and only ever turns false. It decides whether the node auto-expands once all
        /// of its children are done.
        /// </summary>
        private bool _allChildrenAreSame = true;

        private string _calculationNamePostfix = Resource.Comparing;
        /// <summary>
        /// Holds the text from before the postfix was added, so the finished text can be restored.
        /// It stays null if the calculation never started.
        /// </summary>
        private string _nameTmp;

        /// <summary>
        /// Gets or sets the <see cref="System.Windows.Visibility" > Visibilty </see > of this node
        /// </summary>
        public System.Windows.Visibility Visibility{get;set;}

        /// <summary>
        /// Captured once, from whichever thread first touches the type. If that thread has no
        /// SynchronizationContext this is null, and every Post in SetDiff throws.
        /// </summary>
        private static SynchronizationContext _syncContext;
        static WpfTreeNodeDiff()
        {
            _syncContext = SynchronizationContext.Current;
        }

        public WpfTreeNodeDiff(CancellationToken cancellationToken)
        {
            this._cancellationToken = cancellationToken;
        }
        /// <summary>
        /// Creates a shallow copy of this Wpf Node.
        /// </summary>
        /// <returns>Shallow copy of node.</returns>
        private WpfTreeNodeDiff ShallowCopy()
        {
            return new WpfTreeNodeDiff(_cancellationToken)
            {
                _allChildrenAreSame = this._allChildrenAreSame,
                Diff = this.Diff,
                Visibility = this.Visibility
            };
        }
        /// <summary>
        /// Sets the DiffModel and subscribe to Events.
        /// </summary>
        /// <param name="diff">a <see cref="Diff"/> model used for runtime behaviour of the tree.</param>
        public void SetDiff(Diff diff)
        {
            // Both handlers marshal back to the captured context, because Diff may raise its
            // events on a worker thread while Text and Foreground belong to the UI.
            this.Diff = diff;
            diff.DiffComplete += (s, e) =>
            {
                _syncContext.Post(new SendOrPostCallback(delegate (object state)
                {
                    Diff_DiffComplete(s, e);
                }), null);
            };
            diff.DiffStart += (s, e) =>
            {
                _syncContext.Post(new SendOrPostCallback(delegate (object state)
                {
                    Diff_DiffStarted(s, e);
                }), null);
            };
        }
        /// <summary>
        /// Deleates a call based on the current setting of diff.DiffStatus.
        /// </summary>
        private void SetCalculationFinished()
        {
            // Restoring _nameTmp first removes the calculation postfix, so the status suffix is
            // not appended after it.
            if (_nameTmp != null)
            {
                Text = _nameTmp;
            }
            if (Diff != null && Diff.DiffStatus == DiffStatus.CanNotAccess)
            {
                Text = Text + " " + Resource.FileCannotBeAccessed;
            }
            else if (Diff != null && Diff.DiffStatus == DiffStatus.FileIsTooLarge)
            {
                Text = Text + " " + Resource.FileIsTooLarge;
            }
            // The colour is taken from the final status. A null Diff is treated as a one-sided
            // entry.
            Foreground = SetForeGroundColor();
        }
        /// <summary>
        /// Deleates a call.
        /// </summary>
        private void SetCalculationStart()
        {
            // The guard keeps the postfix from being appended twice when the node is reached both
            // directly and through a child.
            if (!Text.Contains(_calculationNamePostfix))
            {
                _nameTmp = Text;
                Text = Text + " " + _calculationNamePostfix;
            }
        }
        /// <summary>
        /// Raised when the diff model is started.
        /// </summary>
        /// <remarks>When the diff model is started, the progenitors of this tree-node
        /// are marked as started as well.</remarks>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Diff_DiffStarted(object sender, DiffFileFinnishedEventArgs e)
        {
            SetCalculationStart();
            // Both sides show progress together. This throws if the paired node was never set.
            _nodeDiffOnTheOtherSide.SetCalculationStart();
            if (Parent != null && Parent is WpfTreeNodeDiff)
                ((WpfTreeNodeDiff)Parent).SetParentStarted();
        }
        /// <summary>Updates a tree strucure by calling the progenitoreal tree-nodes.</summary>
        /// <remarks>
        /// When this tree-node is started, start calculation
        /// and also update it's progenitors.
        /// </remarks>

        protected void SetParentStarted()
        {
            // _startSet makes the upward walk happen once per ancestor. Later siblings stop at the
            // first parent that has already started.
            if (!_startSet)
            {
                _startSet = true;
                SetCalculationStart();
                _nodeDiffOnTheOtherSide.SetCalculationStart();
                if (Parent != null && Parent is WpfTreeNodeDiff)
                    ((WpfTreeNodeDiff)Parent).SetParentStarted();
            }
        }
        /// <summary>
        /// Raised when the diff model is finnished.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Diff_DiffComplete(object sender, DiffFileFinnishedEventArgs e)
        {
            try
            {
                // Results arriving after cancellation are dropped, so nodes from a replaced tree
                // are not updated.
                if (!_cancellationToken.IsCancellationRequested)
                {
                    SetCalculationFinished();
                    _nodeDiffOnTheOtherSide.SetCalculationFinished();
                    if (Parent != null && Parent is WpfTreeNodeDiff)
                    {
                        ((WpfTreeNodeDiff)Parent).SetDiffChildCompleted(Diff.DiffStatus);
                    }
                }
            }
            catch (Exception ex)
            {
                // Rethrowing this way resets the stack trace of the exception.
                throw ex;
            }
        }

        private bool _startSet;
        /// <summary>
        /// Update the state of the tree recursivley.
        /// </summary>
        /// <remarks>Set the state of all progenitors recursivley. 
        /// Start at leaf of the tree.
        /// </remarks>
        /// <param name="diffStatus"></param>
        protected void SetDiffChildCompleted(DiffStatus diffStatus)
        {
            // Each completed child reports here once. Only the last one, when the count reaches
            // NumChildren, makes the node finish and report up to its own parent.
            _numChildrenCompleted++;
            // Only FileDifference and TriggerOnLeft mark the subtree as changed. CanNotAccess and
            // FileIsTooLarge do not.
            if (diffStatus == DiffStatus.FileDifference || diffStatus == DiffStatus.TriggerOnLeft)
            {//at any node that contains changes, this is set to false.
                _allChildrenAreSame = false;
            }
            if (HasAllChildrenCompleted())
            {
                //if not all children are the same if-block executed
                if (Diff.DiffStatus != DiffStatus.TriggerOnLeft
                    && !_allChildrenAreSame)
                {
                    // The other side follows both through this line and through the IsExpanded
                    // property-changed handler.
                    this.IsExpanded = true; //Expand all tree-nodes that contains changes.
                        _nodeDiffOnTheOtherSide.IsExpanded = true;
                }
                SetCalculationFinished();

                // The node passes its own Diff status upward, not the children's result. This
                // requires Diff to be non-null on every interior node.
                if (Parent != null && Parent is WpfTreeNodeDiff)
                {
                    ((WpfTreeNodeDiff)Parent).SetDiffChildCompleted(Diff.DiffStatus);                    
                }
            }
        }

        /// <summary>
        /// Checks if same amount of children in tree-node is set as in diff model.
        /// </summary>
        /// <returns></returns>
        private bool HasAllChildrenCompleted()
        {
            // If Diff.NumChildren is 0, a child report makes the count 1 and it never matches, so
            // the node never finishes through this path.
            return _numChildrenCompleted == Diff.NumChildren;
        }

        /// <summary>
        /// Updates the foreegound of a node.
        /// </summary>
        /// <returns></returns>
        private System.Windows.Media.Brush SetForeGroundColor()
        {
            // A node without a Diff has no counterpart, so it gets the one-sided colour.
            if (Diff == null)
            {
                return DiffColorConstants.FileOnlyExistOneSide;
            }
            if (Diff.DiffStatus == DiffStatus.FilesExistAndIsSame)
            {//No changes.
                return DiffColorConstants.FileIsSame;
            }
            if (Diff.DiffStatus == DiffStatus.FileDifference)
            {//File change.
                return DiffColorConstants.FileIsDifferent;
            }
            if (Diff.DiffStatus == DiffStatus.CanNotAccess)
            {//Visually indicate that the file cannot be accessed.
                return DiffColorConstants.CannotAccess;
            }
            if (Diff.DiffStatus == DiffStatus.FileIsTooLarge)
            {//Visually indicate that the file is too large.
                return DiffColorConstants.FileTooLarge;
            }
            else
            {
                // Any other status, such as TriggerOnLeft, falls back to the one-sided colour.
                return DiffColorConstants.FileOnlyExistOneSide;
            }
        }

        /// <summary>
        /// Specifies the node on the other side of the tree.
        /// If a tree-node is 'expanded' or 'collapsed', the corresponding node 
        /// that exist on the other side, will also be updated.
        /// </summary>
        public WpfTreeNodeDiff NodeDiffOnTheOtherSide
        {
            get
            {
                return _nodeDiffOnTheOtherSide;
            }
            set
            {
                _nodeDiffOnTheOtherSide = value;
                // The handler is added on every set, so assigning the partner twice mirrors
                // expansion twice. The partner gets its own handler when its own setter runs.
                this.PropertyChanged += WpfTreeNodeDiff_PropertyChanged;
            }
        }

        private void WpfTreeNodeDiff_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "IsExpanded")
            {
                // When both nodes are paired with each other, the echo stops because setting the
                // same IsExpanded value again is expected not to re-raise the event.
                _nodeDiffOnTheOtherSide.IsExpanded = this.IsExpanded;
            }
        }
        //<summary>
        // This class is for debugreasons only.
        //</summary>
        public class WpfTreeNodeDiffWithNodeOnOtherSide
        {
            /// <summary>
            /// Gets or sets the node at the left or right side of the tree-node hierarchy
            /// </summary>
            public WpfTreeNodeDiff Node { get; set; }
            /// <summary>
            /// Gets or sets the corresponding node, to the node that exist on the other side of the node-tree.
            /// </summary>
            public WpfTreeNodeDiff NodeOnTheOtherSide { get; set; }
            /// <summary>
            /// Gets or sets a shallow copy of the object, to be able to debug the state of the object, when it's updated.
            /// </summary>
            public WpfTreeNodeDiff NodeCopy { get; set; }
            /// <summary>
            /// Gets or sets a shallow copy of the object, to be able to debug the state of the object, when it's updated.
            /// </summary>
            public WpfTreeNodeDiff NodeOnTheOtherSideCopy { get; set; }
        }
    }
}
