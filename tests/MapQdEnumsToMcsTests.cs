/*
 * Checks the extension methods that turn the instrument's temperature and field status enums into
 * the platform's control-state enums. One status is sampled for each target state, and a cast
 * value outside the mapping is expected to throw ArgumentException rather than fall back to a
 * default state.
 */
using System;
using MCSPlatformCommon.Drivers;
using PrisaDex;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    public class MapQdEnumsToMcsTests
    {
        [Fact]
        public void Temperature_statuses_fold_into_control_states()
        {
            // TemperatureUnknown maps to Disconnected, while the field side sends MagnetUnknown to
            // Unknown, so the two mappings treat an unknown status differently.
            Assert.Equal(TemperatureControlState.Disconnected, QdTemperatureStatus.TemperatureUnknown.GetTemperatureControlState());
            Assert.Equal(TemperatureControlState.Ready, QdTemperatureStatus.Stable.GetTemperatureControlState());
            Assert.Equal(TemperatureControlState.Busy, QdTemperatureStatus.Filling.GetTemperatureControlState());
            Assert.Equal(TemperatureControlState.Setpoint, QdTemperatureStatus.Chasing.GetTemperatureControlState());
            Assert.Equal(TemperatureControlState.Paused, QdTemperatureStatus.Standby.GetTemperatureControlState());
            Assert.Equal(TemperatureControlState.Error, QdTemperatureStatus.ImpedanceNotFunction.GetTemperatureControlState());
            // A cast integer skips the enum's member list, so this is the only way to reach the
            // mapping's rejection path.
            Assert.Throws<ArgumentException>(() => ((QdTemperatureStatus)3).GetTemperatureControlState());
        }

        [Fact]
        public void Field_statuses_fold_into_control_states()
        {
            // A warming switch counts as Disconnected, not Busy.
            Assert.Equal(FieldControlState.Disconnected, QdFieldStatus.WarmingSwitch.GetFieldControlState());
            Assert.Equal(FieldControlState.Unknown, QdFieldStatus.MagnetUnknown.GetFieldControlState());
            Assert.Equal(FieldControlState.Busy, QdFieldStatus.Iterating.GetFieldControlState());
            Assert.Equal(FieldControlState.Ready, QdFieldStatus.StableDriven.GetFieldControlState());
            Assert.Equal(FieldControlState.Error, QdFieldStatus.CurrentError.GetFieldControlState());
            Assert.Throws<ArgumentException>(() => ((QdFieldStatus)9).GetFieldControlState());
        }
    }
}
