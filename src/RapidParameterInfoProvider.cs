/*
 * Drives the parameter-info popup for RAPID routine calls. ArgumentInfoContext.Create scans tokens
 * backwards from the caret to find the called routine and the argument the caret is in.
 * RequestSession anchors a session at the end of that routine's name, with
 * RapidParameterContentProvider rendering the context as HTML. Typing a space, comma, backslash or
 * opening parenthesis requests a session. Each selection change then refreshes, reopens or closes
 * that session.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using System;
using System.Linq;

using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Lexing;
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid
{
	internal class RapidParameterInfoProvider : ParameterInfoProviderBase, IEditorDocumentTextChangeEventSink, IEditorViewSelectionChangeEventSink
	{
		/// <summary>
		/// Returns false when the caret is not inside a recognisable call. Otherwise the session
		/// range is empty at the end of the routine name, and NotifySelectionChanged compares
		/// against it later.
		/// </summary>
		public override Boolean RequestSession(IEditorView view)
		{
			ArgumentInfoContext ctx = ArgumentInfoContext.Create(view);
			if (ctx == null)
			{
				return false;
			}

			ParameterInfoSession session = new ParameterInfoSession();
			session.Items.Add(new SignatureItem(new RapidParameterContentProvider(ctx)));
			session.Open(view, new TextRange(ctx.Offset));
			return true;
		}


		public void NotifySelectionChanged(IEditorView view, EditorViewSelectionEventArgs e)
		{
			try
			{
				var piSession = view.SyntaxEditor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo] as IParameterInfoSession;
				if (piSession != null && piSession.IsOpen && (view == piSession.View))
				{
					bool refresh = false;
					ArgumentInfoContext ctx = ArgumentInfoContext.Create(view);
					if (ctx != null)
					{
						// The same start offset means the same call, so the session stays open and
						// only its content provider gets fresh argument indices.
						if (ctx.Offset == piSession.SnapshotRange.StartOffset)
						{
							((RapidParameterContentProvider)piSession.Items[0].ContentProvider).ArgContext = ctx;
							piSession.Refresh();
							return;
						}
						else
						{
							// Different invocation, should close session down and reopen.
							refresh = true;
						}
					}

					// Reached when no call is found or the call has changed. Only in the second
					// case is the session reopened.
					piSession.Close(true);

					if (refresh)
						this.RequestSession(view);


				}
			}
			catch (Exception ex)
			{
				ApplicationLogger.LogException(ex, false);
			}
		}


		public void NotifyDocumentTextChanged(SyntaxEditor editor, EditorSnapshotChangedEventArgs e)
		{
			// Only a typed string equal to one of these four opens a session.
			if (e.TypedText == " " || e.TypedText == "," || e.TypedText == "\\" || e.TypedText == "(")
				this.RequestSession(editor.ActiveView);
		}

		public void NotifyDocumentTextChanging(SyntaxEditor editor, EditorSnapshotChangingEventArgs e)
		{
		}
	}


	internal class ArgumentInfoContext
	{
		/// <summary>
		/// Returns null at the first failing step. The steps check for a document, task context and
		/// symbol table, routine scope, the caret on a procedure's own name, lexer errors,
		/// unmatched groups, the 300-character limit, the declaration line, and trap routines.
		/// </summary>
		public static ArgumentInfoContext Create(IEditorView view)
		{
			var doc = view.CurrentSnapshot.Document as ICodeDocument;
			if (doc == null)
				return null;

			var tctx = doc.RapidTaskContext();
			if (tctx == null)
				return null;

			var table = tctx.SymbolTable;
			if (table == null)
				return null;

			var loc = RapidCodeContext.Create(view.Selection.EndSnapshotOffset);
			if (loc == null)
				return null;

			if ((loc.Scope & RapidCodeContextScope.Routine) == 0)
				return null;

			ITextSnapshotReader rd = view.GetReader();

			if (!rd.IsAtTokenStart)
				rd.GoToCurrentTokenStart();

			// Stop scanning for invocation context 300 chars backwards in task.
			int minOffs = System.Math.Max(0, rd.Offset - 300);

			// Stop searching if we reach the routine symbol declaration, this implies we're parsing the parem list or routine name in a routine declaration.
			RapidSymbolRoutine funcSymbol;
			if (loc.Symbol is RapidSymbolProcedure)
			{
				if (String.Equals(loc.Symbol.Name, loc.TokenText, StringComparison.OrdinalIgnoreCase))
					return null;
			}

			// Scanning backwards, reqIdx counts commas before the routine name, and optIdx counts
			// backslashes met before any counted comma. previousToken is the last significant
			// token read, which is the one that follows in the document. Example, if only Foo
			// names a routine: in Foo a, b \X the backslash gives optIdx 1, the comma gives reqIdx
			// 1, and Foo ends the scan.
			Int32 reqIdx = 0;
			Int32 optIdx = 0;
			int previousToken = -1;

			IToken token = rd.ReadTokenReverse();

			while (token != null)
			{
				// Abort if we move outside reasonable search range back in document.
				if (rd.Offset <= minOffs)
					return null;

				switch (token.Id)
				{
					case RapidLexicalTokenId.OpBracketClose:

						// Bracketed groups are skipped whole, so commas and backslashes inside
						// them are not counted.
						if (!FindMatchingBrace(rd, RapidLexicalTokenId.OpBracketOpen, RapidLexicalTokenId.OpBracketClose, minOffs))
							return null;
						previousToken = rd.Token.Id;
						break;

					case RapidLexicalTokenId.OpParenthesesClose:

						if (!FindMatchingBrace(rd, RapidLexicalTokenId.OpParenthesesOpen, RapidLexicalTokenId.OpParenthesesClose, minOffs))
							return null;
						previousToken = rd.Token.Id;
						break;

					case RapidLexicalTokenId.OpBraceClose:

						if (!FindMatchingBrace(rd, RapidLexicalTokenId.OpBraceOpen, RapidLexicalTokenId.OpBraceClose, minOffs))
							return null;

						// An identifier in front of the index belongs to it.
						rd.SkipWhitespaceBackwards();
						IToken idx = rd.PeekTokenReverse();
						if (idx != null && idx.Id == RapidLexicalTokenId.IdKeyword)
						{
							// Consume the identifier as well
							rd.ReadTokenReverse();

						}
						previousToken = -1;
						break;

					case RapidLexicalTokenId.OpComma:
						// A comma followed by a backslash introduces an optional argument and is
						// not counted as a required separator.
						if (previousToken != RapidLexicalTokenId.OpBackslash)
							reqIdx++; // Found a comma before we found function name.
						break;

					case RapidLexicalTokenId.OpBackslash:

						if (reqIdx == 0)
							optIdx++;

						break;

					case RapidLexicalTokenId.Error:
						
						// Found an error, abort!
						return null;

					case RapidLexicalTokenId.IdKeyword:
						
						// Check whether the identifier names a routine.
						funcSymbol = table.FindSymbolFromLocation(rd.TokenText, loc.ScopeUrl) as RapidSymbolRoutine;
						if (funcSymbol != null)
						{
							// Push and Pop restore the reader after peeking at the preceding
							// non-whitespace token. A backslash there makes the identifier an
							// optional argument name, so scanning goes on.
							rd.BufferReader.Push();
							rd.GoToPreviousToken();
							while (rd.Token.Id == RapidLexicalTokenId.Whitespace)
								rd.GoToPreviousToken();

							bool argumentName = rd.Token.Id == RapidLexicalTokenId.OpBackslash;

							rd.BufferReader.Pop();

							if (argumentName == false)
							{
								// On the routine's own declaration line.
								if (funcSymbol.ModuleDocumentId == loc.ModuleId && funcSymbol.SourceLine == rd.SnapshotLine.Index)
									return null;

								// A leading optional argument does not count as a required one.
								if (previousToken == RapidLexicalTokenId.OpBackslash)
									reqIdx--;

								if (funcSymbol is RapidSymbolTrap)
									return null;

								// OptArgumentIndex is stored as optIdx minus one, so -1 means no
								// backslash was counted.
								return new ArgumentInfoContext
								{
									ReqArgumentIndex = reqIdx,
									OptArgumentIndex = optIdx - 1,
									RoutineSymbol = funcSymbol,
									Offset = rd.Token.EndOffset,
									MetaDataInstruction = tctx.MetaData?.GetInstruction(funcSymbol.Name)
								};
							}
						}
						break;
					default:
						break;

				}

				if (token.Id != RapidLexicalTokenId.Whitespace && token.Id != RapidLexicalTokenId.Comment && token.Id != RapidLexicalTokenId.OpBraceOpen)
					previousToken = token.Id;

				token = rd.ReadTokenReverse();

			}

			return null;
		}


		/// <summary>
		/// Keeps a nesting level that starts at 1 for the closing token already read. Reaching 0
		/// leaves the reader on the matching opening token. It fails on running out of tokens, on
		/// passing minOffs, or on an error token.
		/// </summary>
		private static Boolean FindMatchingBrace(ITextSnapshotReader reader, Int32 openId, Int32 closeId, Int32 minOffs)
		{
			// Find matching brace.
			Int32 lvl = 1;

			while (lvl > 0)
			{
				reader.ReadTokenReverse();
				if (reader.Token == null || reader.Offset <= minOffs)
					return false;

                if (reader.Token.Id == openId)
                {
                    lvl--;
                }
                else if (reader.Token.Id == closeId)
                {
                    lvl++;

                }
                else if (reader.Token.Id == RapidLexicalTokenId.Error)
                {
                    return false;

                }

            }
			return true;
		}

		/// <summary>
		/// Computed lazily and cached. Groups are visited in ParameterNum order of first
		/// appearance. A required non-switch group takes a required index while req is 0 or more.
		/// Any other group takes an optional index only once req is below 0. The last group taken
		/// wins. Example: groups 1 and 2 required, 3 optional, Req 1 and Opt -1 give 1, then 2, so
		/// the result is 2.
		/// </summary>
		public Int32 ParameterNumber
		{
			get
			{
				if (_parameterNum == 0)
				{
					var opt = OptArgumentIndex;
					var req = ReqArgumentIndex;

					var grp = RoutineSymbol.Parameters.GroupBy(p => p.ParameterNum);
					foreach (var g in grp)
					{
						var p = g.First();
						if (p.Required == true && p.DataType != "switch")
						{
							if (req >= 0)
							{
								_parameterNum = p.ParameterNum;
								req--;
							}
						}
						else
						{
							if (req < 0 && opt >= 0)
							{
								_parameterNum = p.ParameterNum;
								opt--;
							}
						}
					}
				}

				return _parameterNum;
			}
		}

		/// <summary>
		/// Holds the parameters that share ParameterNumber. If the first of them is optional, the
		/// following numbers are appended while they exist and are optional. Cached after the first
		/// read.
		/// </summary>
		public IList<RapidSymbolParameter> CurrentParameters
		{
			get
			{
				if (_currentParameters == null)
				{
					_currentParameters = RoutineSymbol.Parameters.Where(p => p.ParameterNum == ParameterNumber).ToList();

					// Look forward, see if we have more parameters with same number.
					if (_currentParameters.Count > 0 && _currentParameters[0].Required == false)
					{
						for (Int32 i = ParameterNumber + 1; ; i++)
						{
							var sel = RoutineSymbol.Parameters.Where(p => p.ParameterNum == i).ToList();
							if (sel.Count == 0 || sel[0].Required == true)
								break;

							_currentParameters.AddRange(sel);
						}
					}
				}
				return _currentParameters;
			}
		}


		public RapidSymbolRoutine RoutineSymbol;
		private Int32 ReqArgumentIndex;
		private Int32 OptArgumentIndex = -1;
		public Int32 Offset;

		public RapidMetaDataInstruction MetaDataInstruction;

		private Int32 _parameterNum = 0;
		private List<RapidSymbolParameter> _currentParameters;


	}

	internal class RapidParameterContentProvider : IParameterizedContentProvider
	{

		public RapidParameterContentProvider(ArgumentInfoContext ctx)
		{
			this.ArgContext = ctx;
		}

		/// <summary>
		/// The index always comes from the current context, and setting it throws.
		/// </summary>
		public int? ParameterIndex
		{
			get
			{
				return ArgContext.ParameterNumber;
			}
			set
			{
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// NotifySelectionChanged replaces this when the caret moves within the same call.
		/// </summary>
		public ArgumentInfoContext ArgContext { get; set; }

		public Object GetContent()
		{           
			// After the symbol's HTML, a line is appended for each current parameter whose
			// metadata argument has non-empty limits text.
			var tooltip = RapidStringBuilder.FormatSymbolHtml(ArgContext.RoutineSymbol, ArgContext.ParameterNumber);

			if (ArgContext.MetaDataInstruction != null)
			{
				foreach (var parameter in ArgContext.CurrentParameters)
				{
					var argument = ArgContext.MetaDataInstruction.GetArgument(parameter.Name);
					if (argument != null)
					{
						var limits = argument.LimitsText;
						if(limits != String.Empty)
							tooltip += "\n" + parameter.Name + ": " + limits.Trim();
					}
				}
			}
			return new HtmlContentProvider(tooltip).GetContent();
		}
	}
}
