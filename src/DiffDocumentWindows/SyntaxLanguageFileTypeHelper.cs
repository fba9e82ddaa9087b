using ActiproSoftware.Text.Implementation;
using DRAVEVIO.Robotics.RobotStudio.UI;
using System.IO;

namespace RobotStudio.UI.Rapid.DiffDocumentWindows
{
    /// <summary>
    /// Picks the syntax language for a text by its file type. Each call returns a new language,
    /// because the callers register their own services on it.
    /// </summary>
    public static class SyntaxLanguageFileTypeHelper
    {
        /// <summary>
        /// RAPID modules and programs get the RAPID language (key "RAPID"), configuration files the
        /// CFG language, and any other file plain text.
        /// </summary>
        public static SyntaxLanguage GetSyntaxLanguageFromFileType(string path)
        {
            switch (Path.GetExtension(path).ToUpperInvariant())
            {
                case ".MOD":
                case ".SYS":
                case ".PRG":
                    return new RapidSyntaxLanguage(true);
                case ".CFG":
                    return new CfgSyntaxLanguage();
                default:
                    return new SyntaxLanguage("PlainText");
            }
        }

        /// <summary>
        /// The language for a text that comes without a file: RAPID for module and RAPID texts
        /// (and for the file comparison, which shows modules), plain for plain text, none for a
        /// folder comparison.
        /// </summary>
        internal static SyntaxLanguage GetSyntaxLanguageFromTextType(DiffTextType textType)
        {
            switch (textType)
            {
                case DiffTextType.Folder:
                    return null;
                case DiffTextType.PlainText:
                    return new SyntaxLanguage("PlainText");
                default:
                    return new RapidSyntaxLanguage(true);
            }
        }
    }
}
