/*
 * Builds the collapsible outlining regions for RAPID code from a parse tree. The constructor
 * passes the AST root to GenerateNodes. That method walks the record definitions, the data
 * declarations block, and each routine with the while, if, test and for statements found inside
 * it. Each candidate goes to AddNode, which registers a region only for nodes with a start offset,
 * an end offset and children.
 */
using ActiproSoftware.Text;
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Text.Parsing.LLParser;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    internal class RapidOutliningSource : RangeOutliningSourceBase
    {
        static RapidOutliningSource()
        {
        }

        public RapidOutliningSource(ITextSnapshot snapshot, ILLParseData parseData)
          : base(snapshot)
        {
            // When the parse produced no AST, the source is left with no regions at all.
            if (parseData.Ast == null)
                return;
            this.GenerateNodes(parseData.Ast);
        }

        private void GenerateNodes(IAstNode rootNode)
        {
            // A root without children ends the walk before the named child lookups below run.
            if (!rootNode.HasChildren)
                return;
            IAstNode typeDefinitions = rootNode.ChildNode("TypeDefinitions");
            foreach (IAstNode child in typeDefinitions.Children)
            {
                // Only record definitions that have children become regions; other type
                // definitions are skipped.
                if (child.HasChildren && child.Value == "RecordDefinition")
                    this.AddNode(child);
            }
            this.AddNode(rootNode.ChildNode("DataDeclarations"));
            IAstNode routineDeclarations = rootNode.ChildNode("RoutineDeclarations");
            foreach (IAstNode routine in routineDeclarations.Children)
            {
                this.AddNode(routine);

                // The four recursive searches run one after another, so nested statements each get
                // their own region and nodes are added grouped by statement kind rather than in
                // document order.
                foreach (IAstNode statement in routine.FindNodesRec("WhileStatement"))
                {
                    this.AddNode(statement);
                }

                foreach (IAstNode statement in routine.FindNodesRec("IfStatement"))
                {
                    this.AddNode(statement);
                }

                foreach (IAstNode statement in routine.FindNodesRec("TestStatement"))
                {
                    this.AddNode(statement);
                }

                foreach (IAstNode statement in routine.FindNodesRec("ForStatement"))
                {
                    this.AddNode(statement);
                }
            }
        }

        private void AddNode(IAstNode node)
        {
            if (!node.StartOffset.HasValue)
                return;

            // A node lacking an end offset, or having no children, is dropped, so single-token
            // nodes never fold.
            if (node.EndOffset.HasValue && node.HasChildren)
                this.AddNode(new TextRange(node.StartOffset.Value, node.EndOffset.Value), new RapidOutliningNodeDefinition(node));
        }
    }

}
