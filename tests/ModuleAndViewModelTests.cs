/*
 * Covers the driver module's registrations, the monitor view model's readings and command gating,
 * the two settings pages' edits, and navigation to the settings view. Each page is resolved from
 * the TestPlatform container and receives its settings object through navigation parameters, the
 * same way the host passes them. Edits made on a page are checked on that settings object, because
 * the pages write through to the object they were given rather than keeping their own copy.
 */
using System;
using System.Linq;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using PrisaDex.ViewModels;
using Prism.Regions;
using QuantumDesign.QDInstrument;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    public class ModuleAndViewModelTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own container,
        /// registry and module initialization.
        /// </summary>
        private readonly TestPlatform platform = new TestPlatform();

        /// <summary>
        /// Keeps only the most recent RequestNavigate call so the test can check the region, the
        /// target and the parameters; the callback is never called.
        /// </summary>
        private sealed class RecordingRegionManager : IRegionManager
        {
            public (string Region, string Target, NavigationParameters Parameters) Request { get; private set; }

            public void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback,
                NavigationParameters navigationParameters) =>
                Request = (regionName, target, navigationParameters);
        }

        [Fact]
        public void The_module_registers_a_driver_and_a_factory_of_drivers_with_the_given_settings()
        {
            // GetDriver returns the prototype the module registered, which holds no settings;
            // CreateDriver builds a new driver on each call.
            var prototype = Assert.IsType<QuantumDesignMultiVuDriver>(platform.Registry.GetDriver("QDMultiVu"));
            var settings = TestPlatform.Settings(QDInstrumentBase.QDInstrumentType.PPMS);

            // The first driver keeps the exact settings object it was given, while the second,
            // built from a copy, only compares equal to it.
            var first = platform.Registry.CreateDriver("QDMultiVu", settings);
            var second = platform.Registry.CreateDriver("QDMultiVu", settings.Copy());

            Assert.Null(prototype.Settings);
            Assert.Same(settings, first.Settings);
            Assert.NotSame(first, second);
            Assert.Equal(settings, second.Settings);
            Assert.Equal("Quantum Design MultiVu", first.FriendlyName);
        }

        [Fact]
        public void The_monitor_shows_channel_readings_seeds_entries_on_connect_and_gates_go_to_field()
        {
            // The monitor reads the driver's data channels, so they must be attached before the
            // view model is built.
            var driver = TestPlatform.WithChannels(platform.NewDriver());
            var monitor = new QuantumDesignMultiVuMonitorViewModel(driver, null, platform.Preferences);
            Assert.Equal("--", monitor.Field);

            // Connecting seeds the ramp-rate entries at once, but the readings appear only after
            // the first asynchronous refresh, so the test waits for it.
            driver.Connected = true;
            Assert.Equal(Field.Oersted(2000), monitor.FieldRampRateUserEntry);
            Assert.Equal(10, monitor.TemperatureRampRateSetPoint);
            TestPlatform.WaitFor(() => driver.TemperatureControlStateDataChannel.Value != null);

            Assert.True(monitor.GoToFieldCommand.CanExecute(null));
            Assert.Equal("0 Oe", monitor.Field);
            Assert.Equal("300 K", monitor.Temperature);
            Assert.Equal("300 K", monitor.SetPointTemperature);
            Assert.Equal("Stable persistent", monitor.FieldStatus);
            // For DynaCool the limit is ±90000 Oe (9 T): 9 T is allowed and 9.1 T is refused.
            monitor.FieldSetPointUserEntry = Field.Tesla(9);
            Assert.True(monitor.GoToFieldCommand.CanExecute(null));
            monitor.FieldSetPointUserEntry = Field.Tesla(9.1);
            Assert.False(monitor.GoToFieldCommand.CanExecute(null));
            // A field of -100 Oe is inside the range, yet a zero ramp rate alone is enough to
            // disable the command.
            monitor.FieldSetPointUserEntry = Field.Oersted(-100);
            monitor.FieldRampRateUserEntry = Field.Oersted(0);
            Assert.False(monitor.GoToFieldCommand.CanExecute(null));
            Assert.Equal("Input a field between -90000 Oe and 90000 Oe", monitor.FieldSetPointToolTip);

            // Disconnecting resets the readings to "--" and disables the temperature command as
            // well.
            driver.Connected = false;
            Assert.Equal("--", monitor.Field);
            Assert.False(monitor.GoToTemperatureCommand.CanExecute(null));
        }

        [Fact]
        public void The_settings_tab_converts_entries_to_the_stored_units_revalidates_and_toggles_both_finish_flags()
        {
            var settings = new QuantumDesignMultiVuSettings();
            var tab = platform.Container.Resolve<QuantumDesignMultiVuSettingsViewModel>();
            tab.OnNavigatedTo(new NavigationContext(new NavigationParameters { { "DeviceSettings", settings } }));

            // Tesla entries are stored in Oe (15 T = 150000 Oe) even when they are over the
            // model's 140000 Oe limit, and validation reruns to report the excess.
            tab.MaxFieldInOe = Field.Tesla(15);
            Assert.Equal(150000, settings.MaxFieldInOe, 6);
            Assert.Equal("Max field must be less than or equal to 140000 Oe", settings.ValidationResult.Errors.Single().ErrorMessage);
            // Celsius entries are stored in kelvin: -270 °C + 273.15 = 3.15 K.
            tab.MinTemperatureInK = new Temperature(-270, PrisaDex.MLInfrastructure.Enums.TemperatureUnits.Celsius);
            Assert.Equal(3.15, settings.MinTemperatureInK, 6);

            // The toggle sets both finish flags. Clearing either flag afterwards turns the toggle
            // to null, the mixed state.
            tab.ToggleFinishOperationsApplyIsChecked = true;
            Assert.True(settings.ApplyFieldAtFinish && settings.ApplyTemperatureAtFinish);
            tab.ApplyFieldAtFinish = false;
            Assert.Null(tab.ToggleFinishOperationsApplyIsChecked);
            Assert.Equal(new[] { "Field", "Temperature" }, tab.AvailableHeaderOptions.Select(o => o.Key));
            Assert.Equal("No overshoot", tab.AvailableTemperatureApproaches[1].Key);
        }

        [Fact]
        public void ShowProperties_asks_for_the_settings_view_with_the_settings()
        {
            var settings = new QuantumDesignMultiVuSettings();
            var regions = new RecordingRegionManager();

            // The settings object is passed to navigation under the "DeviceSettings" key, the same
            // key the settings tab reads in OnNavigatedTo.
            settings.ShowProperties(regions, settings);

            Assert.Equal(("DeviceSettingsTabRegion", "QuantumDesignMultiVuSettingsView"), (regions.Request.Region, regions.Request.Target));
            Assert.Same(settings, regions.Request.Parameters["DeviceSettings"]);
        }

        [Fact]
        public void The_interface_page_offers_every_instrument_but_svsm_and_edits_the_settings()
        {
            var settings = new QuantumDesignMultiVuSettings();
            var page = platform.Container.Resolve<QuantumDesignMultiVuInterfaceSettingsViewModel>();
            page.OnNavigatedTo(new NavigationContext(new NavigationParameters { { "InterfaceSettings", settings.QdInterfaceSettings } }));

            // The page receives only the interface settings, yet choosing VersaLab changes the
            // outer settings' field limit to 30000 Oe.
            page.Instrument = QDInstrumentBase.QDInstrumentType.VersaLab;
            // An empty address with Remote on must leave the interface settings invalid.
            page.IpAddress = "";
            page.Remote = true;

            Assert.DoesNotContain(QDInstrumentBase.QDInstrumentType.SVSM, page.InstrumentTypes);
            Assert.Equal(5, page.InstrumentTypes.Count());
            Assert.Equal(30000, settings.MaxFieldInOe, 6);
            Assert.True(settings.QdInterfaceSettings.Remote);
            Assert.False(settings.QdInterfaceSettings.ValidationResult.IsValid);
        }
    }
}
