using System.Collections;
using System.Collections.Generic;
using ActiproSoftware.Windows.Controls.SyntaxEditor.IntelliPrompt;

namespace RobotStudio.UI.Rapid
{
    // Used to compare completion items by their Tag property, 
    // to achieve a natural case insensitive order
    internal class CompletionItemComparer : IComparer<ICompletionItem>, IComparer
    {
        /// <summary>
        /// Items with no string Tag fall back to their display Text, so every item gets a sort key
        /// and mixed lists still sort together.
        /// </summary>
        public int Compare(ICompletionItem x, ICompletionItem y)
        {
            string tagx = x.Tag as string ?? x.Text;
            string tagy = y.Tag as string ?? y.Text;
            return _natComp.Compare(tagx, tagy);
        }

        // Non-generic implementation
        public int Compare(object x, object y)
        {
            // The non-generic overload casts both arguments, so passing anything other than
            // ICompletionItem throws InvalidCastException.
            return Compare((ICompletionItem)x, (ICompletionItem)y);
        }

        private NaturalOrderComparer<string> _natComp = 
            new NaturalOrderComparer<string>(item => item);
    }
}
