/*
 * Background brushes for diff rows. The three solid brushes are created and frozen on every get,
 * so each caller receives an immutable instance that WPF can share across threads. RowAdded
 * returns a new, unfrozen striped brush each time.
 */
using System.Windows.Media;

namespace RobotStudio.UI.Rapid.DiffViewModels.GUISupport
{
    public static class DiffColorsBackground
    {
        public static Brush FileOnlyExistOneSide
        {
            get
            {
                // Alpha 50 of 255, about 20% opacity, so text stays readable over the tint.
                SolidColorBrush b = new SolidColorBrush(Color.FromArgb(50, 153, 0, 255));
                b.Freeze();
                return b;
            }
        }
        public static Brush FileIsDifferent
        {
            get
            {
                SolidColorBrush b = new SolidColorBrush(Color.FromArgb(100, 255, 205, 205));
                b.Freeze();
                return b;
            }
        }
        public static Brush FileIsDifferentLetters
        {
            get
            {
                SolidColorBrush b = new SolidColorBrush(Color.FromArgb(255, 255, 59, 59));
                b.Freeze();
                return b;
            }
        }
        public static Brush RowAdded
        {
            get
            {
                // Gray for the first 5% of each gradient period and transparent after it. With
                // absolute mapping, a tenfold scale and Repeat, this tiles into thin stripes at 39
                // degrees.
                var diagonalStripes = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new GradientStop(Colors.Gray, 0.0),
                        new GradientStop(Colors.Gray, 0.05),
                        new GradientStop(Colors.Transparent, 0.05),
                        new GradientStop(Colors.Transparent, 1.0)
                    }, 39.0)
                {
                    Transform = new ScaleTransform { ScaleX = 10, ScaleY = 10 },
                    MappingMode = BrushMappingMode.Absolute,
                    SpreadMethod = GradientSpreadMethod.Repeat,
                };
                return diagonalStripes;
            }
        }
    }
}
