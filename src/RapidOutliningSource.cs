using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    /// <summary>
    /// Builds fold regions for record types, the data declaration block, each routine and the
    /// loops, IF and TEST blocks nested inside routines.
    /// </summary>
    internal class RapidOutliningSource : RangeOutliningSourceBase
    {
        static RapidOutliningSource()
        {
        }

        public RapidOutliningSource(ITextSnapshot snapshot, ILLParseData parseData)
          : base(snapshot)
        {
            // With no syntax tree there is nothing to fold, so the source stays empty rather than
            // failing.
            if (parseData.Ast == null)
                return;
            this.GenerateNodes(parseData.Ast);
        }

        private void GenerateNodes(IAstNode rootNode)
        {
            if (!rootNode.HasChildren)
                return;
            IAstNode astNode = rootNode.ChildNode("TypeDefinitions");
            foreach (IAstNode child in astNode.Children)
            {
                if (child.HasChildren && child.Value == "RecordDefinition")
                    this.AddNode(child);
            }
            this.AddNode(rootNode.ChildNode("DataDeclarations"));
            IAstNode astNode2 = rootNode.ChildNode("RoutineDeclarations");
            foreach (IAstNode item in astNode2.Children)
            {
                this.AddNode(item);

                // Nested statements are searched recursively per routine, so inner blocks get
                // their own fold regions inside the routine's region.
                foreach (IAstNode item2 in item.FindNodesRec("WhileStatement"))
                {
                    this.AddNode(item2);
                }

                foreach (IAstNode item2 in item.FindNodesRec("IfStatement"))
                {
                    this.AddNode(item2);
                }

                foreach (IAstNode item2 in item.FindNodesRec("TestStatement"))
                {
                    this.AddNode(item2);
                }

                foreach (IAstNode item2 in item.FindNodesRec("ForStatement"))
                {
                    this.AddNode(item2);
                }
            }
        }

        private void AddNode(IAstNode node)
        {
            // Nodes without a start offset, or without children or an end offset, produce no
            // region.
            if (!node.StartOffset.HasValue)
                return;

            if (node.EndOffset.HasValue && node.HasChildren)
                this.AddNode(new TextRange(node.StartOffset.Value, node.EndOffset.Value), new RapidOutliningNodeDefinition(node));
        }
    }

}
