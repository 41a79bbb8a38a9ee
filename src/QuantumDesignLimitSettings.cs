/*
 * Holds default temperature and field setpoint limits for one instrument model, which the
 * constructor fills in from a fixed per-model table. The static factory builds one entry per
 * instrument type. Instances compare equal when all three limits match by MathHelper.AreEqual,
 * while hashing uses a per-instance id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Services;

using QuantumDesign.QDInstrument;


namespace PrisaDex
{
    /// <summary>
    /// Only the three DataMember properties are serialized. DataContractSerializer does not run the
    /// constructor when reading, so loaded values come from the stored data rather than from the
    /// per-model defaults.
    /// </summary>
    [DataContract(Namespace = "")]
    public class QuantumDesignLimitSettings
    {
        public QuantumDesignLimitSettings(QDInstrumentBase.QDInstrumentType qdInstrumentType)
        {
            InitializeLimitSettings(qdInstrumentType);
        }


        #region Settings members

        [DataMember]
        public double MaximumTemperatureSetpointInKelvin { get; set; }

        [DataMember]
        public double MinimumTemperatureSetpointInKelvin { get; set; }

        [DataMember]
        public double MaximumFieldSetpointInTesla { get; set; }

        #endregion


        #region Public methods

        /// <summary>
        /// Iterates every value of the instrument type enum, so if the enum gains a member that
        /// InitializeLimitSettings does not list, this throws ArgumentOutOfRangeException.
        /// </summary>
        public static Dictionary<QDInstrumentBase.QDInstrumentType, QuantumDesignLimitSettings> CreateInitialLimitSettingsDictionary()
        {
            return Enum.GetValues(typeof(QDInstrumentBase.QDInstrumentType))
                .Cast<QDInstrumentBase.QDInstrumentType>()
                .ToDictionary(
                    instrumentType => instrumentType,
                    instrumentType => new QuantumDesignLimitSettings(instrumentType));
        }

        #endregion


        #region Comparison

        public override bool Equals(object other)
        {
            if (other == null)
            {
                return false;
            }

            // Exact type match is required, so a subclass instance never equals a base instance
            // even with equal limits.
            if (other.GetType() != GetType())
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (!(other is QuantumDesignLimitSettings otherSettings))
            {
                return false;
            }

            // All three limits must match. For example, the DynaCool defaults (1.9 K, 400 K, 9 T)
            // differ from the OptiCool defaults (1.8 K, 400 K, 7 T) in minimum temperature and in
            // field, so those two default objects are not equal.
            return
                MathHelper.AreEqual(MinimumTemperatureSetpointInKelvin, otherSettings.MinimumTemperatureSetpointInKelvin) &&
                MathHelper.AreEqual(MaximumTemperatureSetpointInKelvin, otherSettings.MaximumTemperatureSetpointInKelvin) &&
                MathHelper.AreEqual(MaximumFieldSetpointInTesla, otherSettings.MaximumFieldSetpointInTesla);
        }


        public override int GetHashCode()
        {
            // Settings object is mutable, thus don't want to use field values in hash code.
            // Rely on uniqueness of instance
            return _uniqueId;
        }

        #endregion


        #region Private methods

        /// <summary>
        /// Default limits per model, in kelvin and tesla. For example, SVSM allows 1.6–350 K and up
        /// to 7 T.
        /// </summary>
        private void InitializeLimitSettings(QDInstrumentBase.QDInstrumentType qdInstrumentType)
        {
            switch (qdInstrumentType)
            {
                case QDInstrumentBase.QDInstrumentType.OptiCool:
                    MinimumTemperatureSetpointInKelvin = 1.8;
                    MaximumTemperatureSetpointInKelvin = 400.0;
                    MaximumFieldSetpointInTesla = 7.0;
                    break;
                case QDInstrumentBase.QDInstrumentType.DynaCool:
                    MinimumTemperatureSetpointInKelvin = 1.9;
                    MaximumTemperatureSetpointInKelvin = 400.0;
                    MaximumFieldSetpointInTesla = 9.0;
                    break;
                // PPMS and VersaLab share one set of limits: 50 to 400 K and up to 3 T.
                case QDInstrumentBase.QDInstrumentType.PPMS:
                case QDInstrumentBase.QDInstrumentType.VersaLab:
                    MinimumTemperatureSetpointInKelvin = 50.0;
                    MaximumTemperatureSetpointInKelvin = 400.0;
                    MaximumFieldSetpointInTesla = 3.0;
                    break;
                case QDInstrumentBase.QDInstrumentType.SVSM:
                    MinimumTemperatureSetpointInKelvin = 1.6;
                    MaximumTemperatureSetpointInKelvin = 350.0;
                    MaximumFieldSetpointInTesla = 7.0;
                    break;
                // Unknown gets the same limits as OptiCool rather than throwing.
                case QDInstrumentBase.QDInstrumentType.Unknown:
                    MinimumTemperatureSetpointInKelvin = 1.8;
                    MaximumTemperatureSetpointInKelvin = 400.0;
                    MaximumFieldSetpointInTesla = 7.0;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(qdInstrumentType), qdInstrumentType, "Unknown Quantum Design Instrument Type");
            }
        }

        #endregion


        #region Private data members

        /// <summary>
        /// Assigned once per instance from UniqueIdService under this class's name, and returned as
        /// the hash code.
        /// </summary>
        private readonly int _uniqueId = UniqueIdService.GetNextId(nameof(QuantumDesignLimitSettings));

        #endregion
    }
}
