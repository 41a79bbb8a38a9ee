/*
 * Translates the instrument library's temperature and field status values into the platform's
 * control-state values. It does this through two extension methods, each a single switch that
 * groups several library states onto one platform state. Any status not listed in a switch throws
 * ArgumentException, so an unlisted library status fails loudly instead of mapping silently.
 */
using System;

using MCSPlatformCommon.Drivers;

using QuantumDesign.QDInstrument;


namespace PrisaDex
{
    public static class MapQdEnumsToMcs
    {


        /// <summary>
        /// Tracking and Filling both count as Busy, while Near and Chasing count as Setpoint; for
        /// example, a Chasing status yields Setpoint. Disabled, ImpedanceNotFunction and
        /// TempFailure all collapse to Error.
        /// </summary>
        public static TemperatureControlState GetTemperatureControlState(this QdTemperatureStatus status)
        {
            switch (status)
            {
                case QdTemperatureStatus.TemperatureUnknown:
                    return TemperatureControlState.Disconnected;
                case QdTemperatureStatus.Stable:
                    return TemperatureControlState.Ready; 
                case QdTemperatureStatus.Tracking:
                case QdTemperatureStatus.Filling:
                    return TemperatureControlState.Busy;
                case QdTemperatureStatus.Near:
                case QdTemperatureStatus.Chasing:
                    return TemperatureControlState.Setpoint;
                case QdTemperatureStatus.Standby:
                    return TemperatureControlState.Paused;
                case QdTemperatureStatus.Disabled:
                case QdTemperatureStatus.ImpedanceNotFunction:
                case QdTemperatureStatus.TempFailure:
                    return TemperatureControlState.Error;
                default:
                    throw new ArgumentException("Unexpected enum value for QdTemperatureStatus");
            }
        }


        /// <summary>
        /// Warming or cooling the switch and charging or discharging all map to Disconnected. Only
        /// the two Stable states map to Ready, so a persistent field and a driven field look the
        /// same to callers.
        /// </summary>
        public static FieldControlState GetFieldControlState(this QdFieldStatus status)
        {
            switch (status) 
            {
                case QdFieldStatus.WarmingSwitch:
                case QdFieldStatus.CoolingSwitch:
                case QdFieldStatus.Charging:
                case QdFieldStatus.Discharging:
                    return FieldControlState.Disconnected;
                case QdFieldStatus.MagnetUnknown:
                    return FieldControlState.Unknown;
                case QdFieldStatus.Iterating:
                    return FieldControlState.Busy;
                case QdFieldStatus.StablePersistent:
                case QdFieldStatus.StableDriven:
                    return FieldControlState.Ready;
                case QdFieldStatus.CurrentError:
                case QdFieldStatus.MagnetFailure:
                    return FieldControlState.Error;
                default:
                    throw new ArgumentException("Unexpected enum value for QdFieldStatus");
            }
        }
    }
}
