// Stand-in for the host application's controller browser: controller references and their manager (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;

namespace DRAVEVIO.Robotics.RobotStudio.Controllers
{
    public enum ControllerObjectType
    {
        Controller,
        Application,
        RapidDomain,
        TaskRoot,
        TaskReference,
        Task,
        RapidProgram,
        Module,
        RapidSystemModule,
        Routine,
    }

    public enum ControllerType
    {
        Virtual,
        Physical,
        IRC5,
        StationManager,
    }

    // A node of the controller browser. The root node stands for the controller and holds its
    // connection; the other nodes read the controller's data from it.
    public class ControllerObjectReference
    {
        readonly ControllerObjectReference _root;
        readonly RobControllerConnection _connection;
        ControllerType _controllerType;
        bool _isStationController;

        public ControllerObjectReference(RobControllerConnection connection, string systemId, string name)
        {
            _connection = connection;
            SystemId = systemId;
            Name = name;
            ObjectType = ControllerObjectType.Controller;
            RelativeUrl = string.Empty;
        }

        // A node below a controller (task, module, routine...) with its URL relative to the controller.
        public ControllerObjectReference(ControllerObjectReference parent, ControllerObjectType objectType, string relativeUrl, string name)
        {
            _root = parent.Root;
            SystemId = _root.SystemId;
            ObjectType = objectType;
            RelativeUrl = relativeUrl;
            Name = name;
        }

        public ControllerObjectReference Root => _root ?? this;

        public ControllerObjectType ObjectType { get; }

        public string RelativeUrl { get; }

        public string Name { get; }

        public RobControllerConnection RobControllerConnection => Root._connection;

        public string SystemId { get; }

        public string SystemIdString => SystemId;

        public ControllerType ControllerType
        {
            get { return Root._controllerType; }
            set { Root._controllerType = value; }
        }

        public bool IsStationController
        {
            get { return Root._isStationController; }
            set { Root._isStationController = value; }
        }

        public override string ToString()
        {
            return Name;
        }
    }
}

namespace DRAVEVIO.Robotics.RobotStudio.Controllers
{
    public class ControllerReferenceChangedEventArgs : EventArgs
    {
        public ControllerReferenceChangedEventArgs(ControllerObjectReference controller)
        {
            Controller = controller;
        }

        public ControllerObjectReference Controller { get; }
    }

    // The controllers known to the controller browser, found by system id.
    public class ControllerReferenceCollection : IEnumerable<ControllerObjectReference>
    {
        readonly List<ControllerObjectReference> _items = new List<ControllerObjectReference>();

        public ControllerObjectReference this[string systemId] => _items.FirstOrDefault(c => string.Equals(c.SystemId, systemId, StringComparison.OrdinalIgnoreCase));

        internal void Add(ControllerObjectReference controller)
        {
            _items.Add(controller);
        }

        internal bool Remove(ControllerObjectReference controller)
        {
            return _items.Remove(controller);
        }

        public IEnumerator<ControllerObjectReference> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static class ControllerManager
    {
        public static ControllerReferenceCollection ControllerReferences { get; } = new ControllerReferenceCollection();

        // The controller browser's selection is the application's selection.
        public static ControllerObjectReference SelectedControllerObject => SelectedObjects.SingleSelectedObject as ControllerObjectReference;

        public static event EventHandler<ControllerReferenceChangedEventArgs> ControllerAdded;

        public static event EventHandler<ControllerReferenceChangedEventArgs> ControllerRemoved;

        // As when the user connects a controller.
        public static void AddController(ControllerObjectReference controller)
        {
            ControllerReferences.Add(controller);
            ControllerAdded?.Invoke(null, new ControllerReferenceChangedEventArgs(controller));
        }

        // As when the user disconnects a controller.
        public static void RemoveController(ControllerObjectReference controller)
        {
            if (ControllerReferences.Remove(controller))
            {
                ControllerRemoved?.Invoke(null, new ControllerReferenceChangedEventArgs(controller));
            }
        }
    }

    public class ShowControllerUIEventArgs : EventArgs
    {
        public ShowControllerUIEventArgs(string url, object data)
        {
            Url = url;
            Data = data;
        }

        public string Url { get; }

        public object Data { get; }

        public bool Handled { get; set; }
    }

    public static class ControllerManagerInternal
    {
        public static event EventHandler<ShowControllerUIEventArgs> ShowControllerUI;

        // As when the host is asked to show an object or a file (e.g. from its command line). Returns whether a listener handled it.
        public static bool RequestShowControllerUI(string url, object data)
        {
            var args = new ShowControllerUIEventArgs(url, data);
            ShowControllerUI?.Invoke(null, args);
            return args.Handled;
        }

        public static RobControllerConnection GetRobControllerConnection(ControllerObjectReference reference)
        {
            return reference?.RobControllerConnection;
        }

        // Only connected controllers are found, by their system id.
        public static ControllerObjectReference GetObjectReference(string url, bool create)
        {
            return ControllerManager.ControllerReferences.FirstOrDefault(c => string.Equals(c.SystemIdString, url, StringComparison.OrdinalIgnoreCase));
        }
    }
}
