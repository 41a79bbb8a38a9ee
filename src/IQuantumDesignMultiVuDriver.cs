using System.ComponentModel;
using PrisaDex.ViewModels;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.DataFeed;

namespace PrisaDex
{
    /// <summary>
    /// Driver surface used by the UI and the scripts. PropertyChanged reports updates of the live
    /// readings and of the connection state.
    /// </summary>
    public interface IQuantumDesignMultiVuDriver : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is connected.
        /// </summary>
        /// <value>
        /// <c>true</c> if connected; otherwise, <c>false</c>.
        /// </value>
        bool Connected { get; set; }

        /// <summary>
        /// Gets the QD settings.
        /// </summary>
        QuantumDesignMultiVuSettings QdSettings { get; }

        /// <summary>
        /// Gets the field status.
        /// </summary>
        QdFieldStatus FieldStatus { get; }

        /// <summary>
        /// Gets the field.
        /// </summary>
        Field Field { get; }

        /// <summary>
        /// Gets the field set point.
        /// </summary>
        Field FieldSetPoint { get; }

        /// <summary>
        /// Gets the field ramp rate.
        /// </summary>
        Field FieldRampRate { get; }

        /// <summary>
        /// Gets the temperature.
        /// </summary>
        Temperature Temperature { get; }

        /// <summary>
        /// Gets the temperature ramp rate per minute.
        /// </summary>
        Temperature TemperatureRampRatePerMinute { get; }

        /// <summary>
        /// Gets the set point temperature.
        /// </summary>
        Temperature SetPointTemperature { get; }

        /// <summary>
        /// Gets the temperature status.
        /// </summary>
        QdTemperatureStatus TemperatureStatus { get; }

        /// <summary>
        /// Gets or sets the field magnitude data channel.
        /// </summary>
        /// <value>
        /// The field magnitude data channel.
        /// </value>
        DataChannel FieldMagnitudeDataChannel { get; set; }

        /// <summary>
        /// Gets or sets the field control state data channel.
        /// </summary>
        /// <value>
        /// The field control state data channel.
        /// </value>
        DataChannel FieldControlStateDataChannel { get; set; }

        /// <summary>
        /// Gets or sets the field setpoint data channel.
        /// </summary>
        /// <value>
        /// The field setpoint data channel.
        /// </value>
        DataChannel FieldSetpointDataChannel { get; set; }

        /// <summary>
        /// Gets or sets the temperature magnitude data channel.
        /// </summary>
        /// <value>
        /// The temperature magnitude data channel.
        /// </value>
        DataChannel TemperatureMagnitudeDataChannel { get; set; }

        /// <summary>
        /// Gets or sets the temperature control state data channel.
        /// </summary>
        /// <value>
        /// The temperature control state data channel.
        /// </value>
        DataChannel TemperatureControlStateDataChannel { get; set; }

        /// <summary>
        /// Gets or sets the temperature setpoint data channel.
        /// </summary>
        /// <value>
        /// The temperature setpoint data channel.
        /// </value>
        DataChannel TemperatureSetpointDataChannel { get; set; }

        /// <summary>
        /// Starts to go to a field.
        /// </summary>
        /// <param name="setPoint">The set point.</param>
        void StartGoToField(Field setPoint);

        /// <summary>
        /// Starts to go to a field at a specified ramp rate.
        /// </summary>
        /// <param name="setPoint">The set point field</param>
        /// <param name="rampRatePerSecond">The field ramp rate per second</param>
        void StartGoToField(Field setPoint, double rampRatePerSecond);

        /// <summary>
        /// Starts to go to a temperature.
        /// </summary>
        /// <param name="temperature">The temperature.</param>
        /// <param name="rampRateInDegreesPerMinute">The ramp rate in degrees per minute.</param>
        void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute);

        /// <summary>
        /// Converts the value of the current System.Double object to its equivalent String representation
        /// using the specified format and the formatting conventions of the current culture.
        /// </summary>
        /// <param name="field">The field.</param>
        /// <returns>String.</returns>
        string ConvertToString(Field field);

        /// <summary>
        /// Converts the value of the current System.Double object to its equivalent String representation
        /// using the specified format and the formatting conventions of the current culture.
        /// </summary>
        /// <param name="temperature">The temperature.</param>
        /// <returns>String.</returns>
        string ConvertToString(Temperature temperature);
    }
}
