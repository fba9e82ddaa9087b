// Stand-in for the third-party code-editor control and its text framework (see README).
// Small utility types.
using System;
using System.Collections.Generic;

namespace ActiproSoftware.Text.Utility
{
    /// <summary>
    /// A range of integers from Min to Max.
    /// </summary>
    public struct Range
    {
        public Range(int min, int max)
        {
            Min = min;
            Max = max;
        }

        public int Min { get; }

        public int Max { get; }
    }

    public static class StringHelper
    {
        /// <summary>
        /// Whitespace that indents by the given number of columns: spaces only, or as many tabs as
        /// fit followed by spaces.
        /// </summary>
        public static string GetIndentText(bool convertTabsToSpaces, int tabSize, int indentAmount)
        {
            if (convertTabsToSpaces || tabSize <= 0)
            {
                return new string(' ', indentAmount);
            }
            return new string('\t', indentAmount / tabSize) + new string(' ', indentAmount % tabSize);
        }
    }

    public interface IKeyedObject
    {
        string Key { get; }
    }

    public enum OrderPlacement
    {
        Before,
        First
    }

    /// <summary>
    /// Places an object relative to the object with the given key.
    /// </summary>
    public class Ordering
    {
        public Ordering(string key, OrderPlacement placement)
        {
            Key = key;
            Placement = placement;
        }

        public string Key { get; }

        public OrderPlacement Placement { get; }
    }

    public class StringPropertyChangedEventArgs : EventArgs
    {
        public StringPropertyChangedEventArgs(string oldValue, string newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public string OldValue { get; }

        public string NewValue { get; }
    }

    /// <summary>
    /// Values kept on a document under any key.
    /// </summary>
    public class PropertyDictionary : Dictionary<object, object>
    {
        public bool TryGetValue<T>(object key, out T value)
        {
            object found;
            if (base.TryGetValue(key, out found) && found is T)
            {
                value = (T)found;
                return true;
            }
            value = default(T);
            return false;
        }

        /// <summary>
        /// Returns the value under the key, creating and storing it on the first call.
        /// </summary>
        public T GetOrCreateSingleton<T>(object key, Func<T> creator)
        {
            object found;
            if (!base.TryGetValue(key, out found))
            {
                found = creator();
                this[key] = found;
            }
            return (T)found;
        }
    }
}
