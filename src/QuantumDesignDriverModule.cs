/*
 * Registers the driver with the platform's driver registry when the module initializes, supplying
 * a sample driver and a factory that builds drivers from the dependency container.
 */
using Prism.Ioc;
using Prism.Modularity;

using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Settings;


namespace PrisaDex
{
    public partial class QuantumDesignDriverModule : IModule
    {
        private IContainerProvider container;


        public void OnInitialized(IContainerProvider containerProvider)
        {
            // Stored before Register runs because the factory is called at once and resolves
            // through this field.
            container = containerProvider;
            containerProvider.Resolve<IDriverRegistry>()
                .Register(
                    MultiVuDriverFactory(null),
                    MultiVuDriverFactory);
        }

        private QuantumDesignMultiVuDriver MultiVuDriverFactory(DeviceSettings settings)
        {
            var driver = container.Resolve<QuantumDesignMultiVuDriver>();
            driver.Settings = settings;
            return driver;
        }
    }
}
