// Stand-in for the instrument vendor's client library and the instrument behind it (a device, which
// cannot be had here). It simulates one cryostat: the setpoints it is given are kept, the readings
// move towards them at the given rates, and a setpoint outside its limits is refused with a
// non-zero code; an instrument of unknown type reads NaN. Only the members the plug-in calls exist.
using System;
using System.Globalization;

namespace QuantumDesign.QDInstrument
{
    public class QDInstrumentBase
    {
        public enum QDInstrumentType { PPMS, VersaLab, DynaCool, SVSM, OptiCool, Unknown }

        public enum TemperatureApproach { FastSettle = 0, NoOvershoot = 1 }

        public enum TemperatureStatus
        {
            TemperatureUnknown = 0, Stable = 1, Tracking = 2, Near = 5, Chasing = 6, Filling = 7,
            Standby = 10, Disabled = 13, ImpedanceNotFunction = 14, TempFailure = 15
        }

        public enum FieldApproach { Linear = 0, NoOvershoot = 1, Oscillate = 2 }

        public enum FieldMode { Persistent = 0, Driven = 1 }

        public enum FieldStatus
        {
            MagnetUnknown = 0, StablePersistent = 1, WarmingSwitch = 2, CoolingSwitch = 3, StableDriven = 4,
            Iterating = 5, Charging = 6, Discharging = 7, CurrentError = 8, MagnetFailure = 15
        }

        private const double MinTemperature = 1.8, MaxTemperature = 400, MinTemperatureRate = 0.01, MaxTemperatureRate = 50;
        private const double MaxField = 90000, MinFieldRate = 1, MaxFieldRate = 10000;
        private const int Ok = 0, Refused = 1;

        private readonly object sync = new object();
        private bool released;
        private DateTime lastUpdate = DateTime.UtcNow;
        private double temperature = 300, temperatureSetpoint = 300, temperatureRate = 10;
        private TemperatureApproach temperatureApproach;
        private double field, fieldSetpoint, fieldRate = 100;
        private FieldApproach fieldApproach;
        private FieldMode fieldMode;

        private readonly bool identified;

        /// <summary>An instrument of unknown type has no sensors the simulation can read: its readings are NaN.</summary>
        internal QDInstrumentBase(QDInstrumentType type)
        {
            identified = type != QDInstrumentType.Unknown;
        }

        public int SetTemperature(double setpoint, double ratePerMinute, TemperatureApproach approach)
        {
            lock (sync)
            {
                if (released || !Within(setpoint, MinTemperature, MaxTemperature) ||
                    !Within(ratePerMinute, MinTemperatureRate, MaxTemperatureRate))
                    return Refused;
                Advance();
                temperatureSetpoint = setpoint;
                temperatureRate = ratePerMinute;
                temperatureApproach = approach;
                return Ok;
            }
        }

        public int GetTemperature(ref double value, ref TemperatureStatus status)
        {
            lock (sync)
            {
                if (released) return Refused;
                Advance();
                value = identified ? temperature : double.NaN;
                // Only Stable or Tracking come out here, chosen by whether the reading exactly
                // equals the setpoint, even when the reading is NaN. The vendor library passes on
                // the instrument's own status, which also includes states such as Near, Chasing
                // and TempFailure.
                status = temperature == temperatureSetpoint ? TemperatureStatus.Stable : TemperatureStatus.Tracking;
                return Ok;
            }
        }

        public int SetField(double setpoint, double ratePerSecond, FieldApproach approach, FieldMode mode)
        {
            lock (sync)
            {
                if (released || !Within(setpoint, -MaxField, MaxField) || !Within(ratePerSecond, MinFieldRate, MaxFieldRate))
                    return Refused;
                Advance();
                fieldSetpoint = setpoint;
                fieldRate = ratePerSecond;
                fieldApproach = approach;
                fieldMode = mode;
                return Ok;
            }
        }

        public int GetField(ref double value, ref FieldStatus status)
        {
            lock (sync)
            {
                if (released) return Refused;
                Advance();
                value = identified ? field : double.NaN;
                // Only Charging or one of the two stable states come out here, even when the
                // reading is NaN. The vendor library reports the magnet's own status, such as
                // Discharging, Iterating or MagnetFailure.
                if (field != fieldSetpoint)
                    status = FieldStatus.Charging;
                else
                    status = fieldMode == FieldMode.Driven ? FieldStatus.StableDriven : FieldStatus.StablePersistent;
                return Ok;
            }
        }

        public int GetTemperatureSetpoints(ref double setpoint, ref double ratePerMinute, ref int approach)
        {
            lock (sync)
            {
                if (released) return Refused;
                setpoint = temperatureSetpoint;
                ratePerMinute = temperatureRate;
                approach = (int)temperatureApproach;
                return Ok;
            }
        }

        public int GetFieldSetpoints(ref double setpoint, ref double ratePerSecond, ref int approach, ref int mode)
        {
            lock (sync)
            {
                if (released) return Refused;
                setpoint = fieldSetpoint;
                ratePerSecond = fieldRate;
                approach = (int)fieldApproach;
                mode = (int)fieldMode;
                return Ok;
            }
        }

        public int GetTempLimits(ref double minTemperature, ref double maxTemperature, ref double minRate, ref double maxRate)
        {
            minTemperature = MinTemperature;
            maxTemperature = MaxTemperature;
            minRate = MinTemperatureRate;
            maxRate = MaxTemperatureRate;
            return released ? Refused : Ok;
        }

        public int GetMagnetLimits(ref double maxField, ref double minRate, ref double maxRate)
        {
            maxField = MaxField;
            minRate = MinFieldRate;
            maxRate = MaxFieldRate;
            return released ? Refused : Ok;
        }

        /// <summary>
        /// Answers the read commands "TEMP?" (setpoint, rate, approach) and "FIELD?" (setpoint,
        /// rate, approach, mode) from the instrument's state; any other command gets an error text.
        /// </summary>
        public int SendPPMSCommand(string command, ref string reply, ref string error, int replyTimeout, int commandTimeout)
        {
            lock (sync)
            {
                reply = string.Empty;
                error = string.Empty;
                switch ((command ?? string.Empty).Trim().ToUpperInvariant())
                {
                    case "TEMP?":
                        reply = string.Join(",", Text(temperatureSetpoint), Text(temperatureRate), (int)temperatureApproach);
                        return Ok;
                    case "FIELD?":
                        reply = string.Join(",", Text(fieldSetpoint), Text(fieldRate), (int)fieldApproach, (int)fieldMode);
                        return Ok;
                    default:
                        error = $"Unknown command: {command}";
                        return Refused;
                }
            }
        }

        public void Release()
        {
            lock (sync)
                released = true;
        }

        private static bool Within(double value, double min, double max) => value >= min && value <= max;

        private static string Text(double value) => value.ToString(CultureInfo.InvariantCulture);

        private static double MoveTowards(double value, double target, double step) =>
            Math.Abs(target - value) <= step ? target : value + Math.Sign(target - value) * step;

        /// <summary>Moves the readings towards the setpoints for the time passed since the last call.</summary>
        private void Advance()
        {
            var now = DateTime.UtcNow;
            var seconds = (now - lastUpdate).TotalSeconds;
            lastUpdate = now;
            temperature = MoveTowards(temperature, temperatureSetpoint, temperatureRate / 60 * seconds);
            field = MoveTowards(field, fieldSetpoint, fieldRate * seconds);
        }
    }

    public static class QDInstrumentFactory
    {
        /// <summary>
        /// Returns a simulated instrument of the given type. The address and port name where the
        /// instrument's control software would answer; the simulation needs neither.
        /// </summary>
        public static QDInstrumentBase GetQDInstrument(QDInstrumentBase.QDInstrumentType type, bool remote, string address, int port)
        {
            if (remote && string.IsNullOrWhiteSpace(address))
                throw new ArgumentException("A remote instrument needs an address", nameof(address));
            return new QDInstrumentBase(type);
        }
    }
}
