using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using System.Diagnostics.CodeAnalysis;

namespace RobotStudio.UI.Rapid
{
    #region CfgOutliner class

    /// <summary>
    /// Represents an outliner that performs outlining using the parse data of the document.
    /// </summary>
    internal class CfgOutliner : IOutliner
    {
        #region IOutliner Members
        /// <summary>
        /// Gets an implementation of the <see cref="IOutliningSource"/> interface containing outlining information.
        /// </summary>
        /// <param name="snapshot">An immutable <see cref="ITextSnapshot" /> that identifies the current state of the text.</param>
        /// <returns>
        /// An implementation of the <see cref="IOutliningSource"/> interface containing outlining information.
        /// </returns>
        /// <remarks>Only call this method on a background thread.</remarks>
        public IOutliningSource GetOutliningSource(ITextSnapshot snapshot)
        {
            // Returning null means no outlining when the document is not a code document or has no
            // LL parse data yet.
            if (snapshot == null) return null;
            if (!(snapshot.Document is ICodeDocument)) return null;

            ICodeDocument document = (ICodeDocument)snapshot.Document;
            // Parse data may be null before the first parse completes, which this check also
            // covers.
            if (!(document.ParseData is ILLParseData)) return null;

            ILLParseData parseData = (ILLParseData)document.ParseData;

            // Generate outlining sources as appropriate
            var result = new CfgOutliningSource(parseData.Snapshot, parseData as ILLParseData);

            // Translate the outlining source to the desired snapshot (if necessary)
            result.TranslateTo(snapshot);

            // Recalculated whenever the parse data changes, per UpdateTrigger.
            return result;
        }

        /// <summary>
        /// Gets a value indicating what events that <see cref="OutliningManager"/> automatically updates the outlining.
        /// </summary>
        /// <value>A <see cref="AutomaticOutliningUpdateTrigger"/> that determines when <see cref="OutliningManager"/> should automatically update the outlining.</value>
        public AutomaticOutliningUpdateTrigger UpdateTrigger
        {
            get { return AutomaticOutliningUpdateTrigger.ParseDataChanged; }
        }
        #endregion

    }

    #endregion
}
