/*
 * Supplies hover tooltips for RAPID code in the editor. GetContext wraps the hovered offset in a
 * RapidCodeContext. RequestSession declines while a command bar popup or a parameter-info tip in
 * the same view is open. Otherwise it builds HTML for an identifier's symbol or for a named
 * element and opens the session over the context's text range. For data declarations,
 * AddSymbolValueToSession then reads the live value from a connected controller and replaces the
 * already open tip's content. The raw HTML is kept in the TextBlock's Tag so that later step can
 * extend it.
 */
using DRAVEVIO.Robotics.RobotStudio.Diagnostics;
using DRAVEVIOInternal.EnvironmentAPI.Setup;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.Collections.Generic;
using System.Linq;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Utility;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using System.Windows.Controls;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace RobotStudio.UI.Rapid
{
    internal class RapidQuickInfoProvider : ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation.QuickInfoProviderBase
    {

        /// <summary>
        /// Data types whose value is read from the IO signal path instead of the symbol's own URL;
        /// matched by exact string equality.
        /// </summary>
        private static string[] _signalTypes = new string[]
        {
                "signaldi",
                "signaldo",
                "signalai",
                "signalao",
                "signalgi",
                "signalgo"
        };
        /// <summary>
        /// Returned by ContextTypes to tell the base class which context type this provider works
        /// with.
        /// </summary>
        private static IEnumerable<Type> _ctxTypes = new Type[] { typeof(RapidCodeContext) };

        /// <summary>
        /// The orderings place this provider before the collapsed-region and squiggle quick info
        /// providers.
        /// </summary>
        public RapidQuickInfoProvider()
          : base("RapidQuickInfo", new Ordering("CollapsedRegion", OrderPlacement.Before), new Ordering("SquiggleTag", OrderPlacement.Before))
        {
        }

        protected override IEnumerable<Type> ContextTypes
        {
            get
            {
                return _ctxTypes;
            }
        }

        public override object GetContext(IEditorView view, int offset)
        {
            return RapidCodeContext.Create(new TextSnapshotOffset(view.CurrentSnapshot, offset));
        }

        protected override bool RequestSession(IEditorView view, object context)
        {
            if (CommandBarManager.IsPopupVisible())
                return false;

            // Check if there is a param info tooltip already visible in this view
            IParameterInfoSession paramInfoSession = view.SyntaxEditor.IntelliPrompt.Sessions[IntelliPromptSessionTypes.ParameterInfo] as IParameterInfoSession;
            // Only a parameter-info tip open in this same view suppresses quick info.
            if (paramInfoSession != null && paramInfoSession.IsOpen && paramInfoSession.View == view)
                return false;

            RapidCodeContext ctx = context as RapidCodeContext;
            if (ctx == null)
                return false;

            var quickInfoSession = new QuickInfoSession();
            quickInfoSession.Context = context;
            quickInfoSession.MaxWidth = 800;

            // An identifier with no resolved symbol, or one FormatSymbolHtml cannot format, yields
            // no tip at all.
            if (ctx.Token.Id == RapidTokenId.Identifier)
            {
                // Regular symbols
                string s = ctx.Symbol != null ? RapidStringBuilder.FormatSymbolHtml(ctx.Symbol) : null;
                if (s != null)
                {
                    string modDocId = ctx.Symbol.ModuleDocumentId;
                    // Symbols with no module id or from "#SYS" get neither module nor line
                    // details.
                    if (modDocId != null && modDocId != "#SYS")
                    {
                        // The module name is added only when it differs, ignoring case, from the
                        // document being edited.
                        if (modDocId.ToUpperInvariant() != view.SyntaxEditor.Document.GetDocumentId().ToUpperInvariant())
                        {
                            s += "\n<span style=\"color: black;\">";
                            s += string.Format(Resource.QuickInfoModule, modDocId);
                            s += "</span>";
                        }
                        // Add line number info if line number is specified.
                        if (ctx.Symbol.SourceLine > 0)
                        {
                            s += "\n<span style=\"color: black;\">";
                            // SourceLine is shown one higher, so 41 appears as 42; a value of 0 is
                            // skipped by the check above.
                            s += string.Format(Resource.QuickInfoLine, ctx.Symbol.SourceLine + 1);
                            s += "</span>";
                        }
                    }

                    // The content is expected to be a TextBlock; its Tag keeps the HTML source so
                    // the value lookup can append to it.
                    quickInfoSession.Content = new HtmlContentProvider(s).GetContent();
                    (quickInfoSession.Content as TextBlock).Tag = s;
                    // This async void call is not awaited, so the tip opens at once and the value,
                    // if any, is added later.
                    AddSymbolValueToSession(view, quickInfoSession);
                }
                else
                {
                    return false;
                }
            }
            else if (!string.IsNullOrEmpty(ctx.ElementName))
            {
                // Non-identifier tokens with an element name show that name directly as the HTML
                // content.
                quickInfoSession.Content = new HtmlContentProvider(ctx.ElementName).GetContent();
            }

            // With neither a symbol nor an element name there is no content, and no session is
            // opened.
            if (quickInfoSession.Content != null)
            {
                quickInfoSession.Open(view, ctx.TextRange);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns quietly unless the symbol is a data declaration and the document's task has a
        /// connected controller; errors during lookup are logged instead of escaping the async void
        /// method.
        /// </summary>
        private async void AddSymbolValueToSession(IEditorView view, QuickInfoSession session)
        {
            RapidCodeContext ctx = session.Context as RapidCodeContext;
            if (ctx == null)
            {
                return;
            }
            RapidSymbolDataDeclaration ddSym = ctx.Symbol as RapidSymbolDataDeclaration;
            if (ddSym == null)
            {
                return;
            }
            RapidTaskContext taskCtx = view.SyntaxEditor.Document.RapidTaskContext();
            if (taskCtx == null || taskCtx.RobControllerConnection == null || !taskCtx.RobControllerConnection.IsConnected)
            {
                return;
            }

            try
            {
                string url = (string)ddSym.Url;
                string extra = null;
                // Signals are read under the IO signal path using the symbol name, and their label
                // from the retained IO configuration is kept as extra text.
                if (_signalTypes.Contains(ddSym.DataType))
                {
                    url = "/IOSYSTEM/IOSIGNALS/" + ddSym.Name;
                    var retained = await taskCtx.RobControllerConnection.GetRetained().IOConfiguration;
                    var retSig = retained.GetSignal(ddSym.Name);
                    if (retSig != null)
                    {
                        extra = retSig.Label;
                    }
                }
                // A null value leaves the open tip unchanged.
                var value = await taskCtx.RobControllerConnection.RobData.TryGetValue(url);
                if (value != null)
                {
                    // The HTML is read from the current content's Tag, because the content object
                    // is replaced below.
                    string html = (string)((TextBlock)session.Content).Tag;
                    if (!string.IsNullOrWhiteSpace(extra))
                    {
                        // The signal label is placed in gray above the symbol description.
                        html = $"<span style=\"color: gray;\">{extra}</span>\n{html}";
                    }
                    html += "\n<span style=\"color: black;\">";
                    html += string.Format(Resource.QuickInfoValue, value);
                    html += "</span>";
                    // Rebuilding the content and resetting the Tag keeps the stored HTML in step
                    // with what is shown.
                    session.Content = new HtmlContentProvider(html).GetContent();
                    (session.Content as TextBlock).Tag = html;
                }
            }
            catch (Exception ex)
            {
                ApplicationLogger.LogExceptionOnce(ex, false);
            }
        }
    }
}
