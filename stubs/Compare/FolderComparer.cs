// Stand-in (a small working replacement) for the host's compare engine: the folder comparison, which walks two
// folders, pairs their entries by name and compares the files of each pair (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RobotStudio.Services.Rapid.Compare.EncodingHelpers;
using RobotStudio.Services.Rapid.Compare.Filters;
using RobotStudio.Services.Rapid.Compare.Filters.BaseClasses;
using RobotStudio.Services.Rapid.Compare.Filters.FilterHelpers;
using RobotStudio.Services.Rapid.Compare.FolderCompare.Structure;
using RobotStudio.Services.Rapid.Compare.TextComparer;
using RobotStudio.Services.Rapid.DifferenceEngine;

namespace RobotStudio.Services.Rapid.Compare.FolderCompare
{
    public class FolderComparer
    {
        private const long MaxFileSize = 20 * 1024 * 1024;
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private volatile bool _isWorking;

        public bool FilterBackinfo { get; set; }

        // True ignores differences in case.
        public bool FilterCaseSensitive { get; set; }

        public bool FilterComments { get; set; }

        public bool FilterPersistantVarible { get; set; }

        public bool FilterWhiteSpace { get; set; }

        public DiffFolderTree DiffFolderTreeLeft { get; } = new DiffFolderTree();

        public DiffFolderTree DiffFolderTreeRight { get; } = new DiffFolderTree();

        public bool IsWorking => _isWorking;

        public event EventHandler ComparisonCompleted;

        public event EventHandler ComparisonCanceled;

        public void SetLeftPath(string path)
        {
            DiffFolderTreeLeft.FirstDirectory = new DiffDirectory(new DirectoryInfo(path));
        }

        public void SetRightPath(string path)
        {
            DiffFolderTreeRight.FirstDirectory = new DiffDirectory(new DirectoryInfo(path));
        }

        public void Cancel()
        {
            _cancellation.Cancel();
        }

        // Pairs the entries of the two trees by name and gives every entry its Diff.
        public Task CheckIfFilesExistOnBothSidesAsync()
        {
            return Task.Run(() => Match(DiffFolderTreeLeft.FirstDirectory, DiffFolderTreeRight.FirstDirectory));
        }

        public async Task CompareAsync()
        {
            _isWorking = true;
            try
            {
                DiffDirectory root = DiffFolderTreeLeft.FirstDirectory;
                await Task.Run(() => CompareChildren(root, new List<Diff> { root.Diff }));
            }
            finally
            {
                _isWorking = false;
            }
            if (_cancellation.IsCancellationRequested)
                ComparisonCanceled?.Invoke(this, EventArgs.Empty);
            else
                ComparisonCompleted?.Invoke(this, EventArgs.Empty);
        }

        private static void Match(DiffDirectory left, DiffDirectory right)
        {
            left.Twin = right;
            right.Twin = left;
            foreach (DiffDirectory dir in left.Directories)
            {
                DiffDirectory twin = right.Directories.Find(d => SameName(d.DirInfo.Name, dir.DirInfo.Name));
                if (twin != null)
                    Match(dir, twin);
            }
            foreach (DiffFile file in left.Files)
            {
                file.Twin = right.Files.Find(f => SameName(f.FileInfo.Name, file.FileInfo.Name));
                if (file.Twin != null)
                {
                    file.Twin.Twin = file;
                    file.Diff = file.Twin.Diff = new Diff(DiffStatus.FilesExistAndIsSame, 0);
                }
            }
            foreach (DiffDirectory side in new[] { left, right })
            {
                foreach (DiffDirectory dir in side.Directories.Where(d => d.Twin == null))
                    MarkOneSided(dir);
                foreach (DiffFile file in side.Files.Where(f => f.Twin == null))
                    file.Diff = new Diff(DiffStatus.TriggerOnLeft, 0);
            }
            int children = left.Directories.Count + left.Files.Count
                + right.Directories.Count(d => d.Twin == null) + right.Files.Count(f => f.Twin == null);
            left.Diff = right.Diff = new Diff(DiffStatus.FilesExistAndIsSame, children);
        }

        private static void MarkOneSided(DiffDirectory dir)
        {
            foreach (DiffDirectory child in dir.Directories)
                MarkOneSided(child);
            foreach (DiffFile file in dir.Files)
                file.Diff = new Diff(DiffStatus.TriggerOnLeft, 0);
            dir.Diff = new Diff(DiffStatus.TriggerOnLeft, dir.Directories.Count + dir.Files.Count);
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Walks the child entries of a folder (of both sides when it has a twin). A difference marks the folders
        // above it as different before the entry completes, so their status is final when their last child completes.
        private void CompareChildren(DiffDirectory dir, List<Diff> ancestors)
        {
            IEnumerable<DiffDirectory> dirs = dir.Directories;
            IEnumerable<DiffFile> files = dir.Files;
            if (dir.Twin != null)
            {
                dirs = dirs.Concat(dir.Twin.Directories.Where(d => d.Twin == null));
                files = files.Concat(dir.Twin.Files.Where(f => f.Twin == null));
            }
            foreach (DiffDirectory child in dirs)
            {
                if (_cancellation.IsCancellationRequested)
                    return;
                if (child.Diff.DiffStatus == DiffStatus.TriggerOnLeft)
                    MarkChanged(ancestors);
                if (child.Diff.NumChildren == 0)
                {
                    child.Diff.RaiseStart();
                    child.Diff.RaiseComplete();
                }
                else
                {
                    ancestors.Add(child.Diff);
                    CompareChildren(child, ancestors);
                    ancestors.RemoveAt(ancestors.Count - 1);
                }
            }
            foreach (DiffFile file in files)
            {
                if (_cancellation.IsCancellationRequested)
                    return;
                file.Diff.RaiseStart();
                if (file.Twin != null)
                    file.Diff.DiffStatus = CompareFiles(file.FileInfo.FullName, file.Twin.FileInfo.FullName);
                if (file.Diff.DiffStatus == DiffStatus.FileDifference || file.Diff.DiffStatus == DiffStatus.TriggerOnLeft)
                    MarkChanged(ancestors);
                file.Diff.RaiseComplete();
            }
        }

        private static void MarkChanged(List<Diff> ancestors)
        {
            foreach (Diff diff in ancestors)
            {
                if (diff.DiffStatus == DiffStatus.FilesExistAndIsSame)
                    diff.DiffStatus = DiffStatus.FileDifference;
            }
        }

        // Without filters the bytes are compared. With any filter on, the texts are diffed line by line and the
        // RAPID filters then apply to RAPID files.
        private DiffStatus CompareFiles(string leftPath, string rightPath)
        {
            try
            {
                if (new FileInfo(leftPath).Length > MaxFileSize || new FileInfo(rightPath).Length > MaxFileSize)
                    return DiffStatus.FileIsTooLarge;
                if (!FilterWhiteSpace && !FilterCaseSensitive && !FilterComments && !FilterPersistantVarible && !FilterBackinfo)
                    return File.ReadAllBytes(leftPath).SequenceEqual(File.ReadAllBytes(rightPath)) ? DiffStatus.FilesExistAndIsSame : DiffStatus.FileDifference;

                string leftText = File.ReadAllText(leftPath, EncodingHelper.GetEncodingFromFileName(leftPath));
                string rightText = File.ReadAllText(rightPath, EncodingHelper.GetEncodingFromFileName(rightPath));
                var creator = new FileResultCreator(new TextDiff().RunDiff(leftText, rightText, !FilterWhiteSpace, !FilterCaseSensitive, null));
                var filters = new List<StringFilterBase>();
                if (FilterPersistantVarible)
                    filters.Add(new RapidPersistantDeclarationFilter(creator));
                if (FilterComments)
                    filters.Add(new RapidCommentFilter(creator));
                if (FilterBackinfo)
                    filters.Add(new BackInfoFilter(creator));
                foreach (StringFilterBase filter in filters)
                {
                    if (filter.HasRightFileEnding(leftPath) && filter.HasRightFileEnding(rightPath))
                        filter.Filter(leftText, rightText);
                }
                return creator.Result.All(s => s.NewStatus == DiffResultSpanStatus.NoChange) ? DiffStatus.FilesExistAndIsSame : DiffStatus.FileDifference;
            }
            catch (IOException)
            {
                return DiffStatus.CanNotAccess;
            }
            catch (UnauthorizedAccessException)
            {
                return DiffStatus.CanNotAccess;
            }
        }
    }
}
