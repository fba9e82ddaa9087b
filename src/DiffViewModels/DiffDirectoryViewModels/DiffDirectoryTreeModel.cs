using DRAVEVIO.Robotics.RobotStudio.UI;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;
using System;
using System.Linq;
using System.Threading;

namespace RobotStudio.UI.Rapid.DiffViewModels.DiffDirectoryViewModels
{
    /// <summary>
    /// One side of the folder comparison as the tree view shows it: the top nodes hang under
    /// <see cref="Root"/>.
    /// </summary>
    /// <remarks>
    /// Root is a plain <see cref="WpfTreeNode"/>, not a <see cref="WpfTreeNodeDiff"/>, so a top
    /// node that completes stops reporting upward there.
    /// </remarks>
    public class DiffDirectoryTreeModel : IDisposable
    {
        private readonly CancellationToken _cancellationToken;

        public DiffDirectoryTreeModel(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
            Root = new WpfTreeNode();
        }

        public WpfTreeNode Root { get; }

        /// <summary>
        /// Builds the two node trees of a comparison under two new roots, one row for each entry
        /// on either side. An entry that exists on one side only gets a node without text on the
        /// other side, so both trees keep the same rows. Each node is linked to the node of the
        /// same row on the other side and, once the entries are matched, gets the entry's diff.
        /// </summary>
        /// <param name="left">The left folder, or null if none is chosen.</param>
        /// <param name="right">The right folder, or null if none is chosen.</param>
        public (WpfTreeNodeDiff WpfTreeNodeDiffLeft, WpfTreeNodeDiff WpfTreeNodeDiffRight) CreateFolderTree(DiffDirectory left, DiffDirectory right)
        {
            var rootLeft = new WpfTreeNodeDiff(_cancellationToken);
            var rootRight = new WpfTreeNodeDiff(_cancellationToken);
            if (left != null || right != null)
            {
                AddDirectory(rootLeft, rootRight, left, right);
            }
            return (rootLeft, rootRight);
        }

        public void ClearRootNode()
        {
            Root.Children.Clear();
        }

        /// <summary>
        /// Moves a node, with its children, from its old parent to the root.
        /// </summary>
        public void AddRootNode(WpfTreeNode node)
        {
            node.Remove();
            Root.Children.Add(node);
        }

        public void Dispose()
        {
            ClearRootNode();
        }

        /// <summary>
        /// Adds the row of a folder and then the rows of its entries: first the folders, then the
        /// files, each time those of the left side (with their twins) before those of the right
        /// side only. This is the order in which the folder comparer walks them.
        /// </summary>
        private void AddDirectory(WpfTreeNodeDiff parentLeft, WpfTreeNodeDiff parentRight, DiffDirectory left, DiffDirectory right)
        {
            var nodeLeft = AddNode(parentLeft, left?.DirInfo.Name, null, (left ?? right).Diff);
            var nodeRight = AddNode(parentRight, right?.DirInfo.Name, null, (left ?? right).Diff);
            Link(nodeLeft, nodeRight);
            if (left != null)
            {
                foreach (DiffDirectory dir in left.Directories)
                {
                    AddDirectory(nodeLeft, nodeRight, dir, dir.Twin);
                }
            }
            if (right != null)
            {
                foreach (DiffDirectory dir in right.Directories.Where(d => d.Twin == null))
                {
                    AddDirectory(nodeLeft, nodeRight, null, dir);
                }
            }
            if (left != null)
            {
                foreach (DiffFile file in left.Files)
                {
                    AddFile(nodeLeft, nodeRight, file, file.Twin);
                }
            }
            if (right != null)
            {
                foreach (DiffFile file in right.Files.Where(f => f.Twin == null))
                {
                    AddFile(nodeLeft, nodeRight, null, file);
                }
            }
        }

        private void AddFile(WpfTreeNodeDiff parentLeft, WpfTreeNodeDiff parentRight, DiffFile left, DiffFile right)
        {
            var nodeLeft = AddNode(parentLeft, left?.FileInfo.Name, left?.FileInfo.FullName, (left ?? right).Diff);
            var nodeRight = AddNode(parentRight, right?.FileInfo.Name, right?.FileInfo.FullName, (left ?? right).Diff);
            Link(nodeLeft, nodeRight);
        }

        private WpfTreeNodeDiff AddNode(WpfTreeNodeDiff parent, string text, string filePath, Diff diff)
        {
            // Text is never null, because the node appends and removes its progress postfix on it.
            var node = new WpfTreeNodeDiff(_cancellationToken)
            {
                Text = text ?? "",
                FilePath = filePath,
                Foreground = DiffColorConstants.CalculationNotFinished
            };
            // Entries get their diff only when both sides are chosen and matched.
            if (diff != null)
            {
                node.SetDiff(diff);
            }
            parent.Children.Add(node);
            return node;
        }

        private static void Link(WpfTreeNodeDiff nodeLeft, WpfTreeNodeDiff nodeRight)
        {
            nodeLeft.NodeDiffOnTheOtherSide = nodeRight;
            nodeRight.NodeDiffOnTheOtherSide = nodeLeft;
        }
    }
}
