/*
 * Drives QdPpms, the instrument link, after connecting it with interface settings and a logger
 * that records each message. The tests cover setpoints going out and coming back, return codes
 * shown in the log, readings replaced by failure statuses, and raw command replies. Every test
 * connects through Connect first, because each call depends on an open link.
 */
using System.Collections.Generic;
using MCSPlatformCommon.Communicators;
using PrisaDex;
using QuantumDesign.QDInstrument;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    public class QdPpmsTests
    {
        /// <summary>
        /// Records messages in arrival order, so tests can match exact text and check which line
        /// came last.
        /// </summary>
        private sealed class RecordingLogger : ICommunicationLogger
        {
            public List<string> Lines { get; } = new List<string>();

            public void Log(string message) => Lines.Add(message);
        }

        /// <summary>
        /// Fails at once if Connect returns false, so later assertions never run against a link
        /// that is not open.
        /// </summary>
        private static (QdPpms Ppms, RecordingLogger Logger) Connect(QDInstrumentBase.QDInstrumentType instrument)
        {
            var logger = new RecordingLogger();
            var ppms = new QdPpms();
            Assert.True(ppms.Connect(new QuantumDesignMultiVuInterfaceSettings { Instrument = instrument }, logger));
            return (ppms, logger);
        }

        [Fact]
        public void Setpoints_reach_the_instrument_and_come_back_with_every_call_logged()
        {
            var (ppms, logger) = Connect(QDInstrumentBase.QDInstrumentType.DynaCool);

            // A zero return means the instrument accepted the setpoint; 1000 K is refused with a
            // nonzero code, and the log shows it as "returns 1".
            Assert.Equal(0, ppms.SetField(10, 5000, QdFieldApproach.Oscillate, QdFieldMode.Driven));
            Assert.Equal(0, ppms.SetTemperature(250, 20, QdTemperatureApproach.NoOvershoot));
            Assert.NotEqual(0, ppms.SetTemperature(1000, 20, QdTemperatureApproach.NoOvershoot));
            // The getters return the last accepted setpoints, so the refused 1000 K does not
            // replace 250 K.
            ppms.GetFieldSetpoints(out var field, out var fieldRate, out var fieldApproach, out var mode);
            ppms.GetTemperatureSetpoints(out var temperature, out var rate, out var approach);
            // The reading needs a short time to settle; by then it is expected to equal the 10
            // setpoint with StableDriven status.
            System.Threading.Thread.Sleep(20);
            ppms.GetField(out var reading, out var status);

            Assert.Equal((10.0, 5000.0, QdFieldApproach.Oscillate, QdFieldMode.Driven), (field, fieldRate, fieldApproach, mode));
            Assert.Equal((250.0, 20.0, QdTemperatureApproach.NoOvershoot), (temperature, rate, approach));
            Assert.Equal((10.0, QDInstrumentBase.FieldStatus.StableDriven), (reading, status));
            Assert.Contains("SetField F=10 R=5000, A=Oscillate, M=Driven returns 0", logger.Lines);
            Assert.Contains("SetTemperature T=1000 R=20, A=NoOvershoot returns 1", logger.Lines);

            // Disconnect writes one final log line.
            ppms.Disconnect();
            Assert.Equal("Disconnecting from QD MultiVu", logger.Lines[logger.Lines.Count - 1]);
        }

        [Fact]
        public void A_nan_reading_becomes_a_failure_status()
        {
            // With the Unknown instrument type both readings come back as 0 with a failure status
            // instead of a usable value.
            var (ppms, _) = Connect(QDInstrumentBase.QDInstrumentType.Unknown);

            ppms.GetTemperature(out var temperature, out var temperatureStatus);
            ppms.GetField(out var field, out var fieldStatus);

            Assert.Equal((0.0, QDInstrumentBase.TemperatureStatus.TempFailure), (temperature, temperatureStatus));
            Assert.Equal((0.0, QDInstrumentBase.FieldStatus.MagnetFailure), (field, fieldStatus));
        }

        [Fact]
        public void A_raw_command_gets_its_reply_or_error_text()
        {
            var (ppms, _) = Connect(QDInstrumentBase.QDInstrumentType.PPMS);

            // On success the reply holds the response and the error text is empty; an unknown
            // command returns nonzero with an error message.
            Assert.Equal(0, ppms.SendCommand("TEMP?", out var reply, out var error));
            Assert.Equal(("300,10,0", ""), (reply, error));
            Assert.NotEqual(0, ppms.SendCommand("BOGUS", out reply, out error));
            Assert.Equal("Unknown command: BOGUS", error);
        }
    }
}
