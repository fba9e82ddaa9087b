/*
 * Searches program modules for references to a symbol, for data declarations that nothing uses,
 * and for plain text, and adds every hit to one shared result list. FindAllReferences,
 * FindUnusedReferences and FindOrReplaceText each begin with ClearResults, which empties that list
 * and brings the SearchResults window forward. They then walk local code documents, modules read
 * over a controller connection, or files under a folder, and record each hit through
 * AddResultItem. A symbol hit only counts when the token's position resolves, through the parse
 * tree and the symbol table, to the same symbol URL. SelectItem later reopens a hit's source by
 * its SourceType and puts the caret on the stored one-based line.
 */
namespace RobotStudio.UI.Rapid
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text.RegularExpressions;
  using System.Threading.Tasks;
  using System.Windows.Forms;
  using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
  using DRAVEVIO.Robotics.RobotStudio.Environment;
  using ActiproSoftware.Text;
  using ActiproSoftware.Text.Implementation;
  using ActiproSoftware.Text.Lexing;
  using ActiproSoftware.Text.Parsing.LLParser.Implementation;
  using ActiproSoftware.Text.Searching;
  using ActiproSoftware.Windows.Controls.SyntaxEditor.Implementation;
  using RobotStudio.Resources;
  using RobotStudio.Services.Rapid;
  using RobotStudio.Services.Rapid.Language;
  using RobotStudio.Services.RobApi;
  using RobotStudio.Services.RobApi.Retained;
  using RobotStudio.Services.Systems;

  internal static class RapidSearchManager
  {
    /// <summary>
    /// The search sources depend on the context. With no connection, only the context's own code
    /// documents are searched, as local files. An isolated context searches its documents, named
    /// relative to the controller, and then the controller modules that are not among them. Any
    /// other context searches its controller task, and for a syncident or conc declaration it also
    /// searches other tasks. The optional action receives every confirmed token together with its
    /// snapshot.
    /// </summary>
    public static async Task FindAllReferences(RapidTaskContext symbolCtx, RapidSymbol symbol, Action<ITextSnapshot, IToken> action)
    {
      ClearResults();
      // The wait cursor is set back to the default in the finally block, including on the early
      // return below and when a controller call throws.
      Cursor.Current = Cursors.WaitCursor;

      try
      {
        var taskName = symbolCtx.TaskUrl.TaskName;

        RobControllerConnection conn = symbolCtx.RobControllerConnection;
        if (conn == null)
        {
          foreach (var doc in symbolCtx.GetCodeDocuments())
          {
            FindSymbolReferencesInDocument(null, VmSearchResultItem.SourceType.LocalFile, doc, symbol, doc.GetDocumentId(), action);
          }

          ResizeColumns();
          return;
        }

        if (symbolCtx is IsolatedRapidTaskContext)
        {
          foreach (var doc in symbolCtx.GetCodeDocuments())
          {
            // Isolated documents are reported under their path relative to the controller, so
            // SelectItem can rebuild the file path from the controller's home directory.
            string displayName = RapidEditorPresenter.GetControllerFileRelativeName(conn, doc.GetDocumentId(), null);
            FindSymbolReferencesInDocument(conn, VmSearchResultItem.SourceType.ControllerFile, doc, symbol, displayName, action);
          }

          // The helper leaves out controller modules whose names match these documents' module
          // names, so the same module is not reported twice.
          await FindSymbolReferencesInControllerTask(conn, symbolCtx, symbol, taskName, action);
        }
        else
        {
          await FindSymbolReferencesInControllerTask(conn, symbolCtx, symbol, taskName, action);

          var dataSym = symbol as RapidSymbolDataDeclaration;
          if (conn != null && dataSym != null)
          {
            // special case for syncident. Search from all modules in all tasks
            if (dataSym.DataType == "syncident" || dataSym.Kind == RapidSymbolDataDeclarationKind.conc)
            {
              // The children of "/RAPID" are the tasks. The current task is skipped because it has
              // already been searched above.
              RobObjectInfo[] tasks = await conn.GetChildren("/RAPID");
              foreach (var child in tasks)
              {
                if (child.Name == taskName)
                {
                  continue;
                }

                // Another task's symbol table may still be filling, so the code polls every 50 ms
                // until it reports complete before querying it.
                RapidTaskContext taskCtx = ControllerSymbolManager.GetTaskContext(conn, child.Name);

                // make sure parsing is complete
                while (!taskCtx.SymbolTable.IsComplete)
                {
                  await Task.Delay(50);
                }

                // Only declarations whose URL has exactly four parts are considered. Their kind
                // must match the one searched: syncident type for syncident, conc kind for conc.
                // The first such declaration is then searched for in that task.
                RapidSymbolDataDeclaration sym2 = taskCtx.SymbolTable.GetSymbolsFromName(symbol.Name)
                  .OfType<RapidSymbolDataDeclaration>().Where(s => s.Url.Parts.Count == 4).Where(s => (dataSym.DataType == "syncident" && s.DataType == "syncident") || (dataSym.Kind == RapidSymbolDataDeclarationKind.conc && s.Kind == RapidSymbolDataDeclarationKind.conc)).FirstOrDefault();
                if (sym2 != null)
                {
                  await FindSymbolReferencesInControllerTask(conn, taskCtx, sym2, child.Name, action);
                }
              }
            }
          }
        }

        ResizeColumns();
      }
      finally
      {
        Cursor.Current = Cursors.Default;
      }
    }

    /// <summary>
    /// Lists the modules of the task and skips those flagged NoView. Each remaining module is
    /// opened from the controller, searched once its parse data is ready, and released in a finally
    /// block, even when the search throws. Hits are located as "task/module", which SelectItem
    /// later turns back into "/RAPID/task/module".
    /// </summary>
    private static async Task FindSymbolReferencesInControllerTask(RobControllerConnection conn, RapidTaskContext symbolCtx, RapidSymbol symbol, string taskName, Action<ITextSnapshot, IToken> action)
    {
      RobObjectInfo[] children = await conn.GetChildren(symbolCtx.TaskUrl);
      var modules = children.Select(obj => obj.Name);
      if (symbolCtx is IsolatedRapidTaskContext)
      {
        // Module names are compared ignoring case. For example, a local document for module
        // "MainModule" hides the controller module "MAINMODULE".
        modules = modules.Except(symbolCtx.GetCodeDocuments().Select(d => d.CurrentSnapshot.GetModuleName()), StringComparer.OrdinalIgnoreCase);
      }

      foreach (var moduleName in modules)
      {
        RobModuleAttributes att = await conn.Rapid.GetModuleAttributes(taskName, moduleName);
        if (!att.HasFlag(RobModuleAttributes.NoView))
        {
          var doc = await symbolCtx.OpenDocumentFromController(moduleName);
          try
          {
            // FindSymbolReferencesInDocument reads the document's AST and symbol map, so it must
            // not run until parsing is done.
            await doc.WaitForCurrentParseData();

            FindSymbolReferencesInDocument(conn, VmSearchResultItem.SourceType.ControllerMemory, doc, symbol, string.Format("{0}/{1}", taskName, moduleName), action);
          }
          finally
          {
            symbolCtx.ReleaseDocument(doc);
          }
        }
      }
    }

    /// <summary>
    /// Scans every identifier token of the snapshot and compares it to the symbol name, ignoring
    /// case. For each match it walks the AST nodes down to the token's offset. The URL of the last
    /// node that has an entry in the symbol map becomes the scope, and the task URL is used when no
    /// node has one. The name is then resolved from that scope, and the hit counts only when the
    /// resolved symbol's URL equals the searched symbol's URL. An identifier that resolves to
    /// another declaration with the same name is skipped.
    /// </summary>
    private static void FindSymbolReferencesInDocument(RobControllerConnection conn, VmSearchResultItem.SourceType sourceType, ICodeDocument doc, RapidSymbol symbol, string locationName, Action<ITextSnapshot, IToken> action)
    {
      var ctx = doc.RapidTaskContext();
      ITextSnapshot snapshot = doc.CurrentSnapshot;
      RapidParseData parseData = doc.ParseData as RapidParseData;

      ITextSnapshotReader r = snapshot.GetReader(0);
      while (!r.IsAtSnapshotEnd)
      {
        if (!r.GoToNextTokenWithId((int)RapidParser.Tokens.UnrestrictedIdentifier))
        {
          break;
        }

        // The last argument makes the comparison ignore case, so the token "REG1" matches the
        // symbol name "reg1".
        if (string.Compare(r.TokenText, symbol.Name, true) != 0)
        {
          continue;
        }

        var nodes = parseData.Ast.TraverseTo(r.Token.StartOffset);
        RapidUrl taskUrl = ctx.TaskUrl;
        string url = taskUrl;
        foreach (var node in nodes)
        {
          if (parseData.AstNodeToSymbolMap.ContainsKey(node))
          {
            url = parseData.AstNodeToSymbolMap[node].Url;
          }
        }

        // The scope is null only when a mapped symbol carries a null URL. Such tokens cannot be
        // resolved and are skipped.
        if (url == null)
        {
          continue;
        }

        // compare the symbol from symbol table
        RapidSymbol sym2 = ctx.SymbolTable.FindSymbolFromLocation(symbol.Name, url, null);
        // Both URLs are cast to string, so they are compared by their text rather than as objects.
        if (sym2 == null || (string)sym2.Url != (string)symbol.Url)
        {
          continue;
        }

        int line = snapshot.OffsetToPosition(r.Offset).Line + 1;
        var text = snapshot.Lines[line - 1].Text.Trim();

        if (action != null)
        {
          action(snapshot, r.Token);
        }

        AddResultItem(conn, sourceType, locationName, line, text);
      }
    }

    private static void ResizeColumns()
    {
    }

    /// <summary>
    /// Besides emptying the result list, this clears the unused-symbol marks in the data editor
    /// window. If a SearchResults window exists, it is made visible and activated.
    /// </summary>
    private static void ClearResults()
    {
      VmSearchResultSet.Instance.Items.Clear();
      RapidDataEditor.RapidDataEditorWindow.ClearUnusedSymbols();
      Window window = UIEnvironment.Windows["SearchResults"];
      if (window != null)
      {
        if (!window.Visible)
        {
          window.Visible = true;
        }

        Window.ActiveWindow = window;
      }
    }

    /// <summary>
    /// This method is async void, so no caller can observe its exceptions. Every failure, including
    /// failures to open the source, is caught and logged instead.
    /// </summary>
    public static async void SelectItem(VmSearchResultItem item)
    {
      try
      {
        TextEditorWindow window = null;
        switch (item.Source)
        {
          case VmSearchResultItem.SourceType.ControllerFile:
          {
            // get ControllerPath from Connection
            RobRetainedEnvironmentVars v = await item.Connection.GetRetained().EnvironmentVars;
            // The parent directory of the controller's Home path is combined with the stored
            // relative location, and separators become '/'. For example, Home "sys\HOME" with
            // Location "HOME\m.mod" gives "sys/HOME/m.mod".
            string controllerPath = Path.Combine(Path.GetDirectoryName(v.Home), item.Location).Replace(Path.DirectorySeparatorChar, '/');
            window = await RapidEditorPresenter.OpenFromControllerFileItem(item.Connection, controllerPath);
            break;
          }

          case VmSearchResultItem.SourceType.ControllerMemory:
          {
            // Controller-memory hits store "task/module", so prefixing "/RAPID/" gives the module
            // URL.
            window = await RapidEditorPresenter.OpenFromUrl(item.Connection, "/RAPID/" + item.Location, true);
            break;
          }

          case VmSearchResultItem.SourceType.LocalFile:
          {
            // Local hits ending in ".cfg" open in the configuration editor, and all other local
            // files open in the code editor.
            if (item.Location.EndsWith(".cfg", StringComparison.InvariantCultureIgnoreCase))
            {
              window = CfgTextEditorPresenter.Open(item.Location, false);
            }
            else
            {
              window = RapidEditorPresenter.OpenFromFile(item.Location, true);
            }

            break;
          }
        }

        if (window != null && window.SyntaxEditor != null)
        {
          RapidEditorPresenter.SetCaretPosition(window.SyntaxEditor, new TextPosition(item.Line - 1, 0));
        }
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }
    }

    /// <summary>
    /// Wraps one hit in a result item and appends it to the shared result set. Callers may already
    /// have trimmed the text, and trimming again leaves it unchanged.
    /// </summary>
    private static void AddResultItem(RobControllerConnection conn, VmSearchResultItem.SourceType sourceType, string location, int line, string text)
    {
      VmSearchResultItem item = new VmSearchResultItem
      {
        Connection = conn,
        Source = sourceType,
        Location = location,
        Line = line,
        Text = text.Trim(),
      };

      VmSearchResultSet.Instance.AddItem(item);
    }

    /// <summary>
    /// Collects the data declarations of the task, or of one module when fromModule is given, keyed
    /// by URL ignoring case. Every identifier in the task's documents is then resolved, and the
    /// declaration it resolves to is removed. Whatever remains is reported as unused and returned.
    /// Any exception is logged, and the list gathered so far is returned.
    /// </summary>
    public static async Task<IEnumerable<RapidSymbol>> FindUnusedReferences(RapidTaskContext ctx, string fromModule = null)
    {
      List<RapidSymbol> unusedSymbols = new List<RapidSymbol>();
      try
      {
        ClearResults();

        var symtable = ctx.SymbolTable;

        // get all the variables in the context specified
        var symbols = symtable.GetAllSymbols()
          .Where(s => s.ModuleDocumentId != null && s.Url.StartsWith(ctx.TaskUrl))
          .Where(s => fromModule == null || string.Equals(s.ModuleDocumentId, fromModule, StringComparison.OrdinalIgnoreCase))
          .OfType<RapidSymbolDataDeclaration>().ToDictionary(s => (string)s.Url, StringComparer.OrdinalIgnoreCase);

        // The name lookup ignores case and lets identifiers that cannot name any candidate be
        // skipped before the more costly AST walk.
        var nameToSymbol = symbols.Values.ToLookup(s => s.Name, StringComparer.OrdinalIgnoreCase);

        var docs = new List<ICodeDocument>();
        var taskName = ctx.TaskUrl.TaskName;
        RobControllerConnection conn = ctx.RobControllerConnection;
        // A connected, non-isolated context reads its modules from controller memory and skips
        // NoView modules. Otherwise the context's own code documents are used.
        if (conn != null && !(ctx is IsolatedRapidTaskContext))
        {
          RobObjectInfo[] children = await conn.GetChildren(ctx.TaskUrl);
          foreach (string moduleName in children.Select(obj => obj.Name))
          {
            RobModuleAttributes att = await conn.Rapid.GetModuleAttributes(taskName, moduleName);
            if (!att.HasFlag(RobModuleAttributes.NoView))
            {
              var doc = await ctx.OpenDocumentFromController(moduleName);
              docs.Add(doc);
            }
          }
        }
        else
        {
          docs = ctx.GetCodeDocuments().ToList();
        }

        // wait till parse is complete on all files
        while (docs.Any(d => d.ParseData == null))
        {
          await Task.Delay(100);
        }

        // remove symbols which are referenced
        foreach (var doc in docs)
        {
          RapidParseData parseData = (RapidParseData)doc.ParseData;
          ITextSnapshotReader r = doc.CurrentSnapshot.GetReader(0);
          while (!r.IsAtSnapshotEnd)
          {
            if (!r.GoToNextTokenWithId((int)RapidParser.Tokens.UnrestrictedIdentifier))
            {
              break;
            }

            string text = r.TokenText;
            if (nameToSymbol.Contains(text))
            {
              // traverse the ast nodes to the current position
              var nodes = parseData.Ast.TraverseTo(r.Token.StartOffset).ToArray();
              // A token whose innermost AST node is itself mapped to a symbol is not counted as a
              // use. Only other tokens go on to resolve their scope.
              if (!nodes.Any() || !parseData.AstNodeToSymbolMap.ContainsKey(nodes.Last()))
              {
                // find the symbol and compare with symbol table
                string url = ctx.TaskUrl;
                foreach (var node in nodes)
                {
                  if (parseData.AstNodeToSymbolMap.TryGetValue(node, out var sym))
                  {
                    url = sym.Url;
                  }
                }

                if (url != null)
                {
                  // Dictionary.Remove does nothing when the URL is absent. This covers resolved
                  // symbols that were never candidates, such as ones from other modules when
                  // fromModule is set.
                  var foundSym = symtable.FindSymbolFromLocation(text, url);
                  if (foundSym != null)
                  {
                    symbols.Remove(foundSym.Url);
                  }
                }
              }
            }
          }
        }

        // the remaining symbols are unused. add them to the list
        foreach (RapidSymbolDataDeclaration sym in symbols.Values.OrderBy(s => s.SourceLine).OrderBy(s => s.ModuleDocumentId))
        {
          // Symbols come in ordered by module id, and by source line within a module, because the
          // second OrderBy is stable and keeps the line order among equal ids.
          ICodeDocument doc = docs.FirstOrDefault(d => d.GetDocumentId() == sym.ModuleDocumentId);

          // Symbols with no loaded document, and those in the BASE module, are never reported.
          if (doc == null || doc.GetDocumentId().Equals("BASE", StringComparison.InvariantCultureIgnoreCase))
          {
            continue;
          }

          if (sym != null && sym.Url != null)
          {
            RapidUrl url = sym.Url;
            if (url.Url.Contains("/FOR#"))
            {
              continue;
            }
          }

          string loc;
          VmSearchResultItem.SourceType sourceType;
          // The location format matches the source type, which is what SelectItem needs to reopen
          // the module: a document id, a controller-relative path, or "task/module".
          if (conn == null)
          {
            loc = sym.ModuleDocumentId;
            sourceType = VmSearchResultItem.SourceType.LocalFile;
          }
          else if (ctx is IsolatedRapidTaskContext)
          {
            loc = RapidEditorPresenter.GetControllerFileRelativeName(conn, sym.ModuleDocumentId, null);
            sourceType = VmSearchResultItem.SourceType.ControllerFile;
          }
          else
          {
            loc = string.Format("{0}/{1}", taskName, sym.ModuleDocumentId);
            sourceType = VmSearchResultItem.SourceType.ControllerMemory;
          }

          // get the line from the AstNameNode of the symbol
          var parseData = (RapidParseData)doc.ParseData;
          // A symbol is reported, returned and marked in the data editor only when its URL has a
          // name node. The line is taken from that node's offset.
          if (parseData.SymbolUrlToAstNameNodeMap.TryGetValue(sym.Url, out var nameNode))
          {
            int line = doc.CurrentSnapshot.OffsetToPosition(nameNode.StartOffset.Value).Line + 1; // 1 based
            string text = doc != null ? doc.CurrentSnapshot.Lines[line - 1].Text.Trim() : string.Empty;
            AddResultItem(conn, sourceType, loc, line, text);
            unusedSymbols.Add(sym);
            RapidDataEditor.RapidDataEditorWindow.AddUnusedSymbol(sym);
          }
        }

        // Only the documents opened from controller memory are released. In the other branch the
        // documents were obtained from GetCodeDocuments.
        if (conn != null)
        {
          // controller modules (not isolated)
          if (!(ctx is IsolatedRapidTaskContext))
          {
            foreach (ICodeDocument doc in docs)
            {
              ctx.ReleaseDocument(doc);
            }
          }
        }

        ResizeColumns();
      }
      catch (Exception ex)
      {
        ApplicationLogger.LogException(ex);
      }

      return unusedSymbols;
    }

    /// <summary>
    /// When Document is set, only that document is searched. Its location and type follow the first
    /// flag found, in the order ControllerMemory, ControllerFile, LocalFile, and with none of these
    /// the method returns with no results. Otherwise controller memory is searched when flagged,
    /// followed by matching files under Location when that folder exists. Replacement only happens
    /// where a find has reported a hit.
    /// </summary>
    public static async Task FindOrReplaceText(RapidSearchSpec searchSpec)
    {
      // Replace mode depends only on ReplaceWith being non-null, so an empty ReplaceWith still
      // replaces, deleting each match.
      bool replace = searchSpec.ReplaceWith != null;
      ClearResults();

      if (searchSpec.Document != null)
      {
        // search current editor window
        string loc = searchSpec.Document.GetDocumentId();
        VmSearchResultItem.SourceType sourceType;

        if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.ControllerMemory))
        {
          loc = string.Format("{0}/{1}", searchSpec.Document.RapidTaskContext().TaskUrl.TaskName, loc);
          sourceType = VmSearchResultItem.SourceType.ControllerMemory;
        }
        else if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.ControllerFile))
        {
          loc = RapidEditorPresenter.GetControllerFileRelativeName(null, loc, searchSpec.Location);
          sourceType = VmSearchResultItem.SourceType.ControllerFile;
        }
        else if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.LocalFile))
        {
          sourceType = VmSearchResultItem.SourceType.LocalFile;
        }
        else
        {
          return;
        }

        bool found = FindTextInternal(searchSpec, sourceType, loc, searchSpec.Document.CurrentSnapshot);
        if (replace && found)
        {
          ReplaceTextInternal(searchSpec, searchSpec.Document);
        }

        return;
      }

      // Search all modules in controller memory
      if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.ControllerMemory))
      {
        try
        {
          RobControllerConnection conn = searchSpec.Connection;
          // A null TaskName means that every task under "/RAPID" is searched.
          var taskNames = new string[] { searchSpec.TaskName };
          if (taskNames[0] == null)
          {
            // get all tasks
            RobObjectInfo[] tasks = await conn.GetChildren("/RAPID");
            taskNames = tasks.Select(t => t.Name).ToArray();
          }

          foreach (var taskName in taskNames)
          {
            RobObjectInfo[] modules = await conn.GetChildren("/RAPID/" + taskName);
            foreach (var moduleObj in modules)
            {
              // BASE modules are skipped only when replacing. A plain find still searches them.
              if (replace && string.Equals(moduleObj.Name, "BASE", StringComparison.OrdinalIgnoreCase))
              {
                continue;
              }

              RobModuleAttributes att = await conn.Rapid.GetModuleAttributes(taskName, moduleObj.Name);
              if (!att.HasFlag(RobModuleAttributes.NoView))
              {
                // first search text to see if there is a match
                RobPos result = await conn.Rapid.SearchText(taskName, moduleObj.Name, new RobPos(1, 1), searchSpec.Text);

                // if match is found, load module text to check with search spec
                // if replace selected load module in Editor window and replace
                if (result.Column > 0 && result.Line > 0)
                {
                  string loc = string.Format("{0}/{1}", taskName, moduleObj.Name);
                  string text = await conn.Rapid.GetModuleText(taskName, moduleObj.Name);
                  var doc = new CodeDocument();
                  doc.SetText(text);
                  bool found = FindTextInternal(searchSpec, VmSearchResultItem.SourceType.ControllerMemory, loc, doc.CurrentSnapshot);
                  if (replace && found)
                  {
                    // The replacement is made in an editor window opened on the module's URL, not
                    // in the local copy, which is discarded.
                    TextEditorWindow vm = await RapidEditorPresenter.OpenFromUrl(searchSpec.Connection, string.Format("/RAPID/{0}/{1}", taskName, moduleObj.Name), true);
                    if (vm != null)
                    {
                      ReplaceTextInternal(searchSpec, vm.SyntaxEditor.Document);
                    }
                  }
                }
              }
            }
          }
        }
        catch (RobApiException ex)
        {
          // Only controller API errors are caught and logged here. Any other exception leaves the
          // method.
          RobApiLogger.LogRobApiException(null, searchSpec.Connection.ControllerInfo.Type, ex);
        }
      }

      // Check folder and all subfolders for files matching the search spec
      if (Directory.Exists(searchSpec.Location))
      {
        // just search for files in location of certain type
        string[] searchPatterns = new string[] { "*.mod", "*.sys", "*.prg" };
        // Each file pattern is enumerated separately, recursing into subfolders through
        // EnumerateFiles.
        foreach (string pattern in searchPatterns)
        {
          IEnumerable<string> fileNames = EnumerateFiles(searchSpec.Location, pattern, SearchOption.AllDirectories);
          foreach (string fileName in fileNames)
          {
            // have to ignore any permission exceptions.
            try
            {
              // A file that cannot be read for lack of permission is skipped silently. Other
              // errors are logged, and the loop moves on to the next file.
              using (StreamReader tr = new StreamReader(fileName))
              {
                string text = await tr.ReadToEndAsync();
                var doc = new CodeDocument();
                doc.SetText(text);
                string loc;
                VmSearchResultItem.SourceType sourceType;
                if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.ControllerFile))
                {
                  // In controller-file mode the location is stored relative to the search folder,
                  // which SelectItem later combines with the controller's home directory.
                  loc = RapidEditorPresenter.GetControllerFileRelativeName(null, fileName, searchSpec.Location);
                  sourceType = VmSearchResultItem.SourceType.ControllerFile;
                }
                else
                {
                  loc = fileName;
                  sourceType = VmSearchResultItem.SourceType.LocalFile;
                }

                bool found = FindTextInternal(searchSpec, sourceType, loc, doc.CurrentSnapshot);
                if (replace && found)
                {
                  TextEditorWindow vm;
                  if (searchSpec.SourceTypes.HasFlag(RapidSearchSpec.SearchSourceType.ControllerFile))
                  {
                    vm = await RapidEditorPresenter.OpenFromControllerFileItem(searchSpec.Connection, fileName);
                  }
                  else
                  {
                    vm = RapidEditorPresenter.OpenFromFile(fileName, true);
                  }

                  ReplaceTextInternal(searchSpec, vm.SyntaxEditor.Document);
                }
              }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
              ApplicationLogger.LogException(ex);
            }
          }
        }
      }

      ResizeColumns();
    }

    /// <summary>
    /// Builds the editor options from the search spec. When whole word is requested and there is
    /// text, the text is escaped and wrapped in word boundaries, and the provider switches to
    /// regular expressions. MatchCase still applies. For example, "a.b" becomes \ba\.b\b, so "xa.b"
    /// does not match.
    /// </summary>
    private static EditorSearchOptions CreateEditorSearchOptions(RapidSearchSpec searchSpec)
    {
      EditorSearchOptions options = new EditorSearchOptions();
      options.FindText = searchSpec.Text;
      options.PatternProvider = SearchPatternProviders.Normal;
      options.MatchCase = searchSpec.MatchCase;
      options.MatchWholeWord = searchSpec.WholeWord;
      options.ReplaceText = searchSpec.ReplaceWith;

      if (options.FindText != null && searchSpec.WholeWord)
      {
        options.FindText = @"\b" + Regex.Escape(options.FindText) + @"\b";
        options.PatternProvider = SearchPatternProviders.RegularExpression;
      }

      return options;
    }

    /// <summary>
    /// Null or empty search text gives false and adds nothing. When SearchRanges is set, each range
    /// is searched on its own. Each match adds one item with the one-based line of the match start
    /// and that line's text, so a line with two matches produces two items. The method returns true
    /// if anything matched.
    /// </summary>
    private static bool FindTextInternal(RapidSearchSpec searchSpec, VmSearchResultItem.SourceType sourceType, string loc, ITextSnapshot snapshot)
    {
      if (string.IsNullOrEmpty(searchSpec.Text))
      {
        return false;
      }

      EditorSearchOptions options = CreateEditorSearchOptions(searchSpec);
      bool match = false;
      if (searchSpec.SearchRanges != null)
      {
        foreach (var range in searchSpec.SearchRanges)
        {
          var result = snapshot.FindAll(options, range);
          foreach (var item in result.Results)
          {
            AddResultItem(searchSpec.Connection, sourceType, loc, item.FindSnapshotRange.StartLine.Index + 1, item.FindSnapshotRange.StartLine.Text);
            match = true;
          }
        }
      }
      else
      {
        var result = snapshot.FindAll(options);
        foreach (var item in result.Results)
        {
          AddResultItem(searchSpec.Connection, sourceType, loc, item.FindSnapshotRange.StartLine.Index + 1, item.FindSnapshotRange.StartLine.Text);
          match = true;
        }
      }

      return match;
    }

    /// <summary>
    /// A read-only document is not changed. An error naming its module is logged instead. Otherwise
    /// all matches are replaced, limited to SearchRanges when they are set, using the same options
    /// as the find.
    /// </summary>
    private static void ReplaceTextInternal(RapidSearchSpec searchSpec, ITextDocument doc)
    {
      if (doc.IsReadOnly)
      {
        var message = string.Format(Resource.ModuleReadOnly, doc.GetControllerModuleName());
        DRAVEVIO.Robotics.RobotStudio.Logger.AddMessage(new DRAVEVIO.Robotics.RobotStudio.LogMessage(message, DRAVEVIO.Robotics.RobotStudio.LogMessageSeverity.Error));
        return;
      }

      EditorSearchOptions options = CreateEditorSearchOptions(searchSpec);
      if (searchSpec.SearchRanges != null)
      {
        doc.ReplaceAll(options, searchSpec.SearchRanges);
      }
      else
      {
        doc.ReplaceAll(options);
      }
    }

    /// <summary>
    /// EnumerateFiles is robust against unauthorized access exceptions.
    /// Recursive implentation of EnumerateFiles which ignores unauthorized access exceptions.
    /// </summary>
    /// <param name="path">path</param>
    /// <param name="searchPattern">search pattern</param>
    /// <param name="searchOpt">search options</param>
    /// <returns>Collection of files found</returns>
    public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, SearchOption searchOpt)
    {
      try
      {
        // With AllDirectories, the results of each subfolder, found recursively, come before the
        // files of the folder itself.
        var subdirs = Enumerable.Empty<string>();

        if (searchOpt == SearchOption.AllDirectories)
        {
          subdirs = Directory.EnumerateDirectories(path)
                        .SelectMany(x => EnumerateFiles(x, searchPattern, searchOpt));
        }

        return subdirs.Concat(Directory.EnumerateFiles(path, searchPattern));
      }
      catch (UnauthorizedAccessException)
      {
        // If the folder's entries cannot be listed for lack of permission, this folder yields no
        // files, and the search of its sibling folders goes on.
        return Enumerable.Empty<string>();
      }
    }
  }
}
