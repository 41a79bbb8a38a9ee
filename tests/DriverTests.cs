/*
 * Tests of the cryostat driver run against the simulated instrument in the QuantumDesign stub,
 * which starts at 300 K with a rate of 10 K/min and at 0 Oe with a rate of 100 Oe/s. Each test
 * gets a driver from the platform, usually already connected, and drives it. It then checks the
 * driver's properties or reads the instrument's stored setpoints back through Query("TEMP?") and
 * Query("FIELD?"). Those return "setpoint,rate,approach" and "setpoint,rate,approach,mode". Most
 * tests end by setting Connected to false so the refresh stops. Two tests register their own timer
 * or instrument link in the container before the driver is made, so the driver picks those up
 * instead.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using QuantumDesign.QDInstrument;
using Unity;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// platform, container and logger.
        /// </summary>
        private readonly TestPlatform platform = new TestPlatform();

        [Fact]
        public void Connecting_logs_answers_the_id_and_starts_the_refresh_and_disconnecting_stops_it()
        {
            var driver = platform.NewDriver();
            // The logger name gets a fresh GUID so that the log file read at the end of the test
            // is the one this driver's logger wrote to.
            driver.QdSettings.QdInterfaceSettings.CommunicationLoggerName = "QdDriverTest" + Guid.NewGuid();
            TestPlatform.WithChannels(driver);

            driver.Connected = true;
            // Temperature stays null until the first refresh has run, so this wait proves the
            // refresh started after connecting.
            TestPlatform.WaitFor(() => driver.Temperature != null);
            driver.Connected = false;

            Assert.Equal("DynaCool", driver.LastIdQueryResponse);
            // Reading a value after disconnecting throws, because the driver refuses calls while
            // disconnected.
            Assert.Throws<InvalidOperationException>(() => driver.Field);
            var log = File.ReadAllText(((CommunicationLogger)driver.CommunicationLogger).FilePath);
            Assert.Contains("\tIpAddress=127.0.0.1", log);
            Assert.Contains("QD MultiVu connection status = True", log);
            // The simulated reading starts at 300 K with a setpoint of 300 K, so the status is
            // Stable and the call returns 0.
            Assert.Contains("GetTemperature T=300 S=Stable, returns 0", log);
            // The disconnect message must be the last line, so no refresh may log anything after
            // disconnecting.
            Assert.EndsWith("Disconnecting from QD MultiVu" + Environment.NewLine, log);
        }

        [Fact]
        public void A_failed_connect_that_is_retried_leaves_one_refresh_handler()
        {
            var timer = new CountingTimer();
            // Both registrations must be in place before NewDriver, because the driver gets its
            // timer and instrument link from this container.
            platform.Container.Instance.RegisterInstance<ITimer>(timer);
            platform.Container.Instance.RegisterInstance<IQdPpms>(new UnreachableLink());
            var driver = platform.NewDriver();

            driver.Connected = true;
            // The second connect is a retry after the first one failed; each attempt must not
            // subscribe another Tick handler.
            driver.Connected = true;

            Assert.False(driver.Connected);
            Assert.Equal(1, timer.Handlers);
        }

        [Fact]
        public void Each_refresh_fills_readings_statuses_setpoints_rates_and_channels()
        {
            var driver = platform.Connected();

            // Every expected value is the simulation's starting state: the magnet is at 0 Oe with
            // a setpoint of 0 and 100 Oe/s, and it is persistent, so the status is
            // StablePersistent. The temperature is at 300 K with a setpoint of 300 and 10 K/min.
            Assert.Equal(Field.Oersted(0), driver.Field);
            Assert.Equal(Field.Oersted(0), driver.FieldSetPoint);
            Assert.Equal(Field.Oersted(100), driver.FieldRampRate);
            Assert.Equal(QdFieldStatus.StablePersistent, driver.FieldStatus);
            Assert.Equal(Temperature.Kelvin(300), driver.Temperature);
            Assert.Equal(Temperature.Kelvin(300), driver.SetPointTemperature);
            Assert.Equal(Temperature.Kelvin(10), driver.TemperatureRampRatePerMinute);
            Assert.Equal(QdTemperatureStatus.Stable, driver.TemperatureStatus);
            Assert.Equal(Field.Oersted(0), driver.FieldMagnitudeDataChannel.Value);
            Assert.Equal(Field.Oersted(0), driver.FieldSetpointDataChannel.Value);
            Assert.Equal(FieldControlState.Ready, driver.FieldControlStateDataChannel.Value);
            Assert.Equal(Temperature.Kelvin(300), driver.TemperatureMagnitudeDataChannel.Value);
            Assert.Equal(Temperature.Kelvin(300), driver.TemperatureSetpointDataChannel.Value);
            Assert.Equal(TemperatureControlState.Ready, driver.TemperatureControlStateDataChannel.Value);
            Assert.True(platform.Logger.Has("QDMultiVu (Cryostat):  Calling Qd.GetField", Category.Debug));
            driver.Connected = false;
        }

        [Fact]
        public void StartGoToField_sends_the_settings_rate_or_the_given_one_in_the_setpoint_units()
        {
            var driver = platform.Connected();

            driver.StartGoToField(Field.Oersted(500));
            // No rate was given, so the settings rate is sent, which is 2000 Oe/s as the reply
            // shows; approach 0 is Linear and mode 0 is Persistent.
            Assert.Equal("500,2000,0,0", driver.Query("FIELD?"));
            // At 2000 Oe/s the 500 Oe step takes about a quarter of a second.
            TestPlatform.WaitFor(() => Field.Oersted(500).Equals(driver.Field));

            // The setpoint and the rate are both in tesla: 0.01 T is 100 Oe and 0.05 T/s is 500
            // Oe/s, since 1 T is 10 000 Oe.
            driver.StartGoToField(Field.Tesla(0.01), 0.05);
            Assert.Equal(Field.Oersted(100), driver.FieldSetPoint);
            Assert.Equal(Field.Oersted(500), driver.FieldRampRate);
            Assert.Equal("100,500,0,0", driver.Query("FIELD?"));
            driver.Connected = false;
        }

        [Fact]
        public void GoToField_blocks_until_the_field_is_stable_in_both_forms()
        {
            var driver = platform.Connected();
            driver.QdSettings.FieldRampDelayInMs = 300;
            // Driven mode makes the final status StableDriven and the mode field of the FIELD?
            // reply 1.
            driver.QdSettings.DefaultFieldMode = QdFieldMode.Driven;

            driver.GoToField(Field.Oersted(50));
            Assert.Equal(Field.Oersted(50), driver.Field);

            // -0.01 T is -100 Oe and 0.1 T/s is 1000 Oe/s, which gives the reply "-100,1000,0,1".
            driver.GoToField(Field.Tesla(-0.01), 0.1);
            Assert.Equal(Field.Oersted(-100), driver.Field);
            Assert.Equal(QdFieldStatus.StableDriven, driver.FieldStatus);
            Assert.Equal("-100,1000,0,1", driver.Query("FIELD?"));
            driver.Connected = false;
        }

        [Fact]
        public void StartGoToTemperature_in_each_form_sets_the_instrument()
        {
            var driver = platform.Connected();

            driver.StartGoToTemperature(Temperature.Kelvin(290));
            // Without a rate the settings rate of 10 K/min is sent; approach 0 is FastSettle.
            Assert.Equal("290,10,0", driver.Query("TEMP?"));
            driver.StartGoToTemperature(Temperature.Kelvin(280), 5);
            Assert.Equal("280,5,0", driver.Query("TEMP?"));
            // From here on the approach field of the reply is 1, taken from the settings.
            driver.QdSettings.DefaultTemperatureApproach = QdTemperatureApproach.NoOvershoot;
            driver.StartGoToTemperature("Sample", Temperature.Kelvin(270));
            Assert.Equal("270,10,1", driver.Query("TEMP?"));
            driver.StartGoToTemperature("Sample", Temperature.Kelvin(260), 2);
            Assert.Equal("260,2,1", driver.Query("TEMP?"));
            Assert.Equal(Temperature.Kelvin(260), driver.SetPointTemperature);
            driver.StartGoToTemperature(new Temperature(26.5, TemperatureUnits.Celsius), 4);
            // 26.5 °C is 26.5 + 273.15 = 299.65 K. A rate of 4 °C/min is 4 K/min, because a
            // Celsius degree and a kelvin are the same size.
            Assert.Equal("299.65,4,1", driver.Query("TEMP?"));
            driver.Connected = false;
        }

        [Fact]
        public void Temperature_ramp_rates_are_clamped_to_the_maximum()
        {
            var driver = platform.Connected();
            // The cap of 20 is below the simulator's own limit of 50 K/min, so the clamping seen
            // here is done by the driver.
            driver.QdSettings.MaxTemperatureRampRateInKPerMinute = 20;

            driver.StartGoToTemperature(Temperature.Kelvin(290), 30);
            Assert.Equal("290,20,0", driver.Query("TEMP?"));
            driver.QdSettings.TemperatureRampRateInKPerMinute = 40;
            // The settings rate of 40 is clamped as well, not only a rate passed in.
            driver.StartGoToTemperature(Temperature.Kelvin(280));
            Assert.Equal("280,20,0", driver.Query("TEMP?"));
            driver.Connected = false;
        }

        [Fact]
        public void GoToTemperature_blocks_until_the_temperature_is_stable()
        {
            var driver = platform.Connected();

            // The 0.1 K step at 10 K/min takes about 0.6 s. The simulation snaps to the setpoint
            // on the step that reaches it, so the reading ends exactly equal to it and the status
            // becomes Stable.
            driver.GoToTemperature("Sample", Temperature.Kelvin(300.1));

            Assert.Equal(Temperature.Kelvin(300.1), driver.Temperature);
            Assert.Equal(QdTemperatureStatus.Stable, driver.TemperatureStatus);
            driver.Connected = false;
        }

        [Fact]
        public void CancelLongRunningProcesses_ends_a_blocking_ramp()
        {
            var driver = platform.Connected();
            // Going from 300 K to 301 K at 10 K/min takes about 6 s, so the ramp is still blocking
            // when it is cancelled 300 ms later.
            var ramp = Task.Run(() => driver.GoToTemperature(Temperature.Kelvin(301)));
            Thread.Sleep(300);

            driver.CancelLongRunningProcesses();

            // ThrowsAny also accepts a type derived from OperationCanceledException, such as
            // TaskCanceledException. GetAwaiter().GetResult() rethrows the task's own exception,
            // not an AggregateException.
            Assert.ThrowsAny<OperationCanceledException>(() => ramp.GetAwaiter().GetResult());
            driver.Connected = false;
        }

        [Fact]
        public void Temperature_controller_queries_answer_for_the_sample_and_refuse_other_names()
        {
            var driver = platform.Connected();

            Assert.Equal(new[] { "Sample" }, driver.TemperatureSensors);
            Assert.Equal(Temperature.Kelvin(300), driver.GetTemperature("Sample"));
            Assert.Equal(300, driver.GetTemperatureInSensorUnits("Sample"));
            // 400 K is the simulator's maximum temperature.
            Assert.Equal(Temperature.Kelvin(400), driver.GetMaxTemperature("Sample"));
            Assert.Equal(Temperature.Kelvin(300), driver.GetSetPointTemperature("Sample"));
            Assert.False(driver.GetIsTemperatureRamping("Sample"));
            Assert.Equal(TemperatureControlState.Ready, driver.GetControlState("Sample"));
            Assert.Equal(string.Empty, driver.GetTemperatureSensorFriendlyName("Sample"));
            // Only "Sample" is a sensor name; any other name is refused with ArgumentException,
            // for reads and for setpoints alike.
            Assert.Throws<ArgumentException>(() => driver.GetTemperature("Stage"));
            Assert.Throws<ArgumentException>(() => driver.GetControlState("Stage"));
            Assert.Throws<ArgumentException>(() => driver.StartGoToTemperature("Stage", Temperature.Kelvin(10)));
            driver.Connected = false;
        }

        [Fact]
        public void Field_state_of_a_stable_magnet_and_the_limits()
        {
            var driver = platform.Connected();

            Assert.Equal(FieldControlState.Ready, driver.FieldControlState);
            Assert.False(driver.HasFieldControlError);
            Assert.False(driver.IsFieldRamping);
            Assert.Equal(QdFieldMode.Persistent, driver.FieldMode);
            // 90000 Oe and 400 K are the simulator's fixed field and temperature limits.
            Assert.Equal(Field.Oersted(90000), driver.MaximumFieldSetpoint);
            Assert.Equal(Temperature.Kelvin(400), driver.MaxTemperature);
            driver.Connected = false;
        }

        [Fact]
        public void The_blocking_wait_ends_on_a_failure_status_which_is_a_field_control_error()
        {
            // An instrument of unknown type reads NaN. The simulator's own status is still
            // Charging or StablePersistent for the field and Tracking or Stable for the
            // temperature, so the failure statuses asserted here come from the driver's handling
            // of those readings.
            var driver = platform.Connected(QDInstrumentBase.QDInstrumentType.Unknown);
            driver.QdSettings.FieldRampDelayInMs = 300;

            driver.GoToField(Field.Oersted(10));

            Assert.Equal(QdFieldStatus.MagnetFailure, driver.FieldStatus);
            Assert.True(driver.HasFieldControlError);
            Assert.Equal(QdTemperatureStatus.TempFailure, driver.TemperatureStatus);
            driver.Connected = false;
        }

        [Fact]
        public void Query_returns_the_reply_and_keeps_the_error_text()
        {
            var driver = platform.Connected();
            var raised = 0;
            // The count goes up only for LastQueryError notifications. It must reach 2: once when
            // the error text is set and once when it is cleared.
            driver.PropertyChanged += (s, e) => raised += e.PropertyName == nameof(driver.LastQueryError) ? 1 : 0;

            // An unknown command gives an empty reply, and the simulator's error text is kept.
            Assert.Equal(string.Empty, driver.Query("NOPE"));
            Assert.Equal("Unknown command: NOPE", driver.LastQueryError);
            Assert.Equal("300,10,0", driver.Query("TEMP?"));
            Assert.Equal(string.Empty, driver.LastQueryError);
            Assert.Equal(2, raised);
            driver.Connected = false;
        }

        [Fact]
        public void The_finish_operation_describes_and_applies_the_finish_values()
        {
            var driver = platform.Connected();
            // With no finish values applied, the description says the instrument is left
            // unchanged.
            Assert.Equal("No changes to instrument", driver.GetFinishOperation().Description);
            driver.QdSettings.ApplyFieldAtFinish = true;
            driver.QdSettings.FieldAtFinish = Field.Oersted(200);
            driver.QdSettings.ApplyTemperatureAtFinish = true;
            driver.QdSettings.TemperatureAtFinish = Temperature.Kelvin(250);

            var finish = driver.GetFinishOperation();
            finish.Execute(CancellationToken.None);

            Assert.Equal("Ramp field to 200 Oe, Ramp temperature to 250 K", finish.Description);
            Assert.Equal("Cryostat", finish.InstrumentName);
            // The finish operation uses the settings rates and approaches, so 200 Oe goes at 2000
            // Oe/s and 250 K at 10 K/min.
            Assert.Equal("200,2000,0,0", driver.Query("FIELD?"));
            Assert.Equal("250,10,0", driver.Query("TEMP?"));
            driver.Connected = false;
        }

        [Fact]
        public void Readings_are_formatted_with_the_preferred_digits_or_dashes_when_disconnected()
        {
            var driver = platform.Connected();

            // A field is shown with four decimals, in kOe for 1500 Oe. A temperature is shown with
            // one decimal.
            Assert.Equal("1.5000 kOe", driver.ConvertToString(Field.Oersted(1500)));
            Assert.Equal("300.0 K", driver.ConvertToString(driver.Temperature));
            Assert.Equal("--", driver.ConvertToString((Field)null));
            driver.Connected = false;
            // Once disconnected, even a real value is shown as dashes.
            Assert.Equal("--", driver.ConvertToString(Temperature.Kelvin(300)));
        }

        [Fact]
        public void Calls_while_disconnected_and_null_setpoints_are_refused()
        {
            var driver = platform.NewDriver();
            Assert.Throws<InvalidOperationException>(() => driver.Temperature);
            Assert.Throws<InvalidOperationException>(() => driver.StartGoToField(Field.Oersted(1)));
            Assert.Throws<InvalidOperationException>(() => driver.Query("TEMP?"));

            driver = platform.Connected();
            var error = Assert.Throws<InvalidOperationException>(() => driver.StartGoToField(null));
            Assert.Equal("Cannot go to a null field", error.Message);
            // A Temperature whose value is null counts as a null setpoint, just like a null
            // object.
            error = Assert.Throws<InvalidOperationException>(() => driver.GoToTemperature(new Temperature(null, default)));
            Assert.Equal("Cannot go to a null temperature", error.Message);
            driver.Connected = false;
        }

        [Fact]
        public void A_classic_ppms_non_zero_temperature_response_is_not_reported()
        {
            var driver = platform.Connected(QDInstrumentBase.QDInstrumentType.PPMS);

            // 1000 K is above the simulator's 400 K limit, so SetTemperature returns 1 (Refused).
            driver.StartGoToTemperature(Temperature.Kelvin(1000));

            // For a classic PPMS the response 1 is logged at Debug level as a completed call, and
            // no failure is logged.
            Assert.True(platform.Logger.Has("Call Complete: Qd.SetTemperature(1000, 10, FastSettle). Response: 1", Category.Debug));
            Assert.False(platform.Logger.Has("Call failed", Category.Exception));
            driver.Connected = false;
        }

        /// <summary>The platform's timer, counting its Tick handlers.</summary>
        private sealed class CountingTimer : ITimer
        {
            public event EventHandler Tick;

            /// <summary>
            /// This counts the subscribed Tick handlers, so the test can see whether a retried
            /// connect subscribed twice.
            /// </summary>
            public int Handlers => Tick?.GetInvocationList().Length ?? 0;

            public TimeSpan Interval { get; set; }

            public bool IsEnabled { get; private set; }

            /// <summary>
            /// Start and Stop only flip IsEnabled; nothing here raises Tick, so no refresh ever
            /// runs on this timer.
            /// </summary>
            public void Start() => IsEnabled = true;

            public void Stop() => IsEnabled = false;
        }

        /// <summary>An instrument link whose instrument does not answer, so each connect fails.</summary>
        private sealed class UnreachableLink : IQdPpms
        {
            /// <summary>
            /// Connect always fails. All the other members throw NotSupportedException, so any
            /// instrument call made after a failed connect would fail the test.
            /// </summary>
            public bool Connect(QuantumDesignMultiVuInterfaceSettings interfaceSettings, ICommunicationLogger communicationLogger) => false;

            public void Disconnect()
            {
            }

            public int SetTemperature(double temperatureInKelvin, double rateInKelvinPerMin, QdTemperatureApproach approach) => throw new NotSupportedException();

            public int GetTemperature(out double temperatureInKelvin, out QDInstrumentBase.TemperatureStatus status) => throw new NotSupportedException();

            public int SetField(double fieldInOe, double rateInOePerSec, QdFieldApproach approach, QdFieldMode fieldMode) => throw new NotSupportedException();

            public int GetField(out double fieldInOe, out QDInstrumentBase.FieldStatus status) => throw new NotSupportedException();

            public int GetTemperatureSetpoints(out double temperature, out double rate, out QdTemperatureApproach approach) => throw new NotSupportedException();

            public int GetFieldSetpoints(out double field, out double rate, out QdFieldApproach approach, out QdFieldMode mode) => throw new NotSupportedException();

            public int GetTempLimits(out double minTemp, out double maxTemp, out double minRate, out double maxRate) => throw new NotSupportedException();

            public int GetMagnetLimits(out double maxField, out double minRate, out double maxRate) => throw new NotSupportedException();

            public int SendCommand(string command, out string reply, out string error) => throw new NotSupportedException();
        }
    }
}
