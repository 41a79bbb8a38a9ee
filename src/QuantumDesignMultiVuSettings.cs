/*
 * Device-level settings for a Quantum Design MultiVu driver: ramp rates, approach and mode
 * defaults, delays, end-of-run field and temperature, and per-instrument limits. It owns one
 * MultiVu interface settings object and a dictionary with one limit entry per instrument model.
 * ActiveLimitSettings points at the entry for the interface's current Instrument, and the Min/Max
 * temperature and field properties read and write through it. An Instrument change on the
 * interface switches that entry, rebuilds the validator and revalidates, and OnDeserialized
 * repairs delays and rebinds limits after loading.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.Views;
using MCSPlatformCommon.Settings;
using MCSPlatformCommon.Drivers;
using Prism.Common;
using Prism.Regions;
using QuantumDesign.QDInstrument;

namespace PrisaDex
{
    [DataContract(Namespace = "")]
    public sealed class QuantumDesignMultiVuSettings : DeviceSettings
    {
        private const string SettingsHelpContext = "QDDriverSettings.html";
        private QuantumDesignMultiVuSettingsValidator validator;

        /// <summary>
        /// Order matters: the dictionary must exist before ActiveLimitSettings indexes it, and the
        /// interface's constructor supplies the default Instrument used for both the active entry
        /// and the validator. ValidateModel runs last, once every default is set.
        /// </summary>
        public QuantumDesignMultiVuSettings()
        {
            var interfaceSettings = new QuantumDesignMultiVuInterfaceSettings { CommunicationLoggerName = CommunicationLoggerName };
            LimitSettingsDictionary = QuantumDesignLimitSettings.CreateInitialLimitSettingsDictionary();
            ActiveLimitSettings = LimitSettingsDictionary[interfaceSettings.Instrument];
            validator = new QuantumDesignMultiVuSettingsValidator(interfaceSettings.Instrument);

            // The list is emptied first so this interface is its only entry, and CurrentInterface
            // then selects it by its SettingsName.
            SupportedInterfaces.Clear();
            SupportedInterfaces.Add(interfaceSettings);
            CurrentInterface = QuantumDesignMultiVuInterfaceSettings.SettingsName;
            Name = "Qd";
            CommunicationLoggerName = "QdMultiVuCommunicationLogger";
            IdQuery = "None";
            InstrumentSignature = "None";
            TemperatureRampRateInKPerMinute = 10;
            MaxTemperatureRampRateInKPerMinute = 50;
            DefaultTemperatureApproach = QdTemperatureApproach.FastSettle;
            FieldRampRateInOePerSecond = 2000;
            DefaultFieldApproach = QdFieldApproach.Linear;
            DefaultFieldMode = QdFieldMode.Persistent;
            DisplayOnHeader = QdMonitorPaneOptions.Field;
            FieldRampDelayInMs = 7000;
            TemperatureRampDelayInMs = 3000;
            FieldAtFinish = Field.Oersted(0);
            TemperatureAtFinish = Temperature.Kelvin(300);
            ValidateModel();
        }

        public override DriverCategory DriverCategory => DriverCategory.Measurement;

        public override string HelpTarget => nameof(QuantumDesignDriverModule);

        public override string HelpContext => SettingsHelpContext;

        /// <summary>
        /// Null when the current interface is some other type, since it uses as rather than a cast.
        /// </summary>
        public QuantumDesignMultiVuInterfaceSettings QdInterfaceSettings => CurrentInterfaceSettings as QuantumDesignMultiVuInterfaceSettings;

        public QuantumDesignLimitSettings ActiveLimitSettings { get; private set; }

        /// <summary>
        /// Neither temperature limit has storage of its own: both go to whichever limit entry is
        /// active, so with another instrument selected the same property reads a different value.
        /// </summary>
        [DataMember]
        [JsonDeserializeOnly]
        public double MinTemperatureInK
        {
            get => ActiveLimitSettings.MinimumTemperatureSetpointInKelvin;
            set => ActiveLimitSettings.MinimumTemperatureSetpointInKelvin = value;
        }

        [DataMember]
        [JsonDeserializeOnly]
        public double MaxTemperatureInK
        {
            get => ActiveLimitSettings.MaximumTemperatureSetpointInKelvin;
            set => ActiveLimitSettings.MaximumTemperatureSetpointInKelvin = value;
        }

        [DataMember]
        public double TemperatureRampRateInKPerMinute { get; set; }

        [DataMember]
        public double MaxTemperatureRampRateInKPerMinute { get; set; }

        [DataMember]
        public QdTemperatureApproach DefaultTemperatureApproach { get; set; }

        /// <summary>
        /// Kept in tesla on the limit entry and converted on each get and set; a conversion whose
        /// Value is null reads or stores 0 through GetValueOrDefault.
        /// </summary>
        [DataMember]
        [JsonDeserializeOnly]
        public double MaxFieldInOe
        {
            get => Field.Tesla(ActiveLimitSettings.MaximumFieldSetpointInTesla).ConvertTo(FieldUnits.Oe).Value.GetValueOrDefault();
            set => ActiveLimitSettings.MaximumFieldSetpointInTesla = Field.Oersted(value).ConvertTo(FieldUnits.T).Value.GetValueOrDefault();
        }

        [DataMember]
        public double FieldRampRateInOePerSecond { get; set; }

        [DataMember]
        public QdFieldApproach DefaultFieldApproach { get; set; }

        [DataMember]
        public QdFieldMode DefaultFieldMode { get; set; }

        [DataMember]
        public QdMonitorPaneOptions DisplayOnHeader { get; set; }

        [DataMember]
        public ushort FieldRampDelayInMs { get; set; }

        [DataMember]
        public ushort TemperatureRampDelayInMs { get; set; }

        [DataMember]
        public bool ApplyFieldAtFinish { get; set; }

        [DataMember]
        public Field FieldAtFinish { get; set; }

        [DataMember]
        public bool ApplyTemperatureAtFinish { get; set; }

        [DataMember]
        public Temperature TemperatureAtFinish { get; set; }

        /// <summary>
        /// Private but still a DataMember, so the per-instrument limits are serialized with the
        /// settings.
        /// </summary>
        [DataMember]
        private Dictionary<QDInstrumentBase.QDInstrumentType, QuantumDesignLimitSettings> LimitSettingsDictionary { get; set; }

        public override DeviceSettings Copy()
        {
            var quantumDesignSettings = (QuantumDesignMultiVuSettings)base.Copy();

            // The copy gets its own dictionary and limit objects, so editing its limits leaves
            // this instance's alone. The validator holds no values and is shared.
            quantumDesignSettings.LimitSettingsDictionary = LimitSettingsDictionary.ToDictionary(
                entry => entry.Key,
                entry => new QuantumDesignLimitSettings(entry.Key)
                {
                    MinimumTemperatureSetpointInKelvin = entry.Value.MinimumTemperatureSetpointInKelvin,
                    MaximumTemperatureSetpointInKelvin = entry.Value.MaximumTemperatureSetpointInKelvin,
                    MaximumFieldSetpointInTesla = entry.Value.MaximumFieldSetpointInTesla
                });
            // Picks the entry by this instance's current instrument but from the copy's own
            // dictionary, so the copy's active limits never point into this instance's dictionary.
            quantumDesignSettings.ActiveLimitSettings = quantumDesignSettings.LimitSettingsDictionary[QdInterfaceSettings.Instrument];
            quantumDesignSettings.validator = validator;

            // The remaining values are assigned one by one; a new DataMember needs its own line
            // here to reach the copy through this method.
            quantumDesignSettings.TemperatureRampRateInKPerMinute = TemperatureRampRateInKPerMinute;
            quantumDesignSettings.MaxTemperatureRampRateInKPerMinute = MaxTemperatureRampRateInKPerMinute;
            quantumDesignSettings.DefaultTemperatureApproach = DefaultTemperatureApproach;

            quantumDesignSettings.FieldRampRateInOePerSecond = FieldRampRateInOePerSecond;
            quantumDesignSettings.DefaultFieldApproach = DefaultFieldApproach;
            quantumDesignSettings.DefaultFieldMode = DefaultFieldMode;

            quantumDesignSettings.DisplayOnHeader = DisplayOnHeader;
            quantumDesignSettings.FieldRampDelayInMs = FieldRampDelayInMs;
            quantumDesignSettings.TemperatureRampDelayInMs = TemperatureRampDelayInMs;
            quantumDesignSettings.ApplyFieldAtFinish = ApplyFieldAtFinish;
            quantumDesignSettings.FieldAtFinish = FieldAtFinish;
            quantumDesignSettings.ApplyTemperatureAtFinish = ApplyTemperatureAtFinish;
            quantumDesignSettings.TemperatureAtFinish = TemperatureAtFinish;

            return quantumDesignSettings;
        }

        public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
        {
            // Passes the deviceSettings argument, not this instance, to the view under the key
            // "DeviceSettings", shown in the DeviceSettingsTabRegion.
            var navigationParameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
            regionManager.RequestNavigate("DeviceSettingsTabRegion", nameof(QuantumDesignMultiVuSettingsView),
                NavigationUtility.Callback, navigationParameters);
        }

        /// <summary>
        /// Anything that is not a QuantumDesignMultiVuSettings gives false. The checks accumulate
        /// with &amp;= so each one runs even after one fails; floating values go through
        /// MathHelper.AreEqual instead of ==.
        /// </summary>
        public override bool Equals(object other)
        {
            var settings = other as QuantumDesignMultiVuSettings;
            if (settings is null)
                return false;

            var equals = base.Equals(other);

            // Walks this instance's keys and compares each limit entry with the other's entry for
            // the same instrument model.
            foreach (var limitSettings in LimitSettingsDictionary)
                equals &= limitSettings.Value.Equals(settings.LimitSettingsDictionary[limitSettings.Key]);

            equals &= MathHelper.AreEqual(TemperatureRampRateInKPerMinute, settings.TemperatureRampRateInKPerMinute);
            equals &= MathHelper.AreEqual(MaxTemperatureRampRateInKPerMinute, settings.MaxTemperatureRampRateInKPerMinute);

            // The active entries are compared too, so two settings with matching dictionaries but
            // different selected instruments can still differ here.
            equals &= ActiveLimitSettings.Equals(settings.ActiveLimitSettings);

            equals &= MathHelper.AreEqual(MaxTemperatureInK, settings.MaxTemperatureInK);
            equals &= MathHelper.AreEqual(MinTemperatureInK, settings.MinTemperatureInK);
            equals &= DefaultTemperatureApproach == settings.DefaultTemperatureApproach;

            equals &= MathHelper.AreEqual(MaxFieldInOe, settings.MaxFieldInOe);
            equals &= MathHelper.AreEqual(FieldRampRateInOePerSecond, settings.FieldRampRateInOePerSecond);
            equals &= DefaultFieldApproach == settings.DefaultFieldApproach;
            equals &= DefaultFieldMode == settings.DefaultFieldMode;

            equals &= DisplayOnHeader == settings.DisplayOnHeader;
            equals &= FieldRampDelayInMs == settings.FieldRampDelayInMs;
            equals &= TemperatureRampDelayInMs == settings.TemperatureRampDelayInMs;
            equals &= ApplyFieldAtFinish == settings.ApplyFieldAtFinish;
            equals &= FieldAtFinish.Equals(settings.FieldAtFinish);
            equals &= ApplyTemperatureAtFinish == settings.ApplyTemperatureAtFinish;
            equals &= TemperatureAtFinish.Equals(settings.TemperatureAtFinish);

            return equals;
        }

        public override int GetHashCode() => base.GetHashCode();

        protected override DeviceSettings CreateNewSettings() => new QuantumDesignMultiVuSettings();

        protected override ValidationResult Validate() => validator.Validate(this);

        /// <summary>
        /// Every interface property change goes to the base handler first; only an Instrument
        /// change does more. The cast expects the sender to be the MultiVu interface settings.
        /// </summary>
        protected override void InterfaceSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.InterfaceSettings_PropertyChanged(sender, e);
            var interfaceSettings = (QuantumDesignMultiVuInterfaceSettings)sender;
            if (e.PropertyName == nameof(QuantumDesignMultiVuInterfaceSettings.Instrument))
            {
                // Switches to the new model's limit entry and builds a validator for that model,
                // as the validator is constructed per instrument.
                ActiveLimitSettings = LimitSettingsDictionary[interfaceSettings.Instrument];
                validator = new QuantumDesignMultiVuSettingsValidator(interfaceSettings.Instrument);

                // These four properties all read through ActiveLimitSettings, so their change
                // events are raised here for bound views to show the new model's values.
                RaisePropertyChanged(nameof(ActiveLimitSettings));
                RaisePropertyChanged(nameof(MaxFieldInOe));
                RaisePropertyChanged(nameof(MinTemperatureInK));
                RaisePropertyChanged(nameof(MaxTemperatureInK));

                // Revalidates because the limit values now checked come from a different entry.
                ValidateModel();
            }
        }

        /// <summary>
        /// Runs after the serializer fills the members: repairs delays, moves any legacy limit
        /// values onto the right entry, then rebinds ActiveLimitSettings and the validator and
        /// validates.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            //earlier versions didn't define these
            if (FieldRampDelayInMs <= 0)
                FieldRampDelayInMs = 7000;
            // Raises any delay to at least 500 ms: a stored 0 or 300 becomes 500, while 3000
            // stays. FieldRampDelayInMs is a ushort, so its check above catches only 0, which
            // becomes 7000.
            if (TemperatureRampDelayInMs <= 500)
                TemperatureRampDelayInMs = 500;

            //earlier versions stored MaxFieldInOe and MaxTemperatureInK
            var interfaceSettings = (QuantumDesignMultiVuInterfaceSettings)CurrentInterfaceSettings;
            // Rebinds ActiveLimitSettings and the validator to the saved instrument model, since
            // neither is serialized itself.
            var limitSettings = LimitSettingsDictionary[interfaceSettings.Instrument];
            // A file without the dictionary keeps the constructor's entries, and the limit values
            // it held went through the Min/Max properties into the entry active while reading.
            // They are reapplied onto the selected model's entry before it becomes the active one.
            // A file with the dictionary replaces its entries, and its values stand.
            if (LimitSettingsDictionary.Values.Any(entry => ReferenceEquals(entry, ActiveLimitSettings)))
            {
                // These read through ActiveLimitSettings, still the entry filled while reading, so
                // they must run before it is reassigned below.
                limitSettings.MinimumTemperatureSetpointInKelvin = MinTemperatureInK;
                limitSettings.MaximumTemperatureSetpointInKelvin = MaxTemperatureInK;

                // The field limit is kept in tesla on the entry, so the Oe value from MaxFieldInOe
                // is converted back.
                limitSettings.MaximumFieldSetpointInTesla = Field.Oersted(MaxFieldInOe).ConvertTo(FieldUnits.T).Value.GetValueOrDefault();
            }

            ActiveLimitSettings = limitSettings;
            // Matches the validator to the saved instrument, as the Instrument change handler
            // does.
            validator = new QuantumDesignMultiVuSettingsValidator(interfaceSettings.Instrument);

            ValidateModel();
        }
    }
}
