using ActiproSoftware.Text.Parsing;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining;
using ActiproSoftware.Windows.Controls.SyntaxEditor.Outlining.Implementation;
using System;

namespace RobotStudio.UI.Rapid
{
    #region CfgOutliningNodeDefinition class

    /// <summary>
    /// Represents a definition (settings like behavior and appearance) of an outlining node.
    /// </summary>
    internal class CfgOutliningNodeDefinition : OutliningNodeDefinition
    {
        /// <summary>
        /// The AST node this definition folds; its first child is the type header.
        /// </summary>
        private IAstNode _ast;
        #region Constructor

        /// <summary>
        /// Initializes a new instance of the CfgOutliningNodeDefinition class.
        /// </summary>
        /// <param name="ast">The AST node that the outlining node represents.</param>
        public CfgOutliningNodeDefinition(IAstNode ast) : base("CfgOutlining")
        {
            _ast = ast;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Gets the visual object for the node used while collapsed.
        /// </summary>
        /// <param name="node">An <see cref="IOutliningNode" /> that is being collapsed or expanded.</param>
        /// <returns>
        /// An <see cref="Object" /> that is displayed when the outlining node is collapsed.
        /// </returns>
        public override object GetCollapsedContent(IOutliningNode node)
        {
            string value = _ast.Value;
            if (value == "Type")
                return _ast.Children[0].Children[0].Value + ":";
            return base.GetCollapsedContent(node);
        }

        #endregion

    }

    #endregion
}
