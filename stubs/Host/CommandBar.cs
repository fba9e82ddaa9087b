// Stand-in for the host application's command bar: buttons, button groups, popups and custom controls (see README).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DRAVEVIO.Robotics.RobotStudio.Environment
{
    public abstract class CommandBarControl
    {
        protected CommandBarControl(string id, string caption)
        {
            Id = id;
            Caption = caption;
        }

        public string Id { get; }

        public string Caption { get; set; }

        public bool Visible { get; set; } = true;

        public object Tag { get; set; }
    }

    public class CommandBarControlCollection : Collection<CommandBarControl>
    {
        // Adds the button with this id.
        public void Add(string id)
        {
            Add(CommandBarButton.FromID(id));
        }
    }

    public class UpdateCommandUIEventArgs : EventArgs
    {
        public UpdateCommandUIEventArgs(string id, string caption, bool enabled)
        {
            Id = id;
            Caption = caption;
            Enabled = enabled;
        }

        public string Id { get; }

        public string Caption { get; set; }

        public bool Enabled { get; set; }

        public bool Visible { get; set; }

        public bool Checked { get; set; }

        public string ToolTip { get; set; }

        public string DisabledReason { get; set; }
    }

    public enum ExecuteCommandReason
    {
        Button,
        Programmatic,
    }

    public class ExecuteCommandEventArgs : EventArgs
    {
        public ExecuteCommandEventArgs(string id, ExecuteCommandReason reason)
        {
            Id = id;
            Reason = reason;
        }

        public string Id { get; }

        public ExecuteCommandReason Reason { get; }

        // The work a handler started, which the host waits for.
        public Task CompletionTask { get; set; }
    }

    public class TrackCommandBarControlEventArgs : EventArgs
    {
        public TrackCommandBarControlEventArgs(string id, bool enabled)
        {
            Id = id;
            Enabled = enabled;
        }

        public string Id { get; }

        public bool Enabled { get; }

        public string DisabledReason { get; set; }
    }

    // One button per id. A caller playing the host raises its update, track and execute events
    // as the host does when it draws, hovers over and clicks the button.
    public class CommandBarButton : CommandBarControl
    {
        static readonly Dictionary<string, CommandBarButton> _buttons = new Dictionary<string, CommandBarButton>();

        public CommandBarButton(string id, string caption)
            : base(id, caption)
        {
        }

        public static CommandBarButton FromID(string id)
        {
            CommandBarButton button;
            if (!_buttons.TryGetValue(id, out button))
            {
                button = new CommandBarButton(id, id);
                _buttons.Add(id, button);
            }
            return button;
        }

        public bool DefaultEnabled { get; set; }

        public string HelpText { get; set; }

        // The state that the last update gave.
        public bool Enabled { get; private set; }

        public bool Checked { get; private set; }

        public string ToolTip { get; private set; }

        public string DisabledReason { get; private set; }

        public event EventHandler<UpdateCommandUIEventArgs> UpdateCommandUI;

        public event EventHandler<ExecuteCommandEventArgs> ExecuteCommand;

        public event EventHandler<TrackCommandBarControlEventArgs> TrackCommandBarControl;

        public UpdateCommandUIEventArgs UpdateUI()
        {
            var args = new UpdateCommandUIEventArgs(Id, Caption, DefaultEnabled) { Visible = Visible };
            UpdateCommandUI?.Invoke(this, args);
            Caption = args.Caption;
            Enabled = args.Enabled;
            Visible = args.Visible;
            Checked = args.Checked;
            ToolTip = args.ToolTip;
            DisabledReason = args.DisabledReason;
            return args;
        }

        // Runs the execute handlers one by one, each with its own event args, and waits for
        // the work each one started.
        public async Task Execute()
        {
            await Execute(ExecuteCommandReason.Programmatic);
        }

        public async Task Execute(ExecuteCommandReason reason)
        {
            if (ExecuteCommand == null)
            {
                return;
            }
            foreach (EventHandler<ExecuteCommandEventArgs> handler in ExecuteCommand.GetInvocationList())
            {
                var args = new ExecuteCommandEventArgs(Id, reason);
                handler(this, args);
                if (args.CompletionTask != null)
                {
                    await args.CompletionTask;
                }
            }
        }
    }

    public class CommandBarSeparator : CommandBarControl
    {
        public CommandBarSeparator()
            : base(null, null)
        {
        }
    }

    public class CommandBarHeader : CommandBarControl
    {
        public CommandBarHeader(string caption)
            : base(null, caption)
        {
        }
    }

    public class DisplayCommandGroupEventArgs : EventArgs
    {
        public DisplayCommandGroupEventArgs(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public List<CommandBarControl> Items { get; } = new List<CommandBarControl>();

        public void AddItem(CommandBarControl item)
        {
            Items.Add(item);
        }
    }

    public class CommandGroupExecuteCommandEventArgs : EventArgs
    {
        public CommandGroupExecuteCommandEventArgs(string id, CommandBarControl item)
        {
            Id = id;
            Item = item;
        }

        public string Id { get; }

        public CommandBarControl Item { get; }
    }

    // A group whose buttons are filled in each time it is shown.
    public class CommandBarButtonGroup : CommandBarControl
    {
        static readonly Dictionary<string, CommandBarButtonGroup> _groups = new Dictionary<string, CommandBarButtonGroup>();

        CommandBarButtonGroup(string id)
            : base(id, id)
        {
        }

        public static CommandBarButtonGroup FromID(string id)
        {
            CommandBarButtonGroup group;
            if (!_groups.TryGetValue(id, out group))
            {
                group = new CommandBarButtonGroup(id);
                _groups.Add(id, group);
            }
            return group;
        }

        /// <summary>
        /// Nothing in this stub raises DisplayCommandGroup or ExecuteCommand, so a group's handlers
        /// never run here. The host raises them when it shows the group and when an item is
        /// clicked.
        /// </summary>
        public event EventHandler<DisplayCommandGroupEventArgs> DisplayCommandGroup;

        public event EventHandler<CommandGroupExecuteCommandEventArgs> ExecuteCommand;
    }

    public enum CommandBarPopupEnableMode
    {
        Allow,
        Disabled,
        FallbackHandler,
    }

    public class CommandBarPopup : CommandBarControl
    {
        static readonly Dictionary<string, CommandBarPopup> _popups = new Dictionary<string, CommandBarPopup>();

        public CommandBarPopup(string id, string caption)
            : base(id, caption)
        {
        }

        public static CommandBarPopup FromID(string id)
        {
            CommandBarPopup popup;
            if (!_popups.TryGetValue(id, out popup))
            {
                popup = new CommandBarPopup(id, id);
                _popups.Add(id, popup);
            }
            return popup;
        }

        public CommandBarPopupEnableMode Enabled { get; set; }

        public CommandBarControlCollection Controls { get; } = new CommandBarControlCollection();

        /// <summary>
        /// Nothing here raises UpdateContent, not even Show. The host raises it before it opens the
        /// popup.
        /// </summary>
        public event EventHandler UpdateContent;

        // As when the host is about to open the popup.
        // Popups are not shown.
        public void Show(int x, int y)
        {
        }
    }

    public class CommandBarCustomControl : CommandBarControl
    {
        static readonly Dictionary<string, CommandBarCustomControl> _controls = new Dictionary<string, CommandBarCustomControl>();

        CommandBarCustomControl(string id)
            : base(id, id)
        {
        }

        public static CommandBarCustomControl FromID(string id)
        {
            CommandBarCustomControl control;
            if (!_controls.TryGetValue(id, out control))
            {
                control = new CommandBarCustomControl(id);
                _controls.Add(id, control);
            }
            return control;
        }

        public Control Control { get; set; }
    }
}
