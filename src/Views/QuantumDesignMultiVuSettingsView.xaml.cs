/*
 * WPF control code-behind that sets the injected settings view model as its binding context.
 */
using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views {
    public partial class QuantumDesignMultiVuSettingsView : UserControl {

        public QuantumDesignMultiVuSettingsView(QuantumDesignMultiVuSettingsViewModel vm) {
            this.DataContext = vm;
            InitializeComponent();
        }
    }
}
