using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Linq;

namespace RobotStudio.UI.Rapid.IODataEditor
{
    /// <summary>
    /// Editable text column with combobox support, using the combo items the VmIODataEditor provides for the attribute.
    /// </summary>
    public class CustomTextColumn : DRAVEVIOInternal.GUISupport.DataGridComboTextColumn
    {
        /// <summary>
        /// Set once the visibility binding exists, so OnPropertyChanged does not bind again.
        /// </summary>
        private bool _initialized;

        public CustomTextColumn(): base() { }

        /// <summary>
        /// The name of the Cfg attribute to fetch visibility from the viewmodel by key pair value.
        /// </summary>
        public string CfgAttribute
        {
            get { return (string)GetValue(CfgAttributeProperty); }
            set { SetValue(CfgAttributeProperty, value); }
        }

        public static readonly DependencyProperty CfgAttributeProperty = DependencyProperty.Register(
            "CfgAttribute",
            typeof(string), typeof(CustomTextColumn),
            new PropertyMetadata(OnCfgAttributeChanged));

        /// <summary>
        /// Listen to the changes of the property bound to the column and update the header text.
        /// </summary>
        private static void OnCfgAttributeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CustomTextColumn targetColumn = (CustomTextColumn)d;
            string propertyName = (string)e.NewValue;

            // Use the Header property to be able to set it for anything that is bound to it when toggling hide/show for the column.
            targetColumn.Header = propertyName;
            // Cells bind by indexer to the row's value for this attribute name.
            targetColumn.Binding = new Binding("[" + propertyName + "]");

            // The visibility binding needs the view model as its source. Before DataContext is
            // available, binding is deferred to OnPropertyChanged.
            if (targetColumn.DataGridOwner?.DataContext is VmIODataEditor)
                targetColumn.SetBindings();
        }

        /// <summary>
        /// Set the binding for the column to bind visibility to the proper key attribute.
        /// </summary>
        private void SetBindings()
        {
            // Column visibility follows the view model's AttributeVisibility entry for this
            // attribute.
            Binding valueBinding = new Binding("AttributeVisibility[" + this.CfgAttribute + "]") { Source = this.DataGridOwner.DataContext };
            BindingOperations.SetBinding(this, DataGridColumn.VisibilityProperty, valueBinding);
            _initialized = true;
        }

        /// <summary>
        /// Override OnPropertyChanged in order to bind when the DataGridOwner changes or cfgAttribute has been initialized.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Do not bind if we don't have a DataContext set yet.
            if (!_initialized && this.DataGridOwner != null && this.DataGridOwner.DataContext != null)
                this.SetBindings();
        }

        protected override object PrepareCellForEdit(FrameworkElement editingElement, RoutedEventArgs editingEventArgs)
        {
            // The combo list is fetched fresh each time a cell enters edit mode, so it reflects
            // the view model's current items for this attribute.
            var vm = (VmIODataEditor)DataGridOwner.DataContext;
            this.ItemsSource = vm.GetComboItems(CfgAttribute);
                    
            return base.PrepareCellForEdit(editingElement, editingEventArgs);
        }
    
        public override string ToString()
        {
            return CfgAttribute;
        }

    }
}
