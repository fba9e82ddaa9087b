/*
 * Holds a shared collection of search hits, reached through the static Instance, that skips
 * repeated hits.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace RobotStudio.UI.Rapid
{
	class VmSearchResultSet
	{
        static VmSearchResultSet()
        {
            VmSearchResultSet.Instance = new VmSearchResultSet();
        }

        public VmSearchResultSet()
        {
            Items = new ObservableCollection<VmSearchResultItem>();
        }

        public void AddItem(VmSearchResultItem item)
        {
            var isDuplicate = this.Items.Any(it => it.Line == item.Line && it.Connection == item.Connection && item.Location == it.Location);
            if (!isDuplicate)
            {
                this.Items.Add(item);
            }
        }

        public static VmSearchResultSet Instance { get; private set; }
        public ObservableCollection<VmSearchResultItem> Items { get; private set; }
	}
}
