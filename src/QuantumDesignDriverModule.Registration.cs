using Prism.Ioc;

using PrisaDex.Views;


namespace PrisaDex
{
    public partial class QuantumDesignDriverModule
    {
        /// <summary>
        /// The container cannot make the internal QdPpms unless it is registered here, and the
        /// settings pages are navigated to by their view names.
        /// </summary>
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            containerRegistry.Register<IQdPpms, QdPpms>();
            containerRegistry.RegisterForNavigation<QuantumDesignMultiVuSettingsView>();
            containerRegistry.RegisterForNavigation<QuantumDesignMultiVuInterfaceSettingsView>();
        }
    }
}
