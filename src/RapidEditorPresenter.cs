#pragma warning disable CA1707 // Identifiers should not contain underscores (not our remit)
#pragma warning disable CS1591 // Missing XML comment for publicly visible type or member
using DRAVEVIO.Robotics.RobotStudio;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.Math;
using DRAVEVIOInternal.EnvironmentAPI.Setup;
using RobotStudio.API.Internal;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.UI.Controller;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid
{
    public static class RapidEditorPresenter
    {
        static int[] _encryptHeaderBytes = { 0xFF, 0xFE, 0xFD, 0xFC };

        /// <summary>Opens a RAPID file in the editor.</summary>
		/// <param name="fileName">File name including path</param>
		/// <param name="visible">If TRUE, the editor is shown. If FALSE, the editor is hidden.</param>
		public static TextEditorWindow OpenFromFile(string fileName, bool visible = true)
        {
            string tag = System.IO.Path.GetFullPath(fileName).ToUpperInvariant();
            if (!System.IO.Path.IsPathRooted(fileName))
            {
                tag = fileName;
            }
            var wnd = UIEnvironment.Windows.OfType<TextEditorWindow>().FirstOrDefault(w => String.Equals((string)w.Tag, tag, StringComparison.InvariantCultureIgnoreCase));
            if (wnd == null)
            {
                using (var fs = System.IO.File.OpenRead(fileName))
                {
                    var fileStart = fs.ReadByte();
                    if (_encryptHeaderBytes.Contains(fileStart))
                    {
                        Logger.AddMessage(new LogMessage(string.Format(
                                                             System.Globalization.CultureInfo.CurrentCulture,
                                                             Resource.ModuleEncoded,
                                                             System.IO.Path.GetFileName(fileName)),
                                                         LogMessageSeverity.Warning));
                        return null;
                    }
                }

                wnd = new FileTextEditorWindow(new RapidTextEditorLanguage());
                wnd.Caption = System.IO.Path.GetFileName(fileName);
                wnd.ToolTip = fileName;
                wnd.Tag = tag;
                RapidTaskContext taskContext = null;
                // get the backup if the file is a backup file
                var controllerBackup = FileManager.GetBackup(fileName);
                if (controllerBackup != null)
                {
                    wnd.Category = System.IO.Path.GetFileName(controllerBackup.FolderPath);
                    var task =
                        controllerBackup.Tasks.FirstOrDefault(
                            t => fileName.StartsWith(t.FolderPath + "\\", StringComparison.InvariantCultureIgnoreCase));
                    if (task != null)
                        taskContext = task.TaskContext;
                }

                if (taskContext == null)
                {
                    var bf = FileManager.GetFile(fileName);
                    if (bf != null)
                        taskContext = bf.TaskContext;
                }

                if (taskContext == null)
                {
                    taskContext = new RapidTaskContext();
                }

                ICodeDocument doc = taskContext.OpenDocumentFromFile(fileName);
                wnd.SetDocument((IEditorDocument)doc);

                UIEnvironment.Windows.Add(wnd);

                if (!visible)
                {
                    wnd.Visible = false;
                }
            }

            UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
            UIEnvironment.BackstageVisible = false;
            if (visible)
            {
                wnd.Visible = true;
                Window.ActiveWindow = wnd;
                wnd.SyntaxEditor.ActiveView.Focus();
            }

            return wnd;
        }

        /// <summary>Creates a new RAPID module based on the specified template, and opens the result in an editor window.</summary>
		/// <param name="template">File template</param>
		public static TextEditorWindow OpenFromTemplate(FileTemplate template)
        {
            string fileName = "Unnamed" + template.Type.Extension;
            string title = GenericTextEditorPresenter.UniqueTitleFromTemplate(template);
            string sourceText = template.InstantiateToText(fileName);

            RapidTaskContext taskContext = new RapidTaskContext();
            var wnd = new FileTextEditorWindow(new RapidTextEditorLanguage());
            wnd.Caption = title;
            wnd.ToolTip = title;
            wnd.SetDocument((IEditorDocument)taskContext.OpenDocumentFromText(title, sourceText));
            wnd.CodeDocument.IsModified = true;
            UIEnvironment.Windows.Add(wnd);
            UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
            UIEnvironment.BackstageVisible = false;
            Window.ActiveWindow = wnd;
            wnd.SyntaxEditor.ActiveView.Focus();
            return wnd;
        }

        static ControllerFileItemTextEditorWindow GetExistingWindow(RobControllerConnection conn, string path)
        {
            var tag = GetTag(conn, path);
            return UIEnvironment.Windows.OfType<ControllerFileItemTextEditorWindow>().FirstOrDefault(w => (string)w.Tag == tag);
        }

        internal static Task<TextEditorWindow> OpenFromGeneralControllerFileItem(RobControllerConnection conn, string path)
        {
            ControllerFileItemTextEditorWindow wnd = GetExistingWindow(conn, path);
            if (wnd == null)
            {
                wnd = new GenericControllerFileItemTextEditorWindow(conn);
            }
            return InitializeAndPresentEditor(wnd, conn, path);
        }

        static string GetTag(RobControllerConnection conn, string path)
        {
            return (conn.ControllerInfo.SystemId + path).ToUpperInvariant();
        }

        internal static Task<TextEditorWindow> OpenFromRapidControllerFileItem(RobControllerConnection conn, string path)
        {
            ControllerFileItemTextEditorWindow wnd = GetExistingWindow(conn, path);
            if (wnd == null)
            {
                wnd = new RapidControllerFileItemTextEditorWindow(conn);
            }
            return InitializeAndPresentEditor(wnd, conn, path);
        }

        internal static Task<TextEditorWindow> OpenFromControllerFileItem(RobControllerConnection conn, string path)
        {
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (string.Equals(extension, ".mod") || string.Equals(extension, ".sys"))
            {
                return OpenFromRapidControllerFileItem(conn, path);
            }
            return OpenFromGeneralControllerFileItem(conn, path);
        }

        private static async Task<TextEditorWindow> InitializeAndPresentEditor(ControllerFileItemTextEditorWindow wnd, RobControllerConnection conn, string path)
        {
            if (wnd == null) throw new ArgumentNullException(nameof(wnd));

            if (!UIEnvironment.Windows.Contains(wnd))
            {
                wnd.Tag = GetTag(conn, path);
                var objRef = ControllerManager.ControllerReferences[conn.ControllerInfo.SystemId];
                wnd.Category = objRef != null && UIEnvironment.GroupDocumentWindows ? objRef.ToString() : conn.ControllerInfo.SystemName;
                try
                {
                    wnd.Caption = GetControllerFileRelativeName(conn, path);
                }
                catch (Exception ex)
                {
                    ApplicationLogger.LogException(ex);
                    wnd.Caption = path.Replace(System.IO.Path.DirectorySeparatorChar, '/');
                }
                UIEnvironment.Windows.Add(wnd);
                WindowManager.GetMainForm().Cursor = Cursors.AppStarting;
                try
                {
                    await wnd.Initialize(path);
                }
                catch 
                {
                    if (wnd != null && UIEnvironment.Windows.Contains(wnd))
                    {
                        UIEnvironment.Windows.Remove(wnd);
                    }
                    throw;
                }
                finally
                {
                    WindowManager.GetMainForm().Cursor = null;
                }
            }
            UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
            UIEnvironment.BackstageVisible = false;

            Window.ActiveWindow = wnd;
            wnd.SyntaxEditor.ActiveView.Focus();

            return wnd;
        }

        /// <summary>Opens a RAPID module from the controller in an editor window.</summary>
		/// <param name="conn">Controller connection</param>
		/// <param name="urlStr">RAPID URL (case insensitive)</param>
		/// <param name="visible">Controls whether the window will be made visible</param>
		public static async Task<TextEditorWindow> OpenFromUrl(RobControllerConnection conn, string urlStr, bool visible = true)
        {
            RapidUrl url = urlStr;
            string taskName = url.TaskName;
            string moduleName = url.ModuleName;
            var moduleUrl = "/RAPID/" + taskName + "/" + moduleName;

            string tag = (conn.ControllerInfo.SystemId + moduleUrl).ToUpperInvariant();
            var wnd = UIEnvironment.Windows.OfType<RapidControllerTextEditorWindow>().FirstOrDefault(w => (string)w.Tag == tag);
            if (wnd == null)
            {
                WindowManager.GetMainForm().Cursor = Cursors.AppStarting;
                try
                {
                    RobModuleAttributes attr;
                    try
                    {
                        attr = await conn.Rapid.GetModuleAttributes(taskName, moduleName);
                    }
                    catch (RobApiException ex)
                    {
                        if (ex.RobHResult == RobHResult.RAPID_SYMBOL_NOT_FOUND || ex.RobHResult == RobHResult.E_RAPID_NOTFOUND)
                        {
                            Logger.AddMessage(new LogMessage(string.Format(
                                                                 System.Globalization.CultureInfo.CurrentCulture,
                                                                 Resource.SymbolNotFound,
                                                                 urlStr), LogMessageSeverity.Information),
                                              true);

                            return null;
                        }

                        throw;
                    }
                    if (attr.HasFlag(RobModuleAttributes.Encoded))
                    {
                        Logger.AddMessage(
                            new LogMessage(
                                string.Format(
                                    System.Globalization.CultureInfo.CurrentCulture,
                                    Resource.ModuleEncoded,
                                    moduleName),
                                LogMessageSeverity.Warning));

                        return null;
                    }
                    wnd = new RapidControllerTextEditorWindow(conn);
                    wnd.SetTag(taskName, moduleName);
                    var objRef = ControllerManager.ControllerReferences[conn.ControllerInfo.SystemId];
                    wnd.Category = objRef != null && UIEnvironment.GroupDocumentWindows ? objRef.ToString() : conn.ControllerInfo.SystemName;
                    if (!visible)
                    {
                        wnd.Visible = false;
                    }
                    wnd.SetCaption(taskName, moduleName);

                    UIEnvironment.Windows.Add(wnd);

                    try
                    {
                        await wnd.Initialize(moduleUrl);
                    }
                    catch
                    {
                        if (wnd != null && UIEnvironment.Windows.Contains(wnd))
                        {
                            UIEnvironment.Windows.Remove(wnd);
                        }
                        throw;
                    }
                }
                finally
                {
                    WindowManager.GetMainForm().Cursor = null;
                }
            }

            UIEnvironment.ActiveRibbonTab = UIEnvironment.RibbonTabs["RAPID"];
            UIEnvironment.BackstageVisible = false;
            if (visible)
            {
                wnd.Visible = true;
            }
            Window.ActiveWindow = wnd;

            wnd.SyntaxEditor.ActiveView.Focus();

            await SelectSymbol(wnd, url);

            return wnd;
        }

        public static async Task SelectSymbol(TextEditorWindow wnd, RapidUrl url)
        {
            if (url.Parts.Count <= 3)
            {
                return;
            }
            var ok = false;
            try
            {
                await wnd.SyntaxEditor.Document.WaitForCurrentParseData();
                var symbolTable = wnd.SyntaxEditor.Document.RapidTaskContext().SymbolTable;
                if (symbolTable == null)
                {
                    return;
                }
                var symbol = symbolTable.GetSymbolFromUrl(url);
                ok = LocateAndSelectSymbol(wnd, symbol);
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogException(ex, false);
            }
            if (!ok)
            {
                Logger.AddMessage(new LogMessage(
                                      string.Format(
                                          System.Globalization.CultureInfo.CurrentCulture,
                                          Resource.SymbolNotFound,
                                          url),
                                      LogMessageSeverity.Information),
                                  true);
            }
        }

        static bool LocateAndSelectSymbol(TextEditorWindow window, RapidSymbol symbol)
        {
            if (symbol != null)
            {
                var parseData = window.SyntaxEditor.Document.ParseData as RapidParseData;
                // First try to use the name node to position the text. This will work for most symbols
                if (parseData != null && parseData.SymbolUrlToAstNameNodeMap.TryGetValue((string)symbol.Url, out var node) && node.StartOffset.HasValue && node.EndOffset.HasValue)
                {
                    var range = new TextRange(node.StartOffset.Value, node.EndOffset.Value);
                    SetCaretPosition(window.SyntaxEditor, window.SyntaxEditor.ActiveView.CurrentSnapshot.OffsetToPosition(node.StartOffset.Value));
                    window.SyntaxEditor.ActiveView.Selection.SelectRange(range);
                    return true;
                }
                else
                {
                    SetCaretPosition(window.SyntaxEditor, new TextPosition(symbol.SourceLine, 0));
                }
            }
            return false;
        }

        /// <summary>
        /// Moves to position specified in the text position. Centers the position on the view.
        /// </summary>
        /// <param name="editor"></param>
        /// <param name="textPosition"></param>
        internal static void SetCaretPosition(ActiproSoftware.Windows.Controls.SyntaxEditor.SyntaxEditor editor, TextPosition textPosition)
        {
            editor.ActiveView.Focus();
            editor.Caret.Position = textPosition;
            var linesInView = editor.ActiveView.VisibleViewLines.Count;
            editor.ActiveView.FirstVisiblePosition = new TextPosition(System.Math.Max(textPosition.Line - linesInView / 2, 0), 0);
        }

        internal static string GetControllerFileRelativeName(RobControllerConnection conn, string fullPath, string dirPath = null)
        {
            string homeDir = conn != null ? System.IO.Path.GetFullPath(conn.GetRetained().EnvironmentVars.Result.Home) : dirPath;
            int prefixLength = System.IO.Path.GetFullPath(homeDir).Length - System.IO.Path.GetFileName(homeDir).Length;
            return System.IO.Path.GetFullPath(fullPath).Substring(prefixLength).Replace(System.IO.Path.DirectorySeparatorChar, '/');
        }
    }
}
#pragma warning restore CA1707 // Identifiers should not contain underscores
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
