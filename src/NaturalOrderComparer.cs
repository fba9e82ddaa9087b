/*
 * Orders values by a string key in which runs of digits compare as numbers and other characters
 * compare without regard to case, so "item2" sorts before "item10". A converter given to the
 * constructor supplies each value's key, and both the generic and non-generic Compare methods pass
 * the keys to the static NaturalOrderSort.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace RobotStudio.UI.Rapid
{
    internal class NaturalOrderComparer<T> : IComparer<T>, IComparer
    {
        private Func<T, string> _converter; 

        public NaturalOrderComparer(Func<T, string> converter)
        {
            _converter = converter;
        }

        /// <summary>
        /// Walks both strings in step after upper-casing them, so case is ignored.
        /// </summary>
        public static int NaturalOrderSort(string lhs, string rhs)
        {
            lhs = lhs.ToUpperInvariant();
            rhs = rhs.ToUpperInvariant();
            var lhsLen = lhs.Length;
            var rhsLen = rhs.Length;

            var lhsPos = 0;
            var rhsPos = 0;
            int result;

            while (lhsPos < lhsLen && rhsPos < rhsLen)
            {
                var lhsIsDigit = char.IsDigit(lhs[lhsPos]);
                var rhsIsDigit = char.IsDigit(rhs[rhsPos]);

                // When both sides reach digits, the whole digit runs are consumed and the longer
                // run is larger: "9" against "10" gives -1 by length; runs of equal length compare
                // as text, so "07" against "12" gives -1, and "007" ranks above "10".
                if (lhsIsDigit && rhsIsDigit)
                {
                    var lhsNumber = "";
                    var rhsNumber = "";
                    while (lhsPos < lhs.Length && char.IsDigit(lhs[lhsPos]))
                    {
                        lhsNumber += lhs[lhsPos];
                        lhsPos++;
                    }
                    while (rhsPos < rhs.Length && char.IsDigit(rhs[rhsPos]))
                    {
                        rhsNumber += rhs[rhsPos];
                        rhsPos++;
                    }

                    result = lhsNumber.Length.CompareTo(rhsNumber.Length);
                    if (result == 0)
                    {
                        result = lhsNumber.CompareTo(rhsNumber);
                    }
                    if (result != 0)
                    {
                        return result;
                    }
                }
                else
                {
                    result = lhs[lhsPos].CompareTo(rhs[rhsPos]);
                    if (result == 0)
                    {
                        ++lhsPos;
                        ++rhsPos;
                    }
                    else
                    {
                        return result;
                    }
                }
            }

            // When all compared parts are equal, the string with characters left is larger, so
            // "AB" sorts before "AB1".
            if (lhsPos < lhsLen)
            {
                return 1;
            }
            if (rhsPos < rhsLen)
            {
                return -1;
            }
            return 0;
        }

        public int Compare(T x, T y)
        {
            return NaturalOrderSort(_converter(x), _converter(y));
        }

        /// <summary>
        /// Casts both arguments to T before converting them.
        /// </summary>
        public int Compare(object x, object y)
        {
            return NaturalOrderSort(_converter((T)x), _converter((T)y));
        }
    }
}
