using System.IO;

namespace RobotStudio.UI.Rapid.DiffViewModels
{
    /// <summary>
    /// A file chosen in the folder comparison, put into the selection so that the commands that
    /// open it in an editor can run.
    /// </summary>
    public abstract class CompareFolderModuleBase
    {
        protected CompareFolderModuleBase(string folderPath)
        {
            FolderPath = folderPath;
        }

        /// <summary>
        /// Gets the full path of the chosen file.
        /// </summary>
        public string FolderPath { get; }

        /// <summary>
        /// RAPID modules and programs open in the RAPID editor, other files in the text editor.
        /// </summary>
        public static CompareFolderModuleBase FromFile(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".MOD":
                case ".SYS":
                case ".PRG":
                    return new RapidEditorFromFolderCompare(path);
                default:
                    return new TextEditorFromFolderCompare(path);
            }
        }
    }

    public class RapidEditorFromFolderCompare : CompareFolderModuleBase
    {
        public RapidEditorFromFolderCompare(string folderPath) : base(folderPath)
        {
        }
    }

    public class TextEditorFromFolderCompare : CompareFolderModuleBase
    {
        public TextEditorFromFolderCompare(string folderPath) : base(folderPath)
        {
        }
    }
}
