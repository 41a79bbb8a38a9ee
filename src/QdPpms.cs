/*
 * Wraps one instrument connection from the Quantum Design library behind IQdPpms, logging each
 * request and its result through the logger handed to Connect. Connect creates the instrument
 * object and must run first, because every other method logs through the stored logger and calls
 * the stored instrument. Each getter reads into local variables passed by ref, copies them into
 * its out parameters, and logs them. Each setter casts the caller's enum values to the library's
 * enums by numeric value. Failures are logged with their message and rethrown unchanged, and
 * Disconnect releases the instrument and clears the field.
 */
using System;

using MCSPlatformCommon;
using MCSPlatformCommon.Communicators;

using QuantumDesign.QDInstrument;


namespace PrisaDex
{
    internal sealed class QdPpms : IQdPpms
    {
        /// <summary>
        /// Set by Connect and used by every method, including Disconnect; it is null until Connect
        /// runs.
        /// </summary>
        private ICommunicationLogger logger;
        /// <summary>
        /// Null until Connect succeeds and again after Disconnect; calls made while it is null
        /// throw inside their try blocks, where they are logged and rethrown.
        /// </summary>
        private QDInstrumentBase instrument;


        #region IQdPpms Members

        /// <summary>
        /// Returns true only when an instrument object is held after the attempt. An exception
        /// whose runtime type name matches the library's nested OLE exception class is not
        /// rethrown, so the method falls through and reports whatever instrument holds. Any other
        /// exception is logged in full and rethrown.
        /// </summary>
        public bool Connect(QuantumDesignMultiVuInterfaceSettings interfaceSettings, ICommunicationLogger communicationLogger)
        {
            logger = communicationLogger;

            try
            {
                logger.Log($"QD MultiVu connecting to {interfaceSettings.Instrument} at {interfaceSettings.IpAddress}");

                instrument = QDInstrumentFactory.GetQDInstrument(interfaceSettings.Instrument, interfaceSettings.Remote, interfaceSettings.IpAddress, 11000);
            }
            catch (Exception e)
            {
                // The comparison is by full type name string, so it matches only that exact nested
                // type and not types derived from it.
                if (e.GetType().ToString() !=
                    "QuantumDesign.QDInstrument.LocalQDInstrumentClasses+OLEException")
                {
                    logger.Log($"QD MultiVu connection failed:  {e}");
                    throw;
                }
            }

            logger.Log($"QD MultiVu connection status = {instrument != null}");

            return instrument != null;
        }


        public void Disconnect()
        {
            logger.Log("Disconnecting from QD MultiVu");

            instrument?.Release();

            instrument = null;

            // Two collect-and-finalize passes run so that objects made unreachable by dropping the
            // instrument are finalized before Disconnect returns. The second pass reclaims objects
            // released by the first round of finalizers.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }


        /// <summary>
        /// Casts approach to the library's approach enum by its integer value, so the two enums
        /// must keep matching numbers; the library's integer result is logged and returned
        /// unchanged.
        /// </summary>
        public int SetTemperature(
            double temperatureInKelvin,
            double rateInKelvinPerMin,
            QdTemperatureApproach approach)
        {
            logger.Log($"SetTemperature T={temperatureInKelvin} R={rateInKelvinPerMin}, A={approach}");

            try
            {
                var result = instrument.SetTemperature(temperatureInKelvin, rateInKelvinPerMin, (QDInstrumentBase.TemperatureApproach)approach);

                logger.Log($"SetTemperature T={temperatureInKelvin} R={rateInKelvinPerMin}, A={approach} returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("SetTemperature failed: " + e.Message);
                throw;
            }
        }


        public int GetTemperature(out double temperatureInKelvin, out QDInstrumentBase.TemperatureStatus status)
        {
            var temperature = 0.0;
            var localStatus = QDInstrumentBase.TemperatureStatus.Disabled;

            try
            {
                var result = instrument.GetTemperature(ref temperature, ref localStatus);

                // A NaN reading is reported as temperature 0.0 with status TempFailure, so callers
                // never see NaN; for example, a library reading of NaN with status Stable comes
                // back as 0.0 and TempFailure.
                if (double.IsNaN(temperature))
                {
                    localStatus = QDInstrumentBase.TemperatureStatus.TempFailure;
                    temperature = 0.0;
                }

                temperatureInKelvin = temperature;
                status = localStatus;

                logger.Log($"GetTemperature T={temperatureInKelvin} S={status}, returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetTemperature failed: " + e.Message);
                throw;
            }
        }


        public int SetField(
            double fieldInOe,
            double rateInOePerSec,
            QdFieldApproach approach,
            QdFieldMode fieldMode)
        {
            logger.Log($"SetField F={fieldInOe} R={rateInOePerSec}, A={approach}, M={fieldMode}");

            try
            {
                // Approach and mode are cast to the library's enums by integer value, so each pair
                // of enums must keep matching numbers.
                var result = instrument.SetField(fieldInOe, rateInOePerSec, (QDInstrumentBase.FieldApproach)approach, (QDInstrumentBase.FieldMode)fieldMode);

                logger.Log($"SetField F={fieldInOe} R={rateInOePerSec}, A={approach}, M={fieldMode} returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("SetField failed: " + e.Message);
                throw;
            }
        }


        public int GetField(out double fieldInOe, out QDInstrumentBase.FieldStatus status)
        {
            var field = 0.0;
            var localStatus = QDInstrumentBase.FieldStatus.MagnetUnknown;

            try
            {
                var result = instrument.GetField(ref field, ref localStatus);

                // Same NaN rule as GetTemperature: a NaN field becomes 0.0 with MagnetFailure
                // status.
                if (double.IsNaN(field))
                {
                    localStatus = QDInstrumentBase.FieldStatus.MagnetFailure;
                    field = 0.0;
                }

                fieldInOe = field;
                status = localStatus;

                logger.Log($"GetField F={fieldInOe} S={status}, returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetField failed: " + e.Message);
                throw;
            }
        }


        public int GetTemperatureSetpoints(out double temperature, out double rate, out QdTemperatureApproach approach)
        {
            var temperatureValue = 0d;
            var rateValue = 0d;
            var approachValue = 0;

            try
            {
                var result = instrument.GetTemperatureSetpoints(ref temperatureValue, ref rateValue, ref approachValue);

                temperature = temperatureValue;
                rate = rateValue;
                // The library reports approach as an int. Casting it never throws, so a number
                // without a matching QdTemperatureApproach member passes through as an unnamed
                // value.
                approach = (QdTemperatureApproach)approachValue;

                logger.Log($"GetTemperatureSetpoints T={temperature}, R={rate}, A={approach} returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetTemperatureSetpoints failed: " + e.Message);
                throw;
            }
        }


        public int GetFieldSetpoints(out double field, out double rate, out QdFieldApproach approach, out QdFieldMode mode)
        {
            var fieldValue = 0d;
            var rateValue = 0d;
            var approachValue = 0;
            var modeValue = 0;

            try
            {
                var result = instrument.GetFieldSetpoints(ref fieldValue, ref rateValue, ref approachValue, ref modeValue);

                field = fieldValue;
                rate = rateValue;
                // Both integers are cast without checking, the same as in GetTemperatureSetpoints.
                approach = (QdFieldApproach)approachValue;
                mode = (QdFieldMode)modeValue;

                logger.Log($"GetFieldSetpoints F={field}, R={rate}, A={approach}, M={mode} returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetFieldSetpoints failed: " + e.Message);
                throw;
            }
        }


        /// <summary>
        /// Copies the instrument's temperature and rate limits into the out parameters only after
        /// the call returns, so on an exception none are assigned and the exception propagates.
        /// </summary>
        public int GetTempLimits(out double minTemp, out double maxTemp, out double minRate, out double maxRate)
        {
            double minTempValue = 0;
            double maxTempValue = 0;
            double minRateValue = 0;
            double maxRateValue = 0;

            try
            {
                var result = instrument.GetTempLimits(
                      ref minTempValue,
                      ref maxTempValue,
                      ref minRateValue,
                      ref maxRateValue);

                minTemp = minTempValue;
                maxTemp = maxTempValue;
                minRate = minRateValue;
                maxRate = maxRateValue;

                logger.Log($"GetTempLimits minT={minTemp}, maxT={maxTemp}, minR={minRate}, maxR={maxRate}, returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetTempLimits failed: " + e.Message);
                throw;
            }
        }


        /// <summary>
        /// Reports only a maximum field with rate bounds, unlike GetTempLimits, which also reports
        /// a minimum.
        /// </summary>
        public int GetMagnetLimits(out double maxField, out double minRate, out double maxRate)
        {
            var maxFieldValue = 0d;
            var minRateValue = 0d;
            var maxRateValue = 0d;

            try
            {
                var result = instrument.GetMagnetLimits(ref maxFieldValue, ref minRateValue, ref maxRateValue);

                maxField = maxFieldValue;
                minRate = minRateValue;
                maxRate = maxRateValue;

                logger.Log($"GetMagnetLimits maxF={maxField}, minR={minRate}, maxR={maxRate}, returns {result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("GetMagnetLimits failed: " + e.Message);
                throw;
            }
        }


        /// <summary>
        /// Send direct command to QD hardware. For diagnostic and development purposes only.
        /// </summary>
        /// <param name="command">Command to be sent. Use manufacturer format.</param>
        /// <param name="reply">Reply returned from network command if reply is expected, empty otherwise.</param>
        /// <param name="error">Error string returned from network command.</param>
        public int SendCommand(string command, out string reply, out string error)
        {
            logger.Log($"Starting SendCommand {command}");

            var replyValue = string.Empty;
            var errorValue = string.Empty;

            try
            {
                // Reply and error start empty and are passed by ref; both are logged along with
                // the integer result, and the two trailing zero arguments are passed as given.
                var result = instrument.SendPPMSCommand(command, ref replyValue, ref errorValue, 0, 0);

                reply = replyValue;
                error = errorValue;

                logger.Log($"SendCommand reply={reply}, error={error}, returns={result}");

                return result;
            }
            catch (Exception e)
            {
                logger.Log("SendCommand failed: " + e.Message);
                throw;
            }
        }

        #endregion
    }
}
