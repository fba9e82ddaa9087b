/*
 * View model for one RAPID data type: its name, its field names used as grid column headers, and
 * its declarations. The declarations are shown through the default collection view, sorted in
 * natural order by name.
 */
using RobotStudio.Services.Rapid.Language;
using System.Collections.ObjectModel;
using System.Windows.Data;
using RobotStudio.Services.Rapid;

namespace RobotStudio.UI.Rapid.RapidDataEditor
{
    public class VmRapidDataType
    {
        public string Name { get; private set; }
        public string Url { get; private set; }
        public ObservableCollection<VmRapidDataDeclaration> DataDeclarations { get; private set; }
        public ListCollectionView DataDeclarationsView { get; private set; }
        public string[] ValueNames { get; set; }
        public VmRapidDataEditor Parent { get; private set; }
        public VmRapidDataType(VmRapidDataEditor parent, string name, string url)
        {
            DataDeclarations = new ObservableCollection<VmRapidDataDeclaration>();
            this.Parent = parent;
            this.Name = name;
            this.Url = url;
            this.DataDeclarationsView = (ListCollectionView)CollectionViewSource.GetDefaultView(this.DataDeclarations);
            // With natural order, a name such as p2 sorts before p10.
            this.DataDeclarationsView.CustomSort = new NaturalOrderComparer<VmRapidDataDeclaration>(d => d.Name);
        }
        public override string ToString()
        {
            return this.Name;
        }

    }
}
