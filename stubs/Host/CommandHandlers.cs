// Stand-in for the host application's command-handler base classes (see README).
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using DRAVEVIO.Robotics.RobotStudio.Environment;
using DRAVEVIO.Robotics.RobotStudio.Selection;
using RobotStudio.Services.RobApi;

namespace DRAVEVIOInternal.GUISupport
{
    // Handles the update and execute events of the buttons it is registered with.
    public abstract class CommandHandlerBase
    {
        public void Register(CommandBarButton button)
        {
            button.UpdateCommandUI += (s, e) => OnUpdateUi(e.Id, e);
            button.ExecuteCommand += (s, e) => OnExecuteCommand(e);
        }

        public abstract void OnUpdateUi(string id, UpdateCommandUIEventArgs e);

        public abstract void OnExecuteCommand(ExecuteCommandEventArgs e);
    }

    public abstract class CommandHandlerBaseSync : CommandHandlerBase
    {
        public sealed override void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            OnExecute(e.Id);
        }

        public abstract void OnExecute(string id);
    }

    public abstract class CommandHandlerBaseAsync : CommandHandlerBase
    {
        public sealed override void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            e.CompletionTask = OnExecuteAsync(e.Id);
        }

        public abstract Task OnExecuteAsync(string id);
    }
}

namespace RobotStudio.UI.Controller.Commands
{
    using DRAVEVIOInternal.GUISupport;

    // Runs the handler for the selected controller object and its controller's connection.
    // With nothing selected in the controller browser the button is disabled.
    public abstract class ControllerCommandHandlerBase : CommandHandlerBase
    {
        public sealed override void OnUpdateUi(string id, UpdateCommandUIEventArgs e)
        {
            var sel = ControllerManager.SelectedControllerObject;
            if (sel == null)
            {
                e.Enabled = false;
                return;
            }
            string disabledReason = null;
            bool btnChecked = false;
            e.Enabled = OnUpdateUi(id, sel, sel.RobControllerConnection, ref disabledReason, ref btnChecked);
            e.Checked = btnChecked;
            e.DisabledReason = disabledReason;
        }

        protected abstract bool OnUpdateUi(string id, ControllerObjectReference sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked);
    }

    public abstract class ControllerCommandHandlerBaseSync : ControllerCommandHandlerBase
    {
        public sealed override void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            var sel = ControllerManager.SelectedControllerObject;
            if (sel != null)
            {
                OnExecute(e.Id, sel, sel.RobControllerConnection);
            }
        }

        protected abstract void OnExecute(string id, ControllerObjectReference sel, RobControllerConnection conn);
    }

    public abstract class ControllerCommandHandlerBaseAsync : ControllerCommandHandlerBase
    {
        public sealed override void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            var sel = ControllerManager.SelectedControllerObject;
            if (sel != null)
            {
                e.CompletionTask = OnExecuteAsync(e.Id, sel, sel.RobControllerConnection, CancellationToken.None);
            }
        }

        protected abstract Task OnExecuteAsync(string id, ControllerObjectReference sel, RobControllerConnection conn, CancellationToken cancellationToken);
    }

    // Like ControllerCommandHandlerBaseAsync, for all the selected controller objects; the
    // connection is the first one's.
    public abstract class ControllerCommandHandlerMultiSelect : CommandHandlerBase
    {
        public sealed override void OnUpdateUi(string id, UpdateCommandUIEventArgs e)
        {
            var sel = SelectedObjects.Objects.OfType<ControllerObjectReference>().ToArray();
            if (sel.Length == 0)
            {
                e.Enabled = false;
                return;
            }
            string disabledReason = null;
            bool btnChecked = false;
            e.Enabled = OnUpdateUi(id, sel, sel[0].RobControllerConnection, ref disabledReason, ref btnChecked);
            e.Checked = btnChecked;
            e.DisabledReason = disabledReason;
        }

        public sealed override void OnExecuteCommand(ExecuteCommandEventArgs e)
        {
            var sel = SelectedObjects.Objects.OfType<ControllerObjectReference>().ToArray();
            if (sel.Length > 0)
            {
                e.CompletionTask = OnExecuteAsync(e.Id, sel, sel[0].RobControllerConnection, CancellationToken.None);
            }
        }

        protected abstract bool OnUpdateUi(string id, ControllerObjectReference[] sel, RobControllerConnection conn, ref string disabledReason, ref bool btnChecked);

        protected abstract Task OnExecuteAsync(string id, ControllerObjectReference[] sel, RobControllerConnection conn, CancellationToken cancellationToken);
    }
}
