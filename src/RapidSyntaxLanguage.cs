/*
 * Defines the RAPID language for the syntax editor. It always registers the lexer, the token
 * tagger and the parser. Unless minimal is set, it also registers the editing services: error
 * squiggles, outlining, indentation, quick info, "!" line comments, formatting, completion,
 * parameter info, structure matching, matching-token and word highlighting, the indicator margin
 * and semantic tagging. The inMemory services for indicators and persistent-data display are added
 * only when minimal is false.
 */
using RobotStudio.Services.Rapid.Language;
using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Lexing;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Tagging.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Adornments.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt.Implementation;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace RobotStudio.UI.Rapid
{
    public class RapidSyntaxLanguage : SyntaxLanguage
    {
        public RapidSyntaxLanguage(bool minimal = false, bool inMemory = false)
          : base("RAPID")
        {
            // Highlighting is loaded before any service is registered.
            RapidHighlighting.Load();

            this.RegisterService<ILexer>(new RapidLexer());
            this.RegisterService<RapidTokenTaggerProvider>(new RapidTokenTaggerProvider());
            this.RegisterService<IParser>(new RapidParser());

            // With minimal set, only the three services above exist, so there are no tooltips,
            // outlining or IntelliPrompt.
            if (!minimal)
            {
                // Error Tagger (red squiggles)
                this.RegisterService<CodeDocumentTaggerProvider<ParseErrorTagger>>(new CodeDocumentTaggerProvider<ParseErrorTagger>(typeof(ParseErrorTagger)));

                // The squiggle quick info provider is registered here because
                // RapidQuickInfoProvider orders itself before it.
                this.RegisterService(new SquiggleTagQuickInfoProvider());

                this.RegisterService<IOutliner>(new RapidOutliner());

                // RapidQuickInfoProvider also orders itself before this collapsed-region provider.
                this.RegisterService(new CollapsedRegionQuickInfoProvider());


                this.RegisterIndentProvider(new RapidIndentProvider());

                // QuickInfo
                this.RegisterService(new RapidQuickInfoProvider());

                // Commenting
                this.RegisterLineCommenter(new LineBasedLineCommenter() { StartDelimiter = "!" });

                // Code Formatting
                var formatter = new RapidTextFormatter();
                // The formatter is registered as a text formatter for code formatting in this
                // language.
                this.RegisterTextFormatter(formatter);

                // IntelliPrompt
                this.RegisterService(new RapidCompletionProvider());
                // RapidQuickInfoProvider checks for an open parameter-info session and stays
                // hidden while one is open in the same view.
                this.RegisterService<IParameterInfoProvider>(new RapidParameterInfoProvider());

                // Structure Matching (highlight control structures)
                this.RegisterStructureMatcher(new RapidStructureMatcher());

                this.RegisterService<TextViewTaggerProvider<RapidMatchingTokenTagger>>(new TextViewTaggerProvider<RapidMatchingTokenTagger>(typeof(RapidMatchingTokenTagger)));
                this.RegisterService<TextViewTaggerProvider<WordHighlightTagger>>(new TextViewTaggerProvider<WordHighlightTagger>(typeof(WordHighlightTagger)));

                // inMemory has an effect only together with a non-minimal language, because this
                // block sits inside the one above.
                if (inMemory)
                {
                    // Show TASK / PERM items in IntelliPrompt.
                    this.RegisterService<IRapidIndicatorProvider>(new RapidIndicatorProvider());

                    // The persistent-data adornment manager is registered next to the tagger
                    // below, which shows PERS changes.
                    this.RegisterService<AdornmentManagerProvider<PersDataAdornmentManager>>(new AdornmentManagerProvider<PersDataAdornmentManager>(typeof(PersDataAdornmentManager)));

                    // Show PERS changes in Editor
                    this.RegisterService<CodeDocumentTaggerProvider<PersDataTagger>>(new CodeDocumentTaggerProvider<PersDataTagger>(typeof(PersDataTagger)));
                }

                // Breakpoint and pointer icons in the indicator margin
                this.RegisterService<IEditorViewMarginFactory>(new IndicatorMarginFactory());

                // Semantic analysis (Go To Definition menu)
                this.RegisterService<CodeDocumentTaggerProvider<RapidSemanticTagger>>(new CodeDocumentTaggerProvider<RapidSemanticTagger>());
            }
        }
    }
}
