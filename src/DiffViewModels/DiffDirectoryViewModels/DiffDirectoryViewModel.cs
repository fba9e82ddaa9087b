/*
 * Drives the two-pane folder comparison. Setting either path or changing a filter funnels into
 * SetPathsAndCompare, which cancels a running comparer, rebuilds the comparer and empty models
 * through InitModels, and passes the paths on. It then starts the async tree build and compare.
 * Each run builds a complete pair of trees and a pair that ComparisonCompleted prunes of unchanged
 * nodes, and ShowOnlyDifferences chooses which pair ModelLeft and ModelRight expose. Comparer
 * events are posted to the synchronization context captured at construction, and all tree models
 * of a run share one cancellation token.
 */
using ActiproSoftware.Text.Implementation;
using Microsoft.Win32;
using RobotStudio.Services.Rapid.Compare.FolderCompare;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using Differ = RobotStudio.Services.Rapid.Compare.FolderCompare.FolderComparer;
using DRAVEVIO.Robotics.RobotStudio;
using System.Linq;

namespace RobotStudio.UI.Rapid.DiffViewModels.DiffDirectoryViewModels
{
    public class DiffDirectoryViewModel : DiffViewModelBase
    {

        /// <summary>
        /// Static, so every instance shares it and the most recently constructed one sets it. The
        /// comparer handlers read it when an event fires, not when they are attached.
        /// </summary>
        private static SynchronizationContext _syncContext;

        /// <summary>
        /// The pair currently bound to the view; the setters raise PropertyChanged so the view
        /// rebinds whenever a run or the ShowOnlyDifferences flag swaps trees.
        /// </summary>
        private DiffDirectoryTreeModel _modelLeft;
        private DiffDirectoryTreeModel _modelRight;
        /// <summary>
        /// Built for the current run and pruned of nodes that are the same on both sides once the
        /// comparison completes.
        /// </summary>
        private DiffDirectoryTreeModel _modelLeftOnlyDifferences;
        private DiffDirectoryTreeModel _modelRightOnlyDifferences;
        /// <summary>
        /// Built for the current run from a separate set of nodes, and never pruned.
        /// </summary>
        private DiffDirectoryTreeModel _modelLeftComplete;
        private DiffDirectoryTreeModel _modelRightComplete;

        /// <summary>
        /// Holds both root folders between runs. It is replaced by InitModels on each run, so the
        /// roots must be read from it before that call.
        /// </summary>
        private Differ _folderCompare;
        /// <summary>
        /// Its token goes to every tree model of a run; InitModels creates a new source for each
        /// run.
        /// </summary>
        private CancellationTokenSource _cancellationSource;

        public DiffDirectoryViewModel() : base()
        {
            NextDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(NextDiffMethod);
            PreviousDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(PreviousDiffMethod);
            RunDiffCommandViewModel = new DRAVEVIOInternal.GUISupport.WpfControls.Command(RunDiffMethod);
            // Runs before any path or filter setter can be used, because PathChangedLeft and
            // PathChangedRight dereference _folderCompare without a null check.
            InitModels();
            BrowseFolder = true;
            ShowNextDifferenceButton = Visibility.Hidden;
            //Update defaultpath
            DefaultPathLeft = (string)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "CompareMainControl.DefaultPathFolderLeft");
            DefaultPathRight = (string)DRAVEVIO.Robotics.RobotStudio.Options.GetValue("RobotStudio", "CompareMainControl.DefaultPathFolderRight");
            EnableRapidSpecifics = true;
            // Captured after InitModels, which is enough because the handlers attached there read
            // this field only when an event arrives.
            _syncContext = SynchronizationContext.Current;
        }

        public override void Dispose()
        {
            // A comparison still running is stopped, and its nodes drop the results still to come.
            if (_folderCompare != null && _folderCompare.IsWorking)
                _folderCompare.Cancel();
            // Cancel comes before Dispose because a disposed CancellationTokenSource can no longer
            // be cancelled.
            _cancellationSource.Cancel();
            _cancellationSource.Dispose();
            DisposeMembers();
        }
        private void DisposeMembers()
        {
            // With the comparer cleared, the filter setters skip re-running until InitModels
            // assigns a new one; after Dispose it stays null.
            _folderCompare = null;
            // The null-conditional calls cover the first run, before CreateWpfFolderTreeAndCompare
            // has built the stored pairs.
            ModelLeft?.Dispose();
            ModelRight?.Dispose();
            _modelLeftOnlyDifferences?.Dispose();
            _modelRightOnlyDifferences?.Dispose();
            _modelLeftComplete?.Dispose();
            _modelRightComplete?.Dispose();
        }

        #region Command methods
        /// <summary>
        /// The folder view hides the next and previous buttons (ShowNextDifferenceButton), so
        /// these two commands have nothing to step through.
        /// </summary>
        private void NextDiffMethod(object obj)
        {

        }

        private void PreviousDiffMethod(object obj)
        {

        }

        /// <summary>
        /// Compares the two chosen folders again, for instance after files changed on disk.
        /// </summary>
        private void RunDiffMethod(object obj)
        {
            // Does nothing unless both sides already have a root folder.
            SetPathsAndCompare();
        }
        #endregion

        /// <summary>
        /// LeftPath of typ string
        /// This holds the value of the left tree-model
        /// It also holds when the proiperty changed event, for update of the model an listed observers.
        /// </summary>
        public override string LeftPath
        {
            get
            {
                return base.LeftPath;
            }

            set
            {
                base.LeftPath = value;
                // The base value is stored first. A new comparison starts only when the value is
                // an existing directory; otherwise the current trees stay shown.
                PathChangedLeft(value);
            }
        }
        /// <summary>
        /// RightPath of typ string
        /// This holds the value of the right tree-model
        /// It also holds when the proiperty changed event, for update of the model an listed observers.
        /// </summary>
        public override string RightPath
        {
            get
            {
                return base.RightPath;
            }

            set
            {
                base.RightPath = value;
                // Same flow as LeftPath, with the sides swapped.
                PathChangedRight(value);
            }
        }

        /// <summary>
        /// ModelLeft of typ DirectoryTreeobj
        /// This holds the value of the left tree-model
        /// It also holds when the proiperty changed event, for update of the model an listed observers.
        /// </summary>
        public DiffDirectoryTreeModel ModelLeft
        {
            get
            {
                return _modelLeft;
            }
            set
            {
                _modelLeft = value;
                RaisePropertyChanged("ModelLeft");
            }
        }

        /// <summary>
        /// ModelRight of typ DirectoryTreeobj
        /// This holds the value of the right tree-model
        /// It also holds when the proiperty changed event, for update of the model an listed observers.
        /// </summary>
        public DiffDirectoryTreeModel ModelRight
        {
            get
            {
                return _modelRight;
            }
            set
            {
                _modelRight = value;
                RaisePropertyChanged("ModelRight");
            }
        }
        #region Settings

        //IgnoreComments
        public override bool IgnoreComments
        {
            get
            {
                return base.IgnoreComments;
            }

            set
            {
                base.IgnoreComments = value;
                // The comparer is null only after the view model is disposed. InitModels reads
                // this property again when it builds the next comparer, so the filter survives the
                // rebuild. If only one side has a root, the parameterless SetPathsAndCompare
                // returns early and just the setting changes. The other four filter setters follow
                // the same pattern.
                if (_folderCompare != null)
                {
                    _folderCompare.FilterComments = value;
                    SetPathsAndCompare();
                }
            }
        }

        //IgnorePersVariables
        public override bool IgnorePersVariables
        {
            get
            {
                return base.IgnorePersVariables;
            }

            set
            {
                base.IgnorePersVariables = value;
                if (_folderCompare != null)
                {
                    _folderCompare.FilterPersistantVarible = value;
                    SetPathsAndCompare();
                }
            }
        }

        //IgnoreWhiteSpace
        public override bool IgnoreWhiteSpace
        {
            get
            {
                return base.IgnoreWhiteSpace;
            }

            set
            {
                base.IgnoreWhiteSpace = value;
                if (_folderCompare != null)
                {
                    _folderCompare.FilterWhiteSpace = value;
                    SetPathsAndCompare();
                }
            }
        }
        //IgnoreBackInfo
        public override bool IgnoreBackInfo
        {
            get
            {
                return base.IgnoreBackInfo;
            }

            set
            {
                base.IgnoreBackInfo = value;
                if (_folderCompare != null)
                {
                    _folderCompare.FilterBackinfo = value;
                    SetPathsAndCompare();
                }
            }
        }
        //IgnoreCase
        public override bool IgnoreCase
        {
            get
            {
                return base.IgnoreCase;
            }

            set
            {
                base.IgnoreCase = value;
                if (_folderCompare != null)
                {
                    _folderCompare.FilterCaseSensitive = value;
                    SetPathsAndCompare();
                }
            }
        }

        //ShowOnlyDifferences
        public override bool ShowOnlyDifferences
        {
            get
            {
                return base.ShowOnlyDifferences;
            }

            set
            { //A MVVM view only shows the root-model.
                //Thus this has to be swapped between differnece and complete tree
                //and notified to the view by property changed.
                base.ShowOnlyDifferences = value;
                // While a run is in progress the shown pair stays, and ComparisonCompleted applies
                // the difference pair at the end if the flag is still set. After completion,
                // switching back needs no rebuild because both pairs are kept.
                if (!_folderCompare.IsWorking)
                {
                    if (ShowOnlyDifferences)
                    {
                        ModelLeft = _modelLeftOnlyDifferences;
                        ModelRight = _modelRightOnlyDifferences;
                    }
                    else
                    {
                        ModelLeft = _modelLeftComplete;
                        ModelRight = _modelRightComplete;
                    }
                }
            }
        }
        #endregion

        public override string DefaultPathLeft
        {
            get
            {
                return base.DefaultPathLeft;
            }

            set
            {
                base.DefaultPathLeft = value;
                //Save the options if it's change in the left side.
                SetValue(value, "DefaultPathFolderLeft");
            }
        }
        public override string DefaultPathRight
        {
            get
            {
                return base.DefaultPathRight;
            }

            set
            {
                base.DefaultPathRight = value;
                //Save the options if it's change in the right side.
                SetValue(value, "DefaultPathFolderRight");
            }
        }

        #region Private member methods
        /// <summary>
        /// Inits the directory compare object and the models that holdsd the data.
        /// </summary>
        private void InitModels()
        {
            // Drops the old comparer, so its root paths are gone after this call; callers read
            // them beforehand.
            DisposeMembers();//Dispose
            _cancellationSource = new CancellationTokenSource();
            // Placeholders, shown until CreateWpfFolderTreeAndCompare builds the real pairs and
            // disposes these.
            ModelLeft = new DiffDirectoryTreeModel(_cancellationSource.Token);
            ModelRight = new DiffDirectoryTreeModel(_cancellationSource.Token);            
            // Filters are copied from the current settings so a rebuilt comparer keeps them.
            _folderCompare = new Differ()
            {
                FilterBackinfo = IgnoreBackInfo,
                FilterCaseSensitive = IgnoreCase,
                FilterComments = IgnoreComments,
                FilterPersistantVarible = IgnorePersVariables,
                FilterWhiteSpace = IgnoreWhiteSpace,
            };
            // Completion and cancellation are posted rather than run inline, so model swaps and
            // log messages happen on the captured context, whatever thread raises the events.
            _folderCompare.ComparisonCompleted += (s, e)
                => _syncContext.Post(new SendOrPostCallback(delegate (object state)
                {
                    ComparisonCompleted(s, e);
                }), null);
            _folderCompare.ComparisonCanceled += (s, e) => _syncContext.Post(new SendOrPostCallback(delegate (object state)
            {
                ComparisonCanceled(s, e);
            }), null);
        }

        private void PathChangedLeft(string path)
        {
            if (path != null)
            {
                if (Directory.Exists(path))
                {
                    // The right root is read from the current comparer before SetPathsAndCompare
                    // replaces it, and an empty string stands for no right folder. Example: the
                    // right root is folder B and folder A is chosen on the left, giving
                    // SetPathsAndCompare(A, B). With no right root yet, it is
                    // SetPathsAndCompare(A, ""), and only the left tree is built.
                    DiffFolderTree firstDirectoryRight = _folderCompare.DiffFolderTreeRight;
                    string rightPath = (firstDirectoryRight.FirstDirectory != null) ? firstDirectoryRight.FirstDirectory.DirInfo.FullName : "";
                    SetPathsAndCompare(path, rightPath);
                }
            }
        }
        private void PathChangedRight(string path)
        {
            if (path != null)
            {
                if (Directory.Exists(path))
                {
                    DiffFolderTree firstDirectoryLeft = _folderCompare.DiffFolderTreeLeft;
                    string leftPath = (firstDirectoryLeft.FirstDirectory != null) ? firstDirectoryLeft.FirstDirectory.DirInfo.FullName : "";
                    SetPathsAndCompare(leftPath, path);
                }
            }
        }

        /// <summary>
        /// Only logs a message; the models are not touched.
        /// </summary>
        private void ComparisonCanceled(object sender, EventArgs arg)
        {
            DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(Resource.CompareFoldersCanceled);
        }

        private void ComparisonCompleted(object sender, EventArgs arg)
        {
            // Pruning waits for completion, when every node's status is final. Only the difference
            // pair is pruned, so the complete pair still holds every node.
            RemoveNodesThatAreSameOnBothSides(_modelLeftOnlyDifferences);
            RemoveNodesThatAreSameOnBothSides(_modelRightOnlyDifferences);
            // With the flag off, the complete pair stays bound, and the pruned pair waits until
            // ShowOnlyDifferences is switched on.
            if (ShowOnlyDifferences)
            {
                ModelLeft = _modelLeftOnlyDifferences;
                ModelRight = _modelRightOnlyDifferences;
            }
            DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(Resource.CompareFoldersFinished);
        }

        private void SetPathsAndCompare(string leftPath, string rightPath)
        {
            try
            {
                // The running comparer is cancelled before InitModels discards it, so it does not
                // keep working for the abandoned run.
                if (_folderCompare.IsWorking)
                {
                    _folderCompare.Cancel();
                }
                InitModels();
                //Execute only if a valid path exist in the folderbrowserdialog.
                if (leftPath != "")
                {
                    _folderCompare.SetLeftPath(leftPath);
                }
                if (rightPath != "")
                {
                    _folderCompare.SetRightPath(rightPath);
                }
                // This call is not awaited, since the method is async void and catches its own
                // exceptions. The catch blocks below see only failures from InitModels and the
                // path setters. A too-long path becomes an error log message, and anything else
                // goes to the application log.
                CreateWpfFolderTreeAndCompare();
            }
            catch (PathTooLongException ex)
            {
                Logger.AddMessage(new LogMessage(Resource.PathTooLong, ex.Message, string.Empty, LogMessageSeverity.Error, string.Empty));
            }
            catch (Exception ex)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        /// <summary>
        /// Fetch the paths from the left and right diffFolderTree and updates the tre-nodes.
        /// </summary>
        private void SetPathsAndCompare()
        {
            // Re-runs with the current roots and returns early unless both sides have one.
            DiffFolderTree firstDirectoryLeft = _folderCompare.DiffFolderTreeLeft;
            string leftPath = (firstDirectoryLeft.FirstDirectory != null) ? firstDirectoryLeft.FirstDirectory.DirInfo.FullName : "";
            if (leftPath == "")
            {
                return;
            }
            DiffFolderTree firstDirectoryRight = _folderCompare.DiffFolderTreeRight;
            string rightPath = (firstDirectoryRight.FirstDirectory != null) ? firstDirectoryRight.FirstDirectory.DirInfo.FullName : "";
            if (rightPath == "")
            {
                return;
            }
            SetPathsAndCompare(leftPath, rightPath);

        }
        /// <summary>
        /// Depth-first walk with an explicit stack. A child whose Diff reports FilesExistAndIsSame
        /// is removed with its subtree and not visited; any other child, including one with no
        /// Diff, is kept and its children are examined. ToList snapshots each Children collection
        /// so Remove can run inside the loop. Example: root, then folder F (different), then files
        /// x (same) and y (different): F is pushed, x is removed, and y is pushed and visited with
        /// no children.
        /// </summary>
        private void RemoveNodesThatAreSameOnBothSides(DiffDirectoryTreeModel model)
        {
            Stack<WpfTreeNodeDiff> iteratorNodes = new Stack<WpfTreeNodeDiff>();
            foreach (WpfTreeNodeDiff child in model.Root.Children.ToList())
            {
                if (child.Diff != null && child.Diff.DiffStatus == DiffStatus.FilesExistAndIsSame)
                {
                    child.Remove();
                }
                else
                {
                    iteratorNodes.Push(child);
                }
            }
            //Stack as "ArrayList".
            while (iteratorNodes.Count != 0)
            {
                foreach (WpfTreeNodeDiff child in iteratorNodes.Pop().Children.ToList())
                {
                    if (child.Diff != null && child.Diff.DiffStatus == DiffStatus.FilesExistAndIsSame)
                    {
                        child.Remove();
                    }
                    else
                    {
                        iteratorNodes.Push(child);
                    }
                }
            }
        }
        /// <summary>
        /// Being async void, this method cannot be awaited by callers, so every exception is caught
        /// here. The existence check runs before the trees are built, and the comparison runs after
        /// both pairs exist.
        /// </summary>
        async private void CreateWpfFolderTreeAndCompare()
        {
            try
            {
                if (BothLeftAndRightSideHasFiles())
                {
                    await _folderCompare.CheckIfFilesExistOnBothSidesAsync();
                }

                //Create the complete tree-model.
                var completeTrees = ModelLeft.CreateFolderTree(_folderCompare.DiffFolderTreeLeft.FirstDirectory, _folderCompare.DiffFolderTreeRight.FirstDirectory);
                // Called a second time to get a separate set of nodes, because the difference pair
                // is pruned later and must not share nodes with the complete pair.
                var differenceTrees = ModelLeft.CreateFolderTree(_folderCompare.DiffFolderTreeLeft.FirstDirectory, _folderCompare.DiffFolderTreeRight.FirstDirectory);

                _modelLeftComplete = new DiffDirectoryTreeModel(_cancellationSource.Token);
                _modelLeftComplete.ClearRootNode();
                // ToList copies the child list before the loop, so the loop does not depend on the
                // source collection staying unchanged while nodes move under the new root.
                foreach (var child in completeTrees.WpfTreeNodeDiffLeft.Children.ToList()) _modelLeftComplete.AddRootNode(child);
                //adding the children this way, recalculates the distance to the progenitors.
                _modelRightComplete = new DiffDirectoryTreeModel(_cancellationSource.Token);
                _modelRightComplete.ClearRootNode();
                foreach (var child in completeTrees.WpfTreeNodeDiffRight.Children.ToList()) _modelRightComplete.AddRootNode(child);

                // Disposes the placeholders made by InitModels just before the complete pair
                // replaces them in the view.
                ModelLeft?.Dispose();
                ModelRight?.Dispose();
                ModelLeft = _modelLeftComplete;
                ModelRight = _modelRightComplete;

                //Create the only difference tree-model.
                _modelLeftOnlyDifferences = new DiffDirectoryTreeModel(_cancellationSource.Token);
                _modelLeftOnlyDifferences.ClearRootNode();
                foreach (var child in differenceTrees.WpfTreeNodeDiffLeft.Children.ToList()) _modelLeftOnlyDifferences.AddRootNode(child);
                //adding the children this way, recalculates the distance to the progenitors.
                _modelRightOnlyDifferences = new DiffDirectoryTreeModel(_cancellationSource.Token);
                _modelRightOnlyDifferences.ClearRootNode();
                foreach (var child in differenceTrees.WpfTreeNodeDiffRight.Children.ToList()) _modelRightOnlyDifferences.AddRootNode(child);

                if (BothLeftAndRightSideHasFiles())
                {
                    // Runs only with both roots set. ComparisonCompleted, posted when it finishes,
                    // then prunes the difference pair built just above.
                    await _folderCompare.CompareAsync();
                }
            }
            catch (PathTooLongException ex)
            {
                Logger.AddMessage(new LogMessage(Resource.PathTooLong, ex.Message, string.Empty, LogMessageSeverity.Error, string.Empty));
            }
            catch (Exception ex)
            {
                DRAVEVIO.Robotics.RobotStudio.Diagnostics.ApplicationLogger.LogException(ex);
            }
        }

        private bool BothLeftAndRightSideHasFiles()
        {
            // True only when both comparer trees have a root. For example, with no right folder
            // chosen it is false, so neither the existence check nor CompareAsync runs.
            return !(_folderCompare.DiffFolderTreeLeft.FirstDirectory == null || _folderCompare.DiffFolderTreeRight.FirstDirectory == null);
        }
        #endregion
    }
}
