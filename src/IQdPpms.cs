using MCSPlatformCommon.Communicators;
using QuantumDesign.QDInstrument;

namespace PrisaDex
{
    /// <summary>
    /// Low-level link to the PPMS. Calls return an int status code, zero on success, rather than
    /// throwing.
    /// </summary>
    public interface IQdPpms
    {
        /// <summary>Connect to the Quantum Design PPMS</summary>
        /// <param name="interfaceSettings">Connection Interface settings</param>
        /// <param name="communicationLogger">Communication logger</param>
        /// <returns>True for success, otherwise false</returns>
        bool Connect(QuantumDesignMultiVuInterfaceSettings interfaceSettings, ICommunicationLogger communicationLogger);

        /// <summary>Disconnect from the Quantum Design PPMS</summary>
        void Disconnect();

        /// <summary>Set the temperature</summary>
        /// <param name="temperatureInKelvin">Temperature in Kelvin</param>
        /// <param name="rateInKelvinPerMin">Ramp rate in Kelvin per minute</param>
        /// <param name="approach">QD Temperature setpoint approach</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int SetTemperature(double temperatureInKelvin, double rateInKelvinPerMin,
            QdTemperatureApproach approach);

        /// <summary>Get the temperature and status</summary>
        /// <param name="temperatureInKelvin">Temperature in Kelvin</param>
        /// <param name="status">QD Temperature status</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetTemperature(out double temperatureInKelvin, out QDInstrumentBase.TemperatureStatus status);

        /// <summary>Set the field</summary>
        /// <param name="fieldInOe">Field in Oersted</param>
        /// <param name="rateInOePerSec">Ramp rate in Oersted per second</param>
        /// <param name="approach">QD Field setpoint approach</param>
        /// <param name="fieldMode">QD Field setpoint mode</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int SetField(double fieldInOe, double rateInOePerSec, QdFieldApproach approach,
            QdFieldMode fieldMode);

        /// <summary>Get the field and status</summary>
        /// <param name="fieldInOe">Field in Oersted</param>
        /// <param name="status">QD Field status</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetField(out double fieldInOe, out QDInstrumentBase.FieldStatus status);

        /// <summary>Get temperature set points</summary>
        /// <param name="temperature">Temperature</param>
        /// <param name="rate">Ramp rate</param>
        /// <param name="approach">Approach</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetTemperatureSetpoints(out double temperature, out double rate, out QdTemperatureApproach approach);

        /// <summary>Get field set points</summary>
        /// <param name="field">Field</param>
        /// <param name="rate">Ramp rate</param>
        /// <param name="approach">Approach</param>
        /// <param name="mode">Mode</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetFieldSetpoints(out double field, out double rate, out QdFieldApproach approach, out QdFieldMode mode);

        /// <summary>Get Temperature limits</summary>
        /// <param name="minTemp">Minimum temperature</param>
        /// <param name="maxTemp">Maximum temperature</param>
        /// <param name="minRate">Minimum ramp rate</param>
        /// <param name="maxRate">Maximum ramp rate</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetTempLimits(out double minTemp, out double maxTemp, out double minRate, out double maxRate);

        /// <summary>Get Field limits</summary>
        /// <param name="maxField">Maximum field</param>
        /// <param name="minRate">Minimum ramp rate</param>
        /// <param name="maxRate">Maximum ramp rate</param>
        /// <returns>Zero for success, non-zero for error</returns>
        int GetMagnetLimits(out double maxField, out double minRate, out double maxRate);

        /// <summary>
        /// Sends a user-defined command directly to the PPMS-II.
        /// Not recommended unless you are familiar with the hardware and serial communications.
        /// </summary>
        /// <param name="command">The command to send to the PPMS</param>
        /// <param name="reply">The received response</param>
        /// <param name="error">An error, if any</param>
        /// <returns>Returns an code, 0 = success</returns>
        int SendCommand(string command, out string reply, out string error);
    }
}
