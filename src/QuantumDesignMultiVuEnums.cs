/*
 * Defines the enumerations for Quantum Design PPMS field and temperature states, setpoint
 * approaches and field modes, plus the choice of monitor pane header. The PPMS enums carry
 * explicit integer values and the Scriptable attribute, and several members carry a Description
 * attribute whose text differs from the member name.
 */
using PrisaDex.MLInfrastructure;
using System.ComponentModel;

namespace PrisaDex
{
    /// <summary>
    /// Used for selecting headers for each pane within the Quantum Design Monitor control seen
    /// at the top of the Quantum Design Multivu tab.
    /// </summary>
    public enum QdMonitorPaneOptions
    {
        /// <summary>
        /// The magnetic field.
        /// </summary>
        Field,

        /// <summary>
        /// The temperature.
        /// </summary>
        Temperature
    }

    #region PPMS Enums

    /// <summary>
    /// Values are explicit and not contiguous: no member sits between 8 and 15, so casting a raw
    /// status in that gap yields an unnamed enum value.
    /// </summary>
    [Scriptable]
    public enum QdFieldStatus
    {
        [Description("Magnet unknown")]
        MagnetUnknown = 0,

        [Description("Stable persistent")]
        StablePersistent = 1,

        [Description("Warming switch")]
        WarmingSwitch = 2,

        [Description("Cooling switch")]
        CoolingSwitch = 3,

        [Description("Stable driven")]
        StableDriven = 4,

        Iterating = 5,

        Charging = 6,

        Discharging = 7,

        [Description("Current error")]
        CurrentError = 8,

        [Description("Magnet failure")]
        MagnetFailure = 15,
    }

    [Scriptable]
    public enum QdFieldApproach
    {
        Linear = 0,

        [Description("No overshoot")]
        NoOvershoot = 1,

        Oscillate = 2
    }

    [Scriptable]
    public enum QdFieldMode
    {
        Persistent = 0,

        Driven = 1
    }

    /// <summary>
    /// Numbering is sparse here too (3, 4, 8, 9, 11 and 12 have no member), so mapping raw codes
    /// must not assume every integer names a member.
    /// </summary>
    [Scriptable]
    public enum QdTemperatureStatus
    {
        [Description("Temperature unknown")]
        TemperatureUnknown = 0,

        Stable = 1,

        Tracking = 2,

        Near = 5,

        Chasing = 6,

        Filling = 7,

        Standby = 10,

        Disabled = 13,

        [Description("Impedance not functioning")]
        ImpedanceNotFunction = 14,

        [Description("Temp failure")]
        TempFailure = 15,
    }

    [Scriptable]
    public enum QdTemperatureApproach
    {
        [Description("Fast settle")]
        FastSettle = 0,

        [Description("No overshoot")]
        NoOvershoot = 1
    }

    #endregion
}
