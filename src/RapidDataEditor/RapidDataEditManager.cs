/*
 * Queues edits to RAPID data declarations made in the data editor and writes them into the code
 * documents in one pass. Edit requests from the view models go into static collections and raise a
 * pending flag. CollectAndApplyEdits then turns deletions, additions and view-model edits into one
 * edit transaction per document and applies each transaction as a single text change. A
 * transaction is created only while a document's parsed DOM matches its current snapshot, so work
 * on a stale parse stays queued and is retried on a later call. Rename can also rewrite every
 * reference in the task after asking the user.
 */
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIOInternal.GUISupport;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    static class RapidDataEditManager
    {
        /// <summary>
        /// One transaction per code document. Entries last until the end of CollectAndApplyEdits,
        /// so edits from EditValue, ReplaceDeclaration and the apply pass on the same document are
        /// gathered into one change.
        /// </summary>
        private static Dictionary<ICodeDocument, RapidEditTransaction> _editTransactions = new Dictionary<ICodeDocument, RapidEditTransaction>();

        /// <summary>
        /// Keyed by declaration URL, ignoring case, so deleting the same declaration twice keeps
        /// one entry holding the later view model.
        /// </summary>
        private static Dictionary<string, VmRapidDataDeclaration> _deletedDeclarations = new Dictionary<string, VmRapidDataDeclaration>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry pairs a document with the RAPID type name of a new declaration to add there.
        /// Duplicates are allowed, and each one adds its own declaration.
        /// </summary>
        private static List<Tuple<ICodeDocument, string>> _addedDataDeclarations = new List<Tuple<ICodeDocument, string>>();
        /// <summary>
        /// Names handed out by GenerateDeclarationName. Nothing in this class removes entries, so a
        /// generated name is never handed out a second time.
        /// </summary>
        private static HashSet<string> _generatedNames = new HashSet<string>();

        private static HashSet<VmRapidDataDeclaration> _editedDataDeclarations = new HashSet<VmRapidDataDeclaration>();
        private static HashSet<VmRapidDataValue> _editedDataValues = new HashSet<VmRapidDataValue>();

        /// <summary>
        /// Set by every registration method and cleared at the start of CollectAndApplyEdits. It is
        /// set again there when a queued item has to wait for a later pass.
        /// </summary>
        private static bool _hasEdits;

        /// <summary>
        /// Replaces the text of a DOM element with a new value.
        /// </summary>
        /// <param name="domElem"></param>
        /// <param name="value"></param>
        public static bool EditValue(RapidDomElement domElem, string value)
        {
            //
            // Find current transaction, or create new one
            //
            ICodeDocument codeDoc = (ICodeDocument)domElem.DomDocument.Snapshot.Document;

            //
            // Check if parse data used to get element DomDocument is still valid
            // If False, then user has made changes to "code behind".
            //
            if (domElem.DomDocument.Snapshot != codeDoc.CurrentSnapshot)
                return false;
            // The edit is only queued here. The document text changes when CollectAndApplyEdits
            // applies the transaction.
            RapidEditTransaction transaction = EnsureTransaction(domElem.DomDocument, codeDoc);

            //
            // Edit module variable numeric value, maybe flag document for edit?
            //
            transaction.ReplaceElement(value, domElem);
            return true;
        }

        private static RapidEditTransaction EnsureTransaction(RapidDomDocument domDoc, ICodeDocument codeDoc)
        {
            RapidEditTransaction transaction;
            if (!_editTransactions.TryGetValue(codeDoc, out transaction))
            {
                transaction = new RapidEditTransaction(domDoc);
                _editTransactions.Add(codeDoc, transaction);
            }
            return transaction;
        }

        /// <summary>
        /// Returns null when the document has no parse data or its DOM was built from an older
        /// snapshot. Callers treat null as "retry on a later pass".
        /// </summary>
        private static RapidEditTransaction EnsureTransaction(ICodeDocument codeDoc)
        {
            RapidParseData parseData = (RapidParseData)codeDoc.ParseData;
            if (parseData == null || parseData.DomDocument == null)
                return null;

            if (parseData.DomDocument.Snapshot != codeDoc.CurrentSnapshot)
                return null;

            return EnsureTransaction(parseData.DomDocument, codeDoc);
        }

        public static void CollectAndApplyEdits(VmRapidDataEditor vmCtx)
        {
            //
            // CHeck if we have no data edits
            //
            if (!_hasEdits)
                return;

            // Cleared before processing, so any step below that cannot finish can set it again and
            // keep its work queued.
            _hasEdits = false;

            //
            // Delete all data declarations
            //
            foreach (var kv in _deletedDeclarations.ToArray())
            {
                RapidEditTransaction transaction = EnsureTransaction((ICodeDocument)kv.Value.DomDeclaration.DomDocument.Snapshot.Document);

                //
                // Check if parse data used to get element DomDocument is still valid
                // If False, then user has made changes to "code behind".
                //
                if (transaction == null)
                {
                    // The entry stays in the dictionary and the flag is raised, so the deletion is
                    // retried on the next call.
                    _hasEdits = true;
                    continue;
                }

                //
                // Find data declaration by name and delete it.
                //
                RapidDomDataDeclaration domDecl = transaction.DomDocument.Module.DataDeclarations.FirstOrDefault(d => String.Equals(d.Symbol.Url, kv.Key, StringComparison.InvariantCultureIgnoreCase));
                // If no declaration with that URL is left in the module, nothing is deleted, but
                // the entry is still dropped.
                if (domDecl != null)
                    transaction.DeleteElement(domDecl);

                _deletedDeclarations.Remove(kv.Key);
            }

            //
            // Create all data declarations
            //
            int index = 1;
            // The index starts at 1 on each call and is shared by all additions in this pass, so
            // each name search continues upward from where the previous one stopped.
            foreach (var kv in _addedDataDeclarations.ToArray())
            {
                RapidEditTransaction transaction = EnsureTransaction(kv.Item1);

                //
                // Check if parse data used to get element DomDocument is still valid
                // If False, then user has made changes to "code behind".
                //
                if (transaction == null)
                {
                    _hasEdits = true;
                    continue;
                }

                RapidTaskContext taskCtx = kv.Item1.RapidTaskContext();
                RapidSymbolTable symTable = taskCtx.SymbolTable;

                string rapidTypeName = kv.Item2;                //
                                                                // Generate Kind name + index until name does not exist in current module.
                                                                //
                string declName = GenerateDeclarationName(symTable, rapidTypeName, ref index);

                //
                // Generate a new declaration with default (initial) data value
                //
                string defaultValue = RapidRules.GenerateDefaultValueForType(rapidTypeName, symTable, taskCtx.TaskUrl);
                // New declarations are global constants with no array dimensions, holding the
                // type's default value as raw expression text.
                var domDecl = new RapidDomDataDeclaration(declName, rapidTypeName, RapidSymbolDataDeclarationKind.Constant, false, null);
                domDecl.Value = new RapidDomCustomExpression(defaultValue);

                //
                // Add new declaration untill the end of current modules data declarations.
                //
                transaction.InsertElementLast(domDecl, transaction.DomDocument.Module.DataDeclarations);

                // Removes this exact tuple. The copy made by ToArray keeps the loop valid while
                // the list shrinks.
                _addedDataDeclarations.Remove(kv);
            }

            //
            // Edit (rename or change persistency) of data declarations
            //
            foreach (var edit in _editedDataValues.ToArray())
            {
                // Values whose Apply returns false stay registered and keep the pending flag
                // raised.
                if (edit.Apply())
                    _editedDataValues.Remove(edit);
            }

            if (_editedDataValues.Any())
                _hasEdits = true;

            // Declaration edits are applied once, and the set is cleared whatever their outcome.
            // Their Apply may queue replacements through ReplaceDeclaration.
            foreach (var dataDecl in _editedDataDeclarations)
            {
                dataDecl.Apply();
            }
            _editedDataDeclarations.Clear();

            //
            // Apply all edits
            //
            foreach (var kv in _editTransactions)
            {
                //
                // Move away if no changess were done
                //
                if (kv.Value.IsEmpty)
                    continue;

                //
                // Apply changes
                //
                string newText = kv.Value.Apply();

                //
                // Native edit, do not use kv.Value.UndoGroup(text0, text1) - completly removes all edits from document.
                //
                ITextChange edit = RapidEditTransaction.CreateTextChange(kv.Value.DomDocument.Snapshot.Document, kv.Value.OriginalText, newText, vmCtx);
                // When CreateTextChange gives null nothing is written, but the editor window is
                // still shown.
                if (edit != null)
                    edit.Apply();

                //
                // Make edit visible
                //
                TextEditorWindow doc = UIEnvironment.Windows.OfType<TextEditorWindow>().FirstOrDefault(w => w.SyntaxEditor.Document == kv.Value.DomDocument.Snapshot.Document);
                if (doc != null)
                {
                    doc.Visible = true;
                }
            }
            _editTransactions.Clear();
        }

        internal static void RegisterEdit(VmRapidDataValue data)
        {
            _editedDataValues.Add(data);
            _hasEdits = true;
        }

        internal static void RegisterEdit(VmRapidDataDeclaration decl)
        {
            _editedDataDeclarations.Add(decl);
            _hasEdits = true;
        }

        internal static void AddNewDataDeclaration(ICodeDocument doc, string typeName)
        {
            _addedDataDeclarations.Add(Tuple.Create(doc, typeName));
            _hasEdits = true;
        }

        /// <summary>
        /// Tries typeName followed by index, raising index until the name is neither in the symbol
        /// table nor already generated. For type num with num1 declared, index 1 fails and num2 is
        /// returned with index left at 2. The next num call finds num2 in _generatedNames and
        /// returns num3.
        /// </summary>
        private static string GenerateDeclarationName(RapidSymbolTable symTable, string typeName, ref int index)
        {
            for (; ; index++)
            {
                string declName = typeName + index;
                if (symTable.GetSymbolsFromName(declName).Any())
                    continue;

                if (_generatedNames.Contains(declName))
                    continue;

                _generatedNames.Add(declName);
                return declName;
            }
        }

        internal static void DeleteDataDeclaration(VmRapidDataDeclaration dd)
        {
            _deletedDeclarations[dd.Url] = dd;
            _hasEdits = true;
        }

        /// <summary>
        /// Queues a swap of one declaration for another in its document's transaction. When the DOM
        /// is stale it returns false without queuing, and the declaration view model then keeps its
        /// pending kind and local values.
        /// </summary>
        internal static bool ReplaceDeclaration(RapidDomDataDeclaration decl, RapidDomDataDeclaration newDecl)
        {
            ICodeDocument codeDoc = (ICodeDocument)decl.DomDocument.Snapshot.Document;

            //
            // Check if parse data used to get element DomDocument is still valid
            // If False, then user has made changes to "code behind".
            //
            if (decl.DomDocument.Snapshot != codeDoc.CurrentSnapshot)
                return false;
            RapidEditTransaction transaction = EnsureTransaction(decl.DomDocument, codeDoc);

            //
            // Replace domdec with new domdec
            //
            transaction.ReplaceElement(newDecl, decl);
            return true;
        }

        /// <summary>
        /// Returns false on a stale DOM. On No it returns the result of EditValue, changing only
        /// the declaration's own name. On Yes it returns true after all references are rewritten.
        /// On Cancel it returns null, which the declaration view model treats as dropping the
        /// pending name.
        /// </summary>
        internal static async Task<bool?> Rename(RapidDomDataDeclaration domDD, string newName)
        {
            ICodeDocument codeDoc = (ICodeDocument)domDD.DomDocument.Snapshot.Document;
            if (domDD.DomDocument.Snapshot != codeDoc.CurrentSnapshot)
                return false;

            var res = ShellTaskDialog.ShowMessage(Resource.RenameDataDeclarationQuestion, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.None);

            if (res == System.Windows.Forms.DialogResult.No)
                return EditValue(domDD.NameElement, newName);
            if (res == System.Windows.Forms.DialogResult.Yes)
            {
                RapidTaskContext taskCtx = domDD.DomDocument.Snapshot.Document.RapidTaskContext();
                List<Tuple<ICodeDocument, IToken>> tokens = new List<Tuple<ICodeDocument, IToken>>();
                Action<ITextSnapshot, IToken> callback = (ITextSnapshot snapshot, IToken token) =>
                {
                    tokens.Add(new Tuple<ICodeDocument, IToken>((ICodeDocument)snapshot.Document, token));
                };

                // Collects every reference token together with its document. The callback only
                // appends, so the rewriting below starts after the search has finished.
                await RapidSearchManager.FindAllReferences(taskCtx, domDD.Symbol, callback);

                foreach (var group in tokens.GroupBy(t => t.Item1))
                {
                    TextEditorWindow doc;
                    // With a controller connection the document is opened by the task URL plus the
                    // document id; otherwise it is opened from the file.
                    if (taskCtx.RobControllerConnection != null)
                    {
                        doc = await RapidEditorPresenter.OpenFromUrl(taskCtx.RobControllerConnection, taskCtx.TaskUrl + "/" + group.Key.GetDocumentId(), true);
                    }
                    else
                    {
                        doc = RapidEditorPresenter.OpenFromFile(group.Key.GetDocumentId(), true);
                    }
#pragma warning disable UIS002 // TextEditorEdit cannot be used - no undo created, only used to move caret to end of replaced text.
                    // All references in one document go into a single text change, so the
                    // replacements are applied together against the same token ranges.
                    ITextChange textChange = doc.SyntaxEditor.Document.CreateTextChange(ActiproSoftware.Text.TextChangeTypes.TextReplacement, new ActiproSoftware.Text.Implementation.TextChangeOptions() { OffsetDelta = ActiproSoftware.Text.TextChangeOffsetDelta.ToEndOfInsertedText });
                    foreach (var t in group)
                    {
                        textChange.ReplaceText(t.Item2.TextRange, newName);
                    }
                    textChange.Apply();
#pragma warning restore UIS002
                }
                return true;
            }
            return null;
        }
    }
}
