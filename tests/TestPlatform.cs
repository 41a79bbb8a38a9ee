/*
 * Takes on the host platform's role for tests. It registers the platform's services in a Unity
 * container, registers the instrument link itself, initializes the driver module, and offers
 * helpers that build, wire and connect drivers and poll for asynchronous results. Every
 * registration must come before OnInitialized so the module can resolve them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using PrisaDex;
using PrisaDex.MLInfrastructure.Interfaces;
using Prism.Events;
using Prism.Ioc;
using QuantumDesign.QDInstrument;
using Unity;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    /// <summary>Does the platform's part: its services in a container, the module initialized in it.</summary>
    internal sealed class TestPlatform
    {
        /// <summary>
        /// Guards its list with a lock, so messages logged from other threads can be checked
        /// safely.
        /// </summary>
        public sealed class RecordingLogger : ILoggerFacade
        {
            private readonly List<(string, Category)> entries = new List<(string, Category)>();

            /// <summary>
            /// Matches on a substring of the message together with the exact category.
            /// </summary>
            public bool Has(string text, Category category)
            {
                lock (entries)
                    return entries.Exists(e => e.Item1.Contains(text) && e.Item2 == category);
            }

            public void Log(string message, Category category, Priority priority)
            {
                lock (entries)
                    entries.Add((message, category));
            }
        }

        public TestPlatform()
        {
            // Property initializers run before the constructor body, so Preferences, Logger and
            // Registry already exist when they are registered as instances.
            var unity = Container.Instance;
            // Registered as a type, not an instance, so each resolve gets a new timer.
            unity.RegisterType<ITimer, MCSPlatformCommon.Interfaces.Timer>();
            unity.RegisterInstance<IDispatcherService>(new DispatcherService());
            unity.RegisterInstance<IUserPreferences>(Preferences);
            unity.RegisterInstance<ILoggerFacade>(Logger);
            unity.RegisterInstance<IDataFeedEngine>(new DataFeedEngine());
            unity.RegisterInstance<IDriverRegistry>(Registry);
            unity.RegisterInstance<IEventAggregator>(new EventAggregator());
            unity.RegisterInstance<IGlobalExecutionService>(new GlobalExecutionService());
            // RegisterTypes names WPF views, so it cannot run under Mono: its registration of the
            // instrument link is made here.
            Container.Register<IQdPpms, QdPpms>();
            // The module's registrations go into the same container, so the view models and
            // drivers resolved later share these services.
            new QuantumDesignDriverModule().OnInitialized(Container);
        }

        public UnityContainerAdapter Container { get; } = new UnityContainerAdapter();

        public DriverRegistry Registry { get; } = new DriverRegistry();

        public UserPreferences Preferences { get; } = new UserPreferences();

        public RecordingLogger Logger { get; } = new RecordingLogger();

        /// <summary>
        /// Ramp delays of 20 ms keep waits short for drivers built from these settings.
        /// </summary>
        public static QuantumDesignMultiVuSettings Settings(QDInstrumentBase.QDInstrumentType instrument)
        {
            var settings = new QuantumDesignMultiVuSettings { Name = "Cryostat", FieldRampDelayInMs = 20, TemperatureRampDelayInMs = 20 };
            settings.QdInterfaceSettings.Instrument = instrument;
            return settings;
        }

        public QuantumDesignMultiVuDriver NewDriver(QDInstrumentBase.QDInstrumentType instrument = QDInstrumentBase.QDInstrumentType.DynaCool) =>
            (QuantumDesignMultiVuDriver)Registry.CreateDriver("QDMultiVu", Settings(instrument));

        /// <summary>Connects a driver that has its data channels, and waits for the first refresh.</summary>
        public QuantumDesignMultiVuDriver Connected(QDInstrumentBase.QDInstrumentType instrument = QDInstrumentBase.QDInstrumentType.DynaCool)
        {
            var driver = WithChannels(NewDriver(instrument));
            driver.Connected = true;
            // The temperature control state channel gets a value on the first refresh, so it
            // serves as the signal that readings are in place.
            WaitFor(() => driver.TemperatureControlStateDataChannel.Value != null);
            return driver;
        }

        /// <summary>
        /// Polls every 10 ms and fails the test if the condition is still false after 10 seconds.
        /// </summary>
        public static void WaitFor(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "timed out");
                Thread.Sleep(10);
            }
        }

        /// <summary>Gives the driver the data channels that AddToMonitorPane would create (it names a WPF view).</summary>
        public static QuantumDesignMultiVuDriver WithChannels(QuantumDesignMultiVuDriver driver)
        {
            driver.FieldMagnitudeDataChannel = Channel(driver);
            driver.FieldSetpointDataChannel = Channel(driver);
            driver.FieldControlStateDataChannel = Channel(driver);
            driver.TemperatureMagnitudeDataChannel = Channel(driver);
            driver.TemperatureSetpointDataChannel = Channel(driver);
            driver.TemperatureControlStateDataChannel = Channel(driver);
            return driver;
        }

        /// <summary>
        /// Each channel takes the driver's name, so every channel belongs to the driver it was made
        /// for.
        /// </summary>
        private static DataChannel Channel(QuantumDesignMultiVuDriver driver) =>
            new DataChannel(driver.Name, "channel", "channel", DataType.Real, 500);
    }
}
