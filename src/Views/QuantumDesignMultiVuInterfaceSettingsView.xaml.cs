using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views {
    public partial class QuantumDesignMultiVuInterfaceSettingsView : UserControl {

        /// <summary>
        /// Edits the interface settings handed to the view model on navigation.
        /// </summary>
        public QuantumDesignMultiVuInterfaceSettingsView(QuantumDesignMultiVuInterfaceSettingsViewModel vm) {
            this.DataContext = vm;
            InitializeComponent();
        }
    }
}
