using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using MCSPlatformCommon.Settings;
using QuantumDesign.QDInstrument;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public sealed class QuantumDesignMultiVuInterfaceSettings : NonSimulatorSettings
    {
        public const string SettingsName = "Quantum Design MultiVu";
        public const ushort Port = 5000;
        /// <summary>
        /// Each instance builds its own validator, and the copy constructor does too rather than
        /// sharing the other's.
        /// </summary>
        private readonly QuantumDesignMultiVuInterfaceSettingsValidator validator;
        private string ipAddress;
        private QDInstrumentBase.QDInstrumentType instrument;

        public QuantumDesignMultiVuInterfaceSettings()
        {
            Name = SettingsName;

            validator = new QuantumDesignMultiVuInterfaceSettingsValidator();

            Instrument = QDInstrumentBase.QDInstrumentType.DynaCool;
            ipAddress = "127.0.0.1";
            Remote = false;
        }

        public QuantumDesignMultiVuInterfaceSettings(QuantumDesignMultiVuInterfaceSettings other)
        {
            Name = SettingsName;

            validator = new QuantumDesignMultiVuInterfaceSettingsValidator();

            Instrument = other.Instrument;
            // Assigns the field directly, so no validation runs during the copy, unlike assigning
            // through IpAddress.
            ipAddress = other.ipAddress;
            Remote = other.Remote;
        }

        [DataMember]
        public QDInstrumentBase.QDInstrumentType Instrument
        {
            get { return instrument; }
            set { SetProperty(ref instrument, value); }
        }

        [DataMember]
        public string IpAddress
        {
            get { return ipAddress; }
            set
            {
                // Validation runs only when SetProperty returns true, so assigning the same
                // address again skips it.
                if (SetProperty(ref ipAddress, value))
                    ValidateModel();
            }
        }

        /// <summary>
        /// Plain auto-property, so unlike the two properties above it goes through no SetProperty
        /// call.
        /// </summary>
        [DataMember]
        public bool Remote { get; set; }

        public override string SettingsViewName => "QuantumDesignMultiVuInterfaceSettingsView";

        public override bool Equals(object other) => 
            base.Equals(other) && Equals((QuantumDesignMultiVuInterfaceSettings)other);

        public override int GetHashCode() => 
            base.GetHashCode();

        public override InterfaceSettings Copy() => new QuantumDesignMultiVuInterfaceSettings(this);

        /// <summary>
        /// Instrument is left out of the log text; only the address and Remote flag are written.
        /// </summary>
        protected override string GetLogBody() => 
            $"\tIpAddress={IpAddress}\n" +
            $"\t{nameof(Remote)}={Remote}\n";

        protected override ValidationResult Validate() => validator.Validate(this);

        private bool Equals(QuantumDesignMultiVuInterfaceSettings other) =>
            base.Equals(other) &&
            Instrument == other.Instrument &&
            IpAddress == other.IpAddress &&
            Remote == other.Remote;
    }
}
