/*
 * Text colours for node states, read through DiffColorConstants.
 */
using System.Windows.Media;

namespace RobotStudio.UI.Rapid.DiffViewModels.GUISupport
{
    public static class DiffColorsForeground
    {

        public static Brush FileIsSame
        {
            get
            {
                return Brushes.Black;
            }
        }
        public static Brush FileIsDifferent
        {
            get
            {
                return Brushes.Red;
            }
        }
        /// <summary>
        /// CannotAccessFile and FileTooLarge share gray; the suffix text that WpfTreeNodeDiff
        /// appends tells them apart.
        /// </summary>
        public static Brush CannotAccessFile
        {
            get
            {
                return Brushes.Gray;
            }
        }
        public static Brush FileTooLarge
        {
            get
            {
                return Brushes.Gray;
            }
        }
        /// <summary>
        /// Built once and shared, unlike the per-call brushes in DiffColorsBackground; it has the
        /// same hue as that class's tint but is opaque.
        /// </summary>
        public static Brush FileOnlyExistOneSide { get; } = new SolidColorBrush(Color.FromArgb(
            255,         //Alpha    
            153,         //R
            0,           //G
            255)         //B
            );
    }
}
