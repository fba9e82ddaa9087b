using ActiproSoftware.Text;
using ActiproSoftware.Text.Implementation;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using RobotStudio.Services.Rapid.Language;
using System;

namespace RobotStudio.UI.Rapid
{
    #region CfgOutliningSource class

    /// <summary>
    ///  Represents an outlining source that uses the results of a parse to generate the nodes.
    /// </summary>
    internal class CfgOutliningSource : RangeOutliningSourceBase
    {
        #region Constructor
        /// <summary>
        /// Initializes a new instance of the CfgOutliningSource class.
        /// </summary>
        public CfgOutliningSource(ITextSnapshot snapshot, ILLParseData parseData)
            : base(snapshot)
        {
            // Build the outlining data
            if (parseData.Ast != null)
                this.GenerateNodes(parseData.Ast);
        }

        /// <summary>
        /// Generates nodes based on an ast that define logical elements within a text snapshot.
        /// </summary>
        /// <param name="rootNode">The ast root node.</param>
        private void GenerateNodes(IAstNode rootNode)
        {
            // An empty or failed parse yields no folds.
            if (!rootNode.HasChildren)
                return;

            var types = rootNode.ChildNode("Types");
            if (types == null)
                return;

            foreach (var type in types.Children)
            {
                // Only Type nodes with content are folded; the end-offset comparison marks the
                // type that reaches the document end.
                if (type.HasChildren && type.Value == "Type")
                    AddNode(type, type.EndOffset == rootNode.EndOffset);
            }
        }

        void AddNode(IAstNode node, bool isLast)
        {
            if (!node.StartOffset.HasValue)
                return;
            if (!node.EndOffset.HasValue)
                return;
            if (!node.HasChildren)
                return;

            // Non-last types stop one character early so the fold excludes the trailing newline;
            // e.g. a type spanning 10 to 50 folds 10 to 49.
            int delta = isLast ? 0 : 1;
            // Collapsed content is not last char of file.

            // Provide a fitting definition for a type
            var definition = new CfgOutliningNodeDefinition(node);

            // Add the node
            base.AddNode(new TextRange(node.StartOffset.Value, node.EndOffset.Value - delta), definition);
        }

        #endregion

    }
    #endregion
}
