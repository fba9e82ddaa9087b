// Stand-in for the host application's GUI support: configuration, licence level, progress, view-model base and helpers (see README).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace DRAVEVIOInternal.GUISupport
{
    public enum FeatureLevel
    {
        Free,
        Plus,
        Premium,
    }

    public enum ProjectFileTypes
    {
        None,
        Rapid,
        RapidConfigFile,
    }

    public enum FolderType
    {
        Program,
        RapidModules,
        BackupHome,
        Snippets,
        VcReplacement,
    }

    public static class AppConfiguration
    {
        static readonly Dictionary<string, string> _lastUsedPaths = new Dictionary<string, string>();

        // The licence level: the level with no licence. Nothing can raise it.
        public static FeatureLevel FeatureLevel => FeatureLevel.Free;

        public static string ApplicationName => "Host";

        public static string DataDirectory => AppDomain.CurrentDomain.BaseDirectory;

        // The user's documents folder, which holds the document folders (snippets, programs...).
        public static string UserProjectDirectory { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

        public static string FindLocalizedFile(string directory, string fileName)
        {
            return Path.Combine(directory, fileName);
        }

        public static string GetDocumentFolder(FolderType folderType, bool includeSolution)
        {
            return Path.Combine(UserProjectDirectory, folderType.ToString());
        }

        public static List<string> GetDocumentFolders(FolderType folderType, bool includeSolution)
        {
            return new List<string> { GetDocumentFolder(folderType, includeSolution) };
        }

        public static string GetLastUsedPath(string key, string defaultPath)
        {
            string path;
            return _lastUsedPaths.TryGetValue(key, out path) ? path : defaultPath;
        }

        public static void SetLastUsedPath(string key, string path)
        {
            _lastUsedPaths[key] = path;
        }
    }

    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    // The status bar's progress bar; nothing is shown.
    public static class ProgressPane
    {
        public static void SetupProgressBar(string caption, bool canCancel)
        {
        }

        public static void OnProgress(double progress)
        {
        }

        public static void RemoveProgressBar()
        {
        }
    }

    public static class ThreadedProgressPane
    {
        public static void StartProgressBar()
        {
        }

        public static void StopProgressBar()
        {
        }
    }

    // Help is not shown.
    public static class HelpServices
    {
        public static void ShowHelp(string topic)
        {
        }
    }

    public static class FileServices
    {
        /// <summary>
        /// Reports write access for every directory without looking at it. The host's check can
        /// report false; this one never does.
        /// </summary>
        public static bool CheckWriteAccess(string directory)
        {
            return true;
        }
    }

    public static class UIServices
    {
        public static IComparer<string> NaturalOrderSorter { get; } = new NaturalOrderComparer();

        // Compares runs of digits by their number, the rest by ordinal text ignoring case.
        class NaturalOrderComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                if (x == null || y == null)
                {
                    return string.CompareOrdinal(x, y);
                }
                int i = 0;
                int j = 0;
                while (i < x.Length && j < y.Length)
                {
                    if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
                    {
                        int si = i;
                        int sj = j;
                        while (i < x.Length && char.IsDigit(x[i]))
                        {
                            i++;
                        }
                        while (j < y.Length && char.IsDigit(y[j]))
                        {
                            j++;
                        }
                        string a = x.Substring(si, i - si).TrimStart('0');
                        string b = y.Substring(sj, j - sj).TrimStart('0');
                        int result = a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
                        if (result != 0)
                        {
                            return result;
                        }
                    }
                    else
                    {
                        int result = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                        if (result != 0)
                        {
                            return result;
                        }
                        i++;
                        j++;
                    }
                }
                return (x.Length - i).CompareTo(y.Length - j);
            }
        }
    }
}
