// Does the platform's part for the plug-in, and no more, with the platform's services from stubs/:
// loads the module, takes a driver from the registry, adds it to the monitor pane, then connects,
// ramps, reads back, sends a raw command, shows the finish operation and disconnects.
using System;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using Unity;

namespace QuantumDesignDriverExample
{
    internal static class Program
    {
        private static void Main()
        {
            // Unity's RegisterType makes a new Timer on each resolve, while each RegisterInstance
            // below gives every resolver the one object passed in.
            var container = new UnityContainerAdapter();
            var registry = new DriverRegistry();
            container.Instance.RegisterType<ITimer, Timer>();
            container.Instance.RegisterInstance<IDispatcherService>(new DispatcherService());
            container.Instance.RegisterInstance<IUserPreferences>(new UserPreferences());
            container.Instance.RegisterInstance<ILoggerFacade>(new TraceLogger());
            container.Instance.RegisterInstance<IDataFeedEngine>(new DataFeedEngine());
            // The registry object is both registered and kept in a local, so a driver registered
            // through IDriverRegistry is the one CreateDriver finds below.
            container.Instance.RegisterInstance<IDriverRegistry>(registry);
            container.Instance.RegisterInstance<IEventAggregator>(new EventAggregator());
            container.Instance.RegisterInstance<IGlobalExecutionService>(new GlobalExecutionService());

            // RegisterTypes runs before OnInitialized, so its registrations are already in the
            // container when initialization resolves from it.
            var module = new QuantumDesignDriverModule();
            module.RegisterTypes(container);
            module.OnInitialized(container);

            var settings = new QuantumDesignMultiVuSettings { Name = "Cryostat", FieldRampDelayInMs = 500 };
            settings.QdInterfaceSettings.IpAddress = "127.0.0.1";
            // CreateDriver calls the factory stored under "QDMultiVu" and throws
            // KeyNotFoundException if no driver with that DriverName was registered; the cast
            // throws if the factory returns another driver type.
            var driver = (QuantumDesignMultiVuDriver)registry.CreateDriver("QDMultiVu", settings);
            // The monitor pane is stored under "DriverName:Name", so here the key ends in
            // ":Cryostat", taken from the settings name through Settings.Name.
            driver.AddToMonitorPane(new MonitorPaneTemplateService());

            driver.Connected = true;
            Console.WriteLine($"Connected to {driver.LastIdQueryResponse}");
            driver.GoToField(Field.Oersted(1000), 500);
            driver.GoToTemperature(Temperature.Kelvin(301));
            Console.WriteLine($"Field {driver.ConvertToString(driver.Field)} ({driver.FieldStatus}), " +
                              $"temperature {driver.ConvertToString(driver.Temperature)} ({driver.TemperatureStatus})");
            Console.WriteLine($"FIELD? answers {driver.Query("FIELD?")}");
            Console.WriteLine($"At finish: {driver.GetFinishOperation().Description}");
            driver.Connected = false;
        }
    }
}
