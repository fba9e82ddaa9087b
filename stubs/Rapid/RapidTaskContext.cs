// Stand-in for the host's RAPID language service: task contexts, their documents and the controller symbol manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Rapid
{
    /// <summary>
    /// The documents, symbol table, rules and metadata of one RAPID task. A context made with the
    /// parameterless constructor belongs to no controller. Documents are created with
    /// CodeDocumentFactory and given a language from SyntaxLanguageFactory (minimal, inMemory).
    /// </summary>
    public class RapidTaskContext
    {
        private readonly List<ICodeDocument> _documents = new List<ICodeDocument>();

        public RapidTaskContext()
            : this(null, null)
        {
        }

        internal RapidTaskContext(RobControllerConnection connection, string taskName)
        {
            RobControllerConnection = connection;
            TaskUrl = taskName == null ? new RapidUrl("RAPID") : new RapidUrl("RAPID", taskName);
        }

        public static Func<bool, bool, SyntaxLanguage> SyntaxLanguageFactory { get; set; }

        public static Func<ICodeDocument> CodeDocumentFactory { get; set; }

        public event Action<RapidTaskContext, ICodeDocument> ParseDataChanged;

        public RobControllerConnection RobControllerConnection { get; }

        public RapidUrl TaskUrl { get; }

        public RapidSymbolTable SymbolTable { get; } = new RapidSymbolTable();

        public RapidRules RapidRules { get; set; }

        public RapidMetaData MetaData { get; set; }

        public ICodeDocument OpenDocumentFromFile(string fileName)
        {
            var doc = CreateDocument(fileName, File.ReadAllText(fileName, RapidLanguageUtils.IsoLatin1Encoding), false);
            doc.FileName = fileName;
            return doc;
        }

        public ICodeDocument OpenDocumentFromText(string documentId, string text)
        {
            return CreateDocument(documentId, text, false);
        }

        public async Task<ICodeDocument> OpenDocumentFromController(string moduleName)
        {
            var doc = GetDocumentFromDocumentId(moduleName);
            if (doc == null)
            {
                string text = await RobControllerConnection.Rapid.GetModuleText(TaskUrl.TaskName, moduleName);
                doc = CreateDocument(moduleName, text, true);
                doc.SetControllerSnapshotToCurrent();
            }
            return doc;
        }

        public async Task<ICodeDocument> OpenDocumentFromControllerFileItem(string documentId)
        {
            var doc = GetDocumentFromDocumentId(documentId);
            if (doc == null)
            {
                string text = await RobControllerConnection.FileTransfer.GetText(documentId, RapidLanguageUtils.IsoLatin1Encoding);
                doc = CreateDocument(documentId, text, false);
                doc.SetControllerSnapshotToCurrent();
            }
            return doc;
        }

        public ICodeDocument GetDocumentFromDocumentId(string documentId)
        {
            return _documents.FirstOrDefault(d => string.Equals(d.GetDocumentId(), documentId, StringComparison.OrdinalIgnoreCase));
        }

        public ICodeDocument GetDocumentFromControllerModuleName(string moduleName)
        {
            return _documents.FirstOrDefault(d => string.Equals(d.GetControllerModuleName(), moduleName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<ICodeDocument> GetCodeDocuments()
        {
            return _documents.ToArray();
        }

        public void ReleaseDocument(ITextDocument document)
        {
            _documents.Remove(document as ICodeDocument);
        }

        /// <summary>
        /// Writes the document's whole text to its module on the controller, makes it the
        /// controller snapshot and gives back the module's new change count.
        /// </summary>
        public async Task<int> ApplyChangesToController(ITextDocument document, bool setFullText)
        {
            int changeCount = await RobControllerConnection.Rapid.SetModuleText(TaskUrl.TaskName, document.GetControllerModuleName(), document.CurrentSnapshot.Text);
            document.SetControllerSnapshotToCurrent();
            return changeCount;
        }

        public Task UpdateBreakpoints()
        {
            var debugger = RapidDebugger.GetDebugger(RobControllerConnection);
            return debugger != null ? debugger.UpdateBreakpoints(TaskUrl.TaskName) : Task.CompletedTask;
        }

        public Task WaitForSymbol(RapidUrl url)
        {
            return Task.CompletedTask;
        }

        private ICodeDocument CreateDocument(string documentId, string text, bool inMemory)
        {
            var doc = CodeDocumentFactory();
            doc.Language = SyntaxLanguageFactory?.Invoke(false, inMemory);
            doc.SetText(text);
            doc.IsModified = false;
            doc.Properties["DocumentId"] = documentId;
            doc.Properties[ExtensionMethods.TaskContextKey] = this;
            _documents.Add(doc);
            return doc;
        }
    }

    /// <summary>
    /// A task context for a program file on the controller that is not loaded in a task. There is
    /// one per connection and document.
    /// </summary>
    public class IsolatedRapidTaskContext : RapidTaskContext
    {
        private static readonly Dictionary<Tuple<RobControllerConnection, string>, IsolatedRapidTaskContext> _contexts =
            new Dictionary<Tuple<RobControllerConnection, string>, IsolatedRapidTaskContext>();

        private IsolatedRapidTaskContext(RobControllerConnection connection)
            : base(connection, null)
        {
        }

        /// <summary>The task context the file's symbols are taken from. The stand-in has none.</summary>
        public static Task<RapidTaskContext> GetDefaultSourceContext(RobControllerConnection connection, string documentId)
        {
            return Task.FromResult<RapidTaskContext>(null);
        }

        public static IsolatedRapidTaskContext GetRapidTaskContext(RobControllerConnection connection, RapidTaskContext sourceContext, string documentId)
        {
            var key = Tuple.Create(connection, documentId.ToUpperInvariant());
            if (!_contexts.TryGetValue(key, out var context))
            {
                context = new IsolatedRapidTaskContext(connection);
                _contexts.Add(key, context);
            }
            return context;
        }
    }
}

namespace RobotStudio.Services.Rapid.Language
{
    /// <summary>The task contexts of connected controllers, one per connection and task.</summary>
    public static class ControllerSymbolManager
    {
        private static readonly Dictionary<Tuple<RobControllerConnection, string>, RapidTaskContext> _contexts =
            new Dictionary<Tuple<RobControllerConnection, string>, RapidTaskContext>();

        public static event Action<Exception> AsyncError;

        public static RapidTaskContext GetTaskContext(RobControllerConnection connection, string taskName)
        {
            var key = Tuple.Create(connection, taskName.ToUpperInvariant());
            if (!_contexts.TryGetValue(key, out var context))
            {
                context = new RapidTaskContext(connection, taskName);
                _contexts.Add(key, context);
            }
            return context;
        }
    }
}
