using System.Windows.Controls;
using PrisaDex.ViewModels;

namespace PrisaDex.Views {
    public partial class QuantumDesignMultiVuMonitorView : UserControl {

        /// <summary>
        /// The monitor pane's embedded view; its bindings read the given view model.
        /// </summary>
        public QuantumDesignMultiVuMonitorView(QuantumDesignMultiVuMonitorViewModel vm) {
            this.DataContext = vm;
            InitializeComponent();
        }
    }
}
