// Stand-in for the host application's selection (see README).
using System;
using System.Collections.Generic;

namespace DRAVEVIO.Robotics.RobotStudio
{
    public class SelectionEventArgs : EventArgs
    {
        public SelectionEventArgs(object selectedObject)
        {
            SelectedObject = selectedObject;
        }

        public object SelectedObject { get; }
    }
}

namespace DRAVEVIO.Robotics.RobotStudio.Selection
{
    // Holds the selected objects and raises its change events.
    public static class SelectedObjects
    {
        static readonly List<object> _objects = new List<object>();

        public static IReadOnlyList<object> Objects => _objects;

        public static object SingleSelectedObject => _objects.Count == 1 ? _objects[0] : null;

        public static event EventHandler<SelectionEventArgs> ObjectAdded;

        public static event EventHandler<SelectionEventArgs> ObjectRemoved;

        public static void Add(object obj)
        {
            _objects.Add(obj);
            ObjectAdded?.Invoke(null, new SelectionEventArgs(obj));
        }

        public static void Clear()
        {
            var removed = _objects.ToArray();
            _objects.Clear();
            foreach (var obj in removed)
            {
                ObjectRemoved?.Invoke(null, new SelectionEventArgs(obj));
            }
        }
    }
}
