/*
 * Defines an outlining node tied to one Rapid syntax tree node and builds the label shown when
 * that region is collapsed, from the node's kind and its first children.
 */
using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using RobotStudio.Services.Rapid.Language;

namespace RobotStudio.UI.Rapid
{
    class RapidOutliningNodeDefinition : OutliningNodeDefinition
    {
        private IAstNode _ast;

        public RapidOutliningNodeDefinition(IAstNode ast) : base("RapidOutlining")
        {
            this.IsImplementation = true;
            _ast = ast;
        }

        public override object GetCollapsedContent(IOutliningNode node)
        {
            // The "LOCAL " prefix is added only when the node has a child named LOCAL; otherwise
            // it is an empty string.
            string localStr = ExtensionMethods.ChildNode(_ast, "LOCAL") != null ? "LOCAL " : "";
            switch (_ast.Value)
            {
                case "ProcedureDeclaration":
                    return localStr + "PROC " + _ast.Children[0].Value;
                case "FunctionDeclaration":
                    // Joins the values of the first two children with a space, so such a node
                    // needs at least two children.
                    return localStr + "FUNC " + _ast.Children[0].Value + " " + _ast.Children[1].Value;
                case "TrapDeclaration":
                    return localStr + "TRAP " + _ast.Children[0].Value;
                case "DataDeclarations":
                    return Resource.DataDeclarations;
                case "RecordDefinition":
                    return localStr + "RECORD " + _ast.Children[0].Value;
                case "WhileStatement":
                    // Statement nodes collapse to fixed labels that leave out their conditions and
                    // loop bounds.
                    return "WHILE...ENDWHILE";
                case "IfStatement":
                    return "IF...ENDIF";
                case "TestStatement":
                    return "TEST...ENDTEST";
                case "ForStatement":
                    return "FOR...ENDFOR";
            }

            // Any other node kind falls back to the base class's collapsed content.
            return base.GetCollapsedContent(node);
        }
    }
}
