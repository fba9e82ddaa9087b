/*
 * Maps each comparison outcome to the text brush used in the folder trees. WpfTreeNodeDiff picks
 * one of these from a node's DiffStatus, and a node without a Diff gets FileOnlyExistOneSide.
 * Every getter except CalculationNotFinished forwards to DiffColorsForeground, so colours are
 * changed there.
 */
using RobotStudio.UI.Rapid.DiffViewModels.GUISupport;
using System.Windows.Media;
namespace RobotStudio.UI.Rapid.DiffViewModels
{
    /// <summary>
    /// Specifies the colors used in the tree diff hierarchies.
    /// </summary>
    public static class DiffColorConstants
    {
        public static Brush FileIsSame
        {
            get
            {
                return DiffColorsForeground.FileIsSame;
            }
        }
        public static Brush FileIsDifferent
        {
            get
            {
                return DiffColorsForeground.FileIsDifferent;
            }
        }
        public static Brush FileOnlyExistOneSide
        {
            get
            {
                return DiffColorsForeground.FileOnlyExistOneSide;
            }
        }
        /// <summary>
        /// Black, the same brush FileIsSame returns, so a pending node looks like an unchanged one.
        /// </summary>
        public static Brush CalculationNotFinished
        {
            get
            {
                return Brushes.Black;
            }
        }
        public static Brush CannotAccess
        {
            get
            {
                return DiffColorsForeground.CannotAccessFile;
            }
        }
        public static Brush FileTooLarge
        {
            get
            {
                return DiffColorsForeground.FileTooLarge;
            }
        }
    }
}
