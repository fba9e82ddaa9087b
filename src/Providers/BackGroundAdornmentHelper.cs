/*
 * Turns a visual line number into a position within the enumeration order of a dictionary of
 * marked lines keyed by line number; the results are meaningful only when the keys enumerate in
 * ascending order.
 */
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid.Providers
{
    public static class BackGroundAdornmentHelper
    {
        public static int FindStartIndex<E>(Dictionary<int, E> markedLines, int startOfVisualLines)
        {
            int YIndexStart = 0;
            int i = 0;

            foreach (KeyValuePair<int, E> kvp in markedLines)
            {
                if (kvp.Key == startOfVisualLines)
                {
                    YIndexStart = i;
                    break;
                }
                // A key below the target sets Count until an equal or greater key stops the loop:
                // keys 2,5,9 give 1 for 5, 2 for 6 and 3 for 10.
                if (kvp.Key < startOfVisualLines)
                {
                    YIndexStart = markedLines.Count;
                }
                else if (kvp.Key > startOfVisualLines)
                {
                    YIndexStart = i;
                    break;
                }

                i++;
            }

            return YIndexStart;
        }
        public static int FindEndIndex<E>(Dictionary<int, E> markedLines, int startOfVisualLines)
        {
            int index = 0;
            foreach (var key in markedLines)
            {
                int testKey = key.Key;

                if (testKey > startOfVisualLines)
                    return index;

                index++;
            }
            return markedLines.Count;
        }

    }
}
