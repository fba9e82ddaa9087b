using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Text;
using Text = ActiproSoftware.Text;

namespace RobotStudio.UI.Rapid
{
    class RapidOutliner : IOutliner
    {
        public IOutliningSource GetOutliningSource(ITextSnapshot snapshot)
        {
            // Without a code document that has LL parse data there is nothing to outline, so no
            // outlining source is returned.
            if (snapshot == null) return null;
            var doc = snapshot.Document as ICodeDocument;
            if (doc == null) return null;
            var parseData = doc.ParseData as ActiproSoftware.Text.Parsing.LLParser.ILLParseData;
            if (parseData == null) return null;

            var outliningSource = new RapidOutliningSource(parseData.Snapshot, parseData);

            // The source is built on the parse data's snapshot and translated to the requested
            // one, because the parse data may belong to an older snapshot.
            outliningSource.TranslateTo(snapshot);

            return outliningSource;
        }

        public AutomaticOutliningUpdateTrigger UpdateTrigger
        {
            // Outlining is rebuilt only when the parse data changes, not on every keystroke.
            get { return AutomaticOutliningUpdateTrigger.ParseDataChanged; }
        }

        public RapidOutliner()
        {
        }
    }
}
