using System;
using RobotStudio.UI.Rapid.DiffViewModels.DiffDirectoryViewModels;
using RobotStudio.UI.Rapid.DiffViewModels.DiffFileViewModels;

namespace RobotStudio.UI.Rapid.DiffViewModels
{
    /// <summary>
    /// The data context of the main compare control. It holds the view model of the comparison
    /// shown: folders or files.
    /// </summary>
    public class DiffMainViewModel : IDisposable
    {
        public DiffViewModelBase CurrentViewModel { get; private set; }

        public static DiffMainViewModel GetDiffMainViewModelForFolders()
        {
            return new DiffMainViewModel() { CurrentViewModel = new DiffDirectoryViewModel() };
        }

        public static DiffMainViewModel GetDiffMainViewModelForFiles()
        {
            return new DiffMainViewModel() { CurrentViewModel = new DiffFileViewModel() };
        }

        public void Dispose()
        {
            CurrentViewModel?.Dispose();
        }
    }
}
