// Stand-in (a small working replacement) for the host's compare engine: the folder trees of a folder comparison
// and the per-entry diff model (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RobotStudio.Services.Rapid.Compare.FolderCompare.Structure
{
    public enum DiffStatus
    {
        FilesExistAndIsSame,
        FileDifference,
        // The entry exists on one side only (left or right).
        TriggerOnLeft,
        CanNotAccess,
        FileIsTooLarge
    }

    public class DiffFileFinnishedEventArgs : EventArgs
    {
    }

    // The diff of one entry, shared by the entry on the left and its twin on the right. A file, or a folder without
    // children, raises DiffStart and DiffComplete once; a folder with children raises neither, and its status is
    // final before the last of its children completes.
    public class Diff
    {
        internal Diff(DiffStatus status, int numChildren)
        {
            DiffStatus = status;
            NumChildren = numChildren;
        }

        public event EventHandler<DiffFileFinnishedEventArgs> DiffStart;

        public event EventHandler<DiffFileFinnishedEventArgs> DiffComplete;

        public DiffStatus DiffStatus { get; internal set; }

        // The number of child entries (left and right together) of a folder.
        public int NumChildren { get; }

        internal void RaiseStart()
        {
            DiffStart?.Invoke(this, new DiffFileFinnishedEventArgs());
        }

        internal void RaiseComplete()
        {
            DiffComplete?.Invoke(this, new DiffFileFinnishedEventArgs());
        }
    }

    public class DiffFolderTree
    {
        public DiffDirectory FirstDirectory { get; internal set; }
    }

    // A folder of one side. Diff and Twin are set once both sides are matched; Twin stays null for an entry that
    // exists on this side only.
    public class DiffDirectory
    {
        internal DiffDirectory(DirectoryInfo dirInfo)
        {
            DirInfo = dirInfo;
            Directories = dirInfo.GetDirectories().OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase).Select(d => new DiffDirectory(d)).ToList();
            Files = dirInfo.GetFiles().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => new DiffFile(f)).ToList();
        }

        public DirectoryInfo DirInfo { get; }

        public List<DiffDirectory> Directories { get; }

        public List<DiffFile> Files { get; }

        public Diff Diff { get; internal set; }

        public DiffDirectory Twin { get; internal set; }
    }

    public class DiffFile
    {
        internal DiffFile(FileInfo fileInfo)
        {
            FileInfo = fileInfo;
        }

        public FileInfo FileInfo { get; }

        public Diff Diff { get; internal set; }

        public DiffFile Twin { get; internal set; }
    }
}
