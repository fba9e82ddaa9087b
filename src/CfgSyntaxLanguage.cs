/*
 * Defines the CFG syntax language for the editor. The constructor first registers a colour style
 * for each classification type from CfgClassificationTypeProvider. It then registers the lexing,
 * tagging, parsing and error services. Last come the editing services: a "#" line commenter, the
 * parse-driven outliner and quick info for collapsed regions.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Highlighting.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using System;
using System.Windows.Media;
using ActiproSoftware.Text.Lexing.Implementation;

namespace RobotStudio.UI.Rapid
{
    #region CfgSyntaxLanguage class

    /// <summary>
    /// Represents an implementation of the CFG language.
    /// </summary>
    internal class CfgSyntaxLanguage : SyntaxLanguage
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the CfgSyntaxLanguage class.
        /// </summary>
        public CfgSyntaxLanguage() : base("CfgLanguage")
        {
            // Styles are registered before the taggers so that every classification returned by
            // CfgTokenTagger has a brush to map to.
            this.InitHighlighting();

            // The lexer emits the CfgTokenType ids that both the grammar terminals and
            // CfgTokenTagger switch on.
            this.RegisterService<ILexer>(new CfgLexer());
            this.RegisterService<CfgTokenTaggerProvider>(new CfgTokenTaggerProvider());
            this.RegisterService<CodeDocumentTaggerProvider<CfgTypeTagger>>(new CodeDocumentTaggerProvider<CfgTypeTagger>());
            // CfgOutliner builds outlining only when the document's parse data is ILLParseData.
            this.RegisterService<IParser>(new CfgParser());
            // Parse errors become squiggle tags, and the squiggle quick-info provider shows their
            // messages on hover.
            this.RegisterService<CodeDocumentTaggerProvider<ParseErrorTagger>>(new CodeDocumentTaggerProvider<ParseErrorTagger>(typeof(ParseErrorTagger)));
            this.RegisterService<SquiggleTagQuickInfoProvider>(new SquiggleTagQuickInfoProvider());

            // Register language services related to editing/viewing
            this.RegisterLineCommenter(new LineBasedLineCommenter { StartDelimiter = "#" });
            this.RegisterService<IOutliner>(new CfgOutliner());
            this.RegisterService<CollapsedRegionQuickInfoProvider>(new CollapsedRegionQuickInfoProvider());
        }
        private void InitHighlighting()
        {
            // The ambient registry is process-wide, so these styles apply to every editor that
            // uses these classification types.
            IHighlightingStyleRegistry styleRegistry = AmbientHighlightingStyleRegistry.Instance;

            // Alpha 255 makes every brush opaque; default text is black.
            HighlightingStyle style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)));
            styleRegistry.Register(CfgClassificationTypeProvider.Default, style);

            style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 128, 0)));
            styleRegistry.Register(CfgClassificationTypeProvider.Comment, style);

            // This is the only style given a second brush, a pale yellow background that makes
            // migration comments stand out.
            style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 96, 0)), new SolidColorBrush(Color.FromArgb(255, 255, 255, 096)));
            styleRegistry.Register(CfgClassificationTypeProvider.MigrationComment, style);

            style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 0, 0, 200)));
            styleRegistry.Register(CfgClassificationTypeProvider.Type, style);

            style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 70, 90, 110)));
            styleRegistry.Register(CfgClassificationTypeProvider.Attrib, style);

            style = new HighlightingStyle(new SolidColorBrush(Color.FromArgb(255, 128, 0, 0)));
            styleRegistry.Register(CfgClassificationTypeProvider.StringLiteral, style);

        }

        #endregion
    }

    #endregion
}
