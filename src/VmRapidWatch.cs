/*
 * Keeps the single shared list of watch entries and refreshes them when a controller halts.
 * Created once through Instance, it subscribes to controller add and remove events from
 * ControllerManager. Each added controller's execution-state event is hooked, so that a change to
 * Halted updates every entry. Removing a controller unhooks that event and drops the named entries
 * bound to its connection.
 */
using DRAVEVIO.Robotics.RobotStudio.Controllers;
using ActiproSoftware.Text;
using RobotStudio.Services.Rapid;
using RobotStudio.Services.Rapid.Language;
using RobotStudio.Services.RobApi;
using RobotStudio.Services.RobApi.Retained;
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace RobotStudio.UI.Rapid
{
    public class VmRapidWatch
    {
        public static readonly VmRapidWatch Instance = new VmRapidWatch();

        private VmRapidWatch()
        {
            Items = new ObservableCollection<VmRapidWatchItem>();
            ControllerManager.ControllerAdded += ControllerManager_ControllerAdded;
            ControllerManager.ControllerRemoved += ControllerManager_ControllerRemoved;
        }

        
        void ControllerManager_ControllerAdded(object sender, ControllerReferenceChangedEventArgs e)
        {
            e.Controller.RobControllerConnection.GetRetained().Rapid.ControllerExecutionStateChanged += ControllerExecutionStateChanged;
        }

        void ControllerManager_ControllerRemoved(object sender, ControllerReferenceChangedEventArgs e)
        {
            // Returns early when the event, controller or connection is missing, so nothing is
            // unhooked or removed in that case.
            if (e == null || e.Controller == null || e.Controller.RobControllerConnection == null)
            {
                return;
            }
            e.Controller.RobControllerConnection.GetRetained().Rapid.ControllerExecutionStateChanged -= ControllerExecutionStateChanged;
            var conn = e.Controller.RobControllerConnection;
            // ToArray copies the matches first, so removing from Items does not alter the sequence
            // being enumerated; entries with an empty name are kept.
            foreach (var itm in Items.Where(itm => itm.Connection == conn && !string.IsNullOrEmpty(itm.Name)).ToArray())
            {
                try
                {
                    Items.Remove(itm);
                }
                catch
                {
                }
            }
        }


        internal void UpdateValues()
        {
            foreach (var vmItem in Items)
            {
                vmItem.Update();
            }
        }

        void ControllerExecutionStateChanged(object sender, EventArgs e)
        {
            var retRapid = sender as RobRetainedRapid;
            // Only the Halted state triggers a refresh; other states, and senders that are not
            // RobRetainedRapid, are ignored.
            if (retRapid != null && retRapid.ControllerExecutionState == RobControllerExecutionState.Halted)
            {
                this.UpdateValues();
            }
        }

        public ObservableCollection<VmRapidWatchItem> Items { get; private set; }

        public void AddSymbol(RobControllerConnection conn, RapidSymbol symbol)
        {
            Items.Add(new VmRapidWatchItem(conn, symbol));
        }

        public void AddName(string name)
        {
            Items.Add(new VmRapidWatchItem(name));
        }
    }
}
