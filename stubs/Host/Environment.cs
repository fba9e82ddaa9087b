// Stand-in for the host application's shell: its windows, ribbon and application menu (see README).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.RobotStudio.Environment
{
    public static class UIEnvironment
    {
        public static WindowCollection Windows { get; } = new WindowCollection();

        /// <summary>
        /// MainWindow is always null here, whereas the host returns its main window.
        /// </summary>
        public static IWin32Window MainWindow => null;

        public static RibbonTabCollection RibbonTabs { get; } = new RibbonTabCollection();

        public static RibbonTab ActiveRibbonTab { get; set; } = RibbonTabs["Home"];

        public static bool BackstageVisible { get; set; }

        public static bool GroupDocumentWindows { get; set; }

        public static ApplicationMenu ApplicationMenu { get; } = new ApplicationMenu();

        /// <summary>
        /// Nothing in this stub raises Idle, Exiting or Exited; in the host they follow the
        /// application's idle time and its shutdown.
        /// </summary>
        public static event EventHandler Idle;

        public static event CancelEventHandler Exiting;

        public static event EventHandler Exited;

        // Context menus are not shown.
        public static void ShowContextMenu(object[] contextIds, int x, int y)
        {
        }
    }

    public class RibbonTab
    {
        public RibbonTab(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    // One tab per id, made on first use.
    public class RibbonTabCollection
    {
        readonly Dictionary<string, RibbonTab> _tabs = new Dictionary<string, RibbonTab>();

        public RibbonTab this[string id]
        {
            get
            {
                RibbonTab tab;
                if (!_tabs.TryGetValue(id, out tab))
                {
                    tab = new RibbonTab(id);
                    _tabs.Add(id, tab);
                }
                return tab;
            }
        }
    }

    public interface IOptionsPage
    {
        string Id { get; }
        string Caption { get; }
        string Description { get; }
        string GroupCaption { get; }
        Control PageControl { get; }
        bool Modified { get; }
        void Apply();
        void Reset();
        void SetDefault();
        bool HasErrors();
    }

    public class ApplicationMenu
    {
        public List<IOptionsPage> OptionsPages { get; } = new List<IOptionsPage>();

        // The options dialog is not shown; the page last asked for is kept.
        public string LaunchedOptionsPage { get; private set; }

        public void LaunchOptionsPage(string id)
        {
            LaunchedOptionsPage = id;
        }
    }

    public class WindowCollectionChangedEventArgs : EventArgs
    {
        public WindowCollectionChangedEventArgs(Window window)
        {
            Window = window;
        }

        public Window Window { get; }
    }

    // The windows of the shell, by id. An id that no window has yet gets a new tool window.
    public class WindowCollection : IEnumerable<Window>
    {
        readonly List<Window> _windows = new List<Window>();

        public event EventHandler<WindowCollectionChangedEventArgs> Added;

        public event EventHandler<WindowCollectionChangedEventArgs> Removed;

        public Window this[string id]
        {
            get
            {
                var window = _windows.FirstOrDefault(w => w.Id == id);
                if (window == null)
                {
                    window = new ToolWindow(id);
                    Add(window);
                }
                return window;
            }
        }

        public void Add(Window window)
        {
            _windows.Add(window);
            Added?.Invoke(this, new WindowCollectionChangedEventArgs(window));
        }

        public bool Remove(Window window)
        {
            if (!_windows.Remove(window))
            {
                return false;
            }
            if (Window.ActiveWindow == window)
            {
                Window.ActiveWindow = null;
            }
            if (DocumentWindow.ActiveDocumentWindow == window)
            {
                DocumentWindow.ActiveDocumentWindow = null;
            }
            Removed?.Invoke(this, new WindowCollectionChangedEventArgs(window));
            return true;
        }

        public bool Contains(Window window)
        {
            return _windows.Contains(window);
        }

        public IEnumerator<Window> GetEnumerator()
        {
            return _windows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class Window
    {
        static Window _activeWindow;

        protected Window()
        {
            Id = string.Empty;
        }

        protected Window(string id)
        {
            Id = id;
        }

        public static Window ActiveWindow
        {
            get
            {
                return _activeWindow;
            }
            set
            {
                if (_activeWindow == value)
                {
                    return;
                }
                _activeWindow = value;
                ActiveWindowChanged?.Invoke(null, EventArgs.Empty);
                if (value == null || value is DocumentWindow)
                {
                    DocumentWindow.ActiveDocumentWindow = (DocumentWindow)value;
                }
            }
        }

        public static event EventHandler ActiveWindowChanged;

        public string Id { get; }

        public string Caption { get; set; } = string.Empty;

        public string ToolTip { get; set; }

        public string Category { get; set; }

        public object Tag { get; set; }

        public Control Control { get; set; }

        public bool Visible { get; set; } = true;

        public bool DefaultTabVisibility { get; set; } = true;

        public bool AlternateTabColor { get; set; }

        // Whether the window's tab is the active one; setting it activates the window.
        public bool ActiveTab
        {
            get
            {
                return ActiveWindow == this;
            }
            set
            {
                if (value)
                {
                    ActiveWindow = this;
                }
            }
        }

        public Dictionary<string, bool> TabVisibility { get; } = new Dictionary<string, bool>();

        public WindowMenu Menu { get; } = new WindowMenu();

        public event CancelEventHandler Closing;

        public event EventHandler Closed;

        public void SetTabVisibility(string tabId, bool visible)
        {
            TabVisibility[tabId] = visible;
        }

        // Asks the Closing listeners, then removes the window from the shell.
        public bool Close()
        {
            var args = new CancelEventArgs();
            Closing?.Invoke(this, args);
            if (args.Cancel)
            {
                return false;
            }
            UIEnvironment.Windows.Remove(this);
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }

    public class WindowMenu
    {
        public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection();
    }

    public class ToolWindow : Window
    {
        public ToolWindow(string id)
            : base(id)
        {
        }
    }

    public class DocumentWindow : Window
    {
        static DocumentWindow _activeDocumentWindow;

        public DocumentWindow()
        {
        }

        public DocumentWindow(string id, Control control)
            : base(id)
        {
            Control = control;
        }

        public static DocumentWindow ActiveDocumentWindow
        {
            get
            {
                return _activeDocumentWindow;
            }
            set
            {
                if (_activeDocumentWindow == value)
                {
                    return;
                }
                _activeDocumentWindow = value;
                ActiveDocumentWindowChanged?.Invoke(null, EventArgs.Empty);
                if (value != null)
                {
                    ActiveWindow = value;
                }
            }
        }

        public static event EventHandler ActiveDocumentWindowChanged;
    }

    public interface IZoomableWindow
    {
        double ZoomLevel { get; set; }
    }

    public interface IWpfPrintableWindow
    {
        System.Windows.Documents.FixedDocument GetPrintDocument(double width, double height);
    }

    public interface ITextFileDocumentWindow
    {
    }

    // A WPF control for a tool window; the host routes the commands it subscribes to.
    public interface IDelayLoadedWindowControl
    {
        string[] GetSubscribedCommands();
        void OnUpdateCommand(UpdateCommandUIEventArgs e);
        void OnExecuteCommand(ExecuteCommandEventArgs e);
    }

    // Hosts a tool window's WPF control. The stand-in routes the control's commands to it and hosts nothing.
    public class DelayLoadedWpfControlHost : Control
    {
        public DelayLoadedWpfControlHost(IDelayLoadedWindowControl control)
        {
            WindowControl = control;
            foreach (string id in control.GetSubscribedCommands())
            {
                var button = CommandBarButton.FromID(id);
                button.UpdateCommandUI += (s, e) => control.OnUpdateCommand(e);
                button.ExecuteCommand += (s, e) => control.OnExecuteCommand(e);
            }
        }

        public IDelayLoadedWindowControl WindowControl { get; }
    }
}
