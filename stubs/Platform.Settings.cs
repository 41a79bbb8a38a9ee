// Plain stand-in for the measurement platform's settings model (the host program, which cannot be
// had here): change notification, validation kept where a view can show it, interface settings
// owned by device settings, and copying. Only the members the plug-in calls exist.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation;
using FluentValidation.Results;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure;
using Prism.Mvvm;
using Prism.Regions;

namespace MCSPlatformCommon.Settings
{
    [DataContract(Namespace = "")]
    public abstract class SettingsBase : BindableBase
    {
        private ValidationResult validationResult = new ValidationResult();
        private string name;

        [DataMember]
        public string Name
        {
            get => name;
            set => SetProperty(ref name, value);
        }

        [DataMember]
        public string CommunicationLoggerName { get; set; } = "CommunicationLogger";

        /// <summary>The result of the last ValidateModel; the settings views list its errors.</summary>
        public ValidationResult ValidationResult
        {
            get => validationResult;
            private set => SetProperty(ref validationResult, value);
        }

        public bool ValidateModel()
        {
            ValidationResult = Validate();
            return ValidationResult.IsValid;
        }

        protected abstract ValidationResult Validate();

        public override bool Equals(object obj) =>
            obj is SettingsBase other && other.GetType() == GetType() &&
            Name == other.Name && CommunicationLoggerName == other.CommunicationLoggerName;

        public override int GetHashCode() => GetType().GetHashCode();
    }

    /// <summary>How a device is reached.</summary>
    [DataContract(Namespace = "")]
    public abstract class InterfaceSettings : SettingsBase
    {
        /// <summary>The view that edits these settings, navigated to by this name.</summary>
        public abstract string SettingsViewName { get; }

        public abstract InterfaceSettings Copy();

        public string BuildLogString() => $"Interface {Name}:\n{GetLogBody()}";

        protected abstract string GetLogBody();
    }

    /// <summary>Interface settings of a real (not simulated) device.</summary>
    [DataContract(Namespace = "")]
    public abstract class NonSimulatorSettings : InterfaceSettings
    {
    }

    /// <summary>A device's settings, with the interfaces it can be reached through.</summary>
    [DataContract(Namespace = "")]
    public abstract class DeviceSettings : SettingsBase
    {
        protected DeviceSettings()
        {
            SupportedInterfaces.CollectionChanged += SupportedInterfaces_CollectionChanged;
        }

        [DataMember]
        public ObservableCollection<InterfaceSettings> SupportedInterfaces { get; } = new ObservableCollection<InterfaceSettings>();

        [DataMember]
        public string CurrentInterface { get; set; }

        public InterfaceSettings CurrentInterfaceSettings =>
            SupportedInterfaces.FirstOrDefault(settings => settings.Name == CurrentInterface);

        [DataMember]
        public string IdQuery { get; set; }

        [DataMember]
        public string InstrumentSignature { get; set; }

        public abstract DriverCategory DriverCategory { get; }

        public virtual string HelpTarget => string.Empty;

        public virtual string HelpContext => string.Empty;

        public virtual DeviceSettings Copy()
        {
            var copy = CreateNewSettings();
            copy.Name = Name;
            copy.CommunicationLoggerName = CommunicationLoggerName;
            copy.IdQuery = IdQuery;
            copy.InstrumentSignature = InstrumentSignature;
            copy.SupportedInterfaces.Clear();
            foreach (var interfaceSettings in SupportedInterfaces)
                copy.SupportedInterfaces.Add(interfaceSettings.Copy());
            copy.CurrentInterface = CurrentInterface;
            return copy;
        }

        /// <summary>Opens the page that edits these settings.</summary>
        public abstract void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings);

        public override bool Equals(object obj) =>
            base.Equals(obj) && obj is DeviceSettings other &&
            CurrentInterface == other.CurrentInterface && IdQuery == other.IdQuery &&
            InstrumentSignature == other.InstrumentSignature &&
            SupportedInterfaces.SequenceEqual(other.SupportedInterfaces);

        public override int GetHashCode() => base.GetHashCode();

        protected abstract DeviceSettings CreateNewSettings();

        protected virtual void InterfaceSettings_PropertyChanged(object sender, PropertyChangedEventArgs e) =>
            RaisePropertyChanged(nameof(CurrentInterfaceSettings));

        /// <summary>A saved file brings its own interfaces, so the defaults are dropped before it is read.</summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) => SupportedInterfaces.Clear();

        private void SupportedInterfaces_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (InterfaceSettings settings in e.NewItems ?? new InterfaceSettings[0])
                settings.PropertyChanged += InterfaceSettings_PropertyChanged;
        }
    }

    /// <summary>The rules every device's settings follow.</summary>
    public class DeviceSettingsValidator : FluentValidator<DeviceSettings>
    {
        public DeviceSettingsValidator()
        {
            RuleFor(settings => settings.Name).NotEmpty().WithMessage("Name must be provided");
            RuleFor(settings => settings.CurrentInterfaceSettings).NotNull().WithMessage("An interface must be chosen");
        }
    }
}
