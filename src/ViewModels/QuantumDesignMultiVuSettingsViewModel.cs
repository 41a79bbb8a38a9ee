/*
 * Binds a device settings tab to a QuantumDesignMultiVuSettings model: each property reads the
 * model directly and, only on a real change, writes back, usually re-validates the model, and
 * raises PropertyChanged. The constructor creates a fresh model, but OnNavigatedTo replaces it
 * with the one passed under the "DeviceSettings" navigation parameter, subscribes to its changes
 * and fills the enum option lists. Model changes to min and max temperature and max field are
 * re-raised as the matching view-model properties. Changes to the preferred temperature digits
 * re-raise the digit count and both ramp rate properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Interfaces;
using Prism.Events;
using Prism.Regions;

namespace PrisaDex.ViewModels
{
    public sealed class QuantumDesignMultiVuSettingsViewModel : DeviceSettingsTabViewModelBase
    {
        public QuantumDesignMultiVuSettingsViewModel(IEventAggregator eventAggregator, IUserPreferences userPreferences,
            IGlobalExecutionService globalExecutionService) : base(eventAggregator, globalExecutionService)
        {
            this.userPreferences = userPreferences;
            // Only the preferences subscription is made here; the model subscription waits for
            // OnNavigatedTo because the model is swapped there.
            Utilities.AddWeakPropertyChangedHandler(this.userPreferences, UserPreferences_PropertyChanged);
            // Keeps QdSettings non-null until OnNavigatedTo supplies the navigated model.
            QdSettings = new QuantumDesignMultiVuSettings();
            Title = "Settings";
        }

        public int PreferredTemperatureDigits => userPreferences.PreferredTemperatureDigits;

        #region Models

        public QuantumDesignMultiVuSettings QdSettings { get; private set; }

        #endregion

        #region Lists

        /// <summary>
        /// These lists stay null until Initialize runs from OnNavigatedTo.
        /// </summary>
        public List<KeyValuePair<string, System.Enum>> AvailableHeaderOptions { get; private set; }

        public List<KeyValuePair<string, System.Enum>> AvailableFieldApproaches { get; private set; }

        public List<KeyValuePair<string, System.Enum>> AvailableFieldModes { get; private set; }

        public List<KeyValuePair<string, System.Enum>> AvailableTemperatureApproaches { get; private set; }

        #endregion

        #region Global Settings Properties

        public QdMonitorPaneOptions DisplayOnHeader
        {
            get => QdSettings.DisplayOnHeader;

            set
            {
                if (QdSettings.DisplayOnHeader == value)
                    return;

                QdSettings.DisplayOnHeader = value;
                RaisePropertyChanged(nameof(DisplayOnHeader));
            }
        }

        #endregion

        #region Magnet Tab Properties

        public Field MaxFieldInOe
        {
            get => Field.Oersted(QdSettings.MaxFieldInOe);

            set
            {
                // The incoming Field is converted to oersted whatever unit it carries; the result
                // is nullable.
                var maxFieldValue = value.ConvertTo(MLInfrastructure.Enums.FieldUnits.Oe)!.Value;
                // A conversion that yields no value, or a value MathHelper.AreEqual treats as
                // equal to the stored one, leaves the model untouched and raises nothing.
                if (MathHelper.AreEqual(maxFieldValue, QdSettings.MaxFieldInOe) || !maxFieldValue.HasValue)
                    return;

                QdSettings.MaxFieldInOe = maxFieldValue.Value;
                // The whole model is re-validated after each numeric change so its validation
                // state reflects the new value.
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(MaxFieldInOe));
            }
        }

        /// <summary>
        /// Stored as a plain number of oersted per second; the getter wraps it back into a Field in
        /// oersted.
        /// </summary>
        public Field DefaultFieldRampRatePerSecond
        {
            get => Field.Oersted(QdSettings.FieldRampRateInOePerSecond);

            set
            {
                var rateValue = value.ConvertTo(MLInfrastructure.Enums.FieldUnits.Oe)!.Value;
                if (MathHelper.AreEqual(rateValue, QdSettings.FieldRampRateInOePerSecond) || !rateValue.HasValue)
                    return;

                QdSettings.FieldRampRateInOePerSecond = rateValue.Value;
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(DefaultFieldRampRatePerSecond));
            }
        }

        /// <summary>
        /// Enum settings compare exactly and, unlike the numeric ones, skip ValidateModel.
        /// </summary>
        public QdFieldApproach DefaultFieldApproach
        {
            get => QdSettings.DefaultFieldApproach;

            set
            {
                if (QdSettings.DefaultFieldApproach == value)
                    return;

                QdSettings.DefaultFieldApproach = value;
                RaisePropertyChanged(nameof(DefaultFieldApproach));
            }
        }

        public QdFieldMode DefaultFieldMode
        {
            get => QdSettings.DefaultFieldMode;

            set
            {
                if (QdSettings.DefaultFieldMode == value)
                    return;

                QdSettings.DefaultFieldMode = value;
                RaisePropertyChanged(nameof(DefaultFieldMode));
            }
        }

        #endregion

        #region Temperature Tab Properties

        public Temperature MinTemperatureInK
        {
            get => Temperature.Kelvin(QdSettings.MinTemperatureInK);

            set
            {
                // Converted to kelvin before both the comparison and the store.
                var minValue = value.ConvertTo(MLInfrastructure.Enums.TemperatureUnits.K).Value;
                if (MathHelper.AreEqual(minValue, QdSettings.MinTemperatureInK) || !minValue.HasValue)
                    return;

                QdSettings.MinTemperatureInK = minValue.Value;
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(MinTemperatureInK));
            }
        }

        public Temperature MaxTemperatureInK
        {
            get => Temperature.Kelvin(QdSettings.MaxTemperatureInK);

            set
            {
                var maxValue = value.ConvertTo(MLInfrastructure.Enums.TemperatureUnits.K).Value;
                if (MathHelper.AreEqual(maxValue, QdSettings.MaxTemperatureInK) || !maxValue.HasValue)
                    return;

                QdSettings.MaxTemperatureInK = maxValue.Value;
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(MaxTemperatureInK));
            }
        }

        /// <summary>
        /// A plain double taken as kelvin per minute, with no unit conversion.
        /// </summary>
        public double TemperatureRampRateInKPerMinute
        {
            get => QdSettings.TemperatureRampRateInKPerMinute;

            set
            {
                if (MathHelper.AreEqual(QdSettings.TemperatureRampRateInKPerMinute, value))
                    return;

                QdSettings.TemperatureRampRateInKPerMinute = value;
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(TemperatureRampRateInKPerMinute));
            }
        }

        public double MaxTemperatureRampRateInKPerMinute
        {
            get => QdSettings.MaxTemperatureRampRateInKPerMinute;

            set
            {
                if (MathHelper.AreEqual(QdSettings.MaxTemperatureRampRateInKPerMinute, value))
                    return;

                QdSettings.MaxTemperatureRampRateInKPerMinute = value;
                QdSettings.ValidateModel();
                RaisePropertyChanged(nameof(MaxTemperatureRampRateInKPerMinute));
                // Also raised so bindings on the ramp rate re-read it after its maximum changes.
                RaisePropertyChanged(nameof(TemperatureRampRateInKPerMinute));
            }
        }

        public QdTemperatureApproach DefaultTemperatureApproach
        {
            get => QdSettings.DefaultTemperatureApproach;

            set
            {
                if (QdSettings.DefaultTemperatureApproach == value)
                    return;

                QdSettings.DefaultTemperatureApproach = value;
                RaisePropertyChanged(nameof(DefaultTemperatureApproach));
            }
        }

        #endregion

        #region Finish Operations Tab Properties

        /// <summary>
        /// Tri-state summary of the two finish flags: true when both are set, false when neither
        /// is, null when they differ, e.g. field on and temperature off gives null.
        /// </summary>
        public bool? ToggleFinishOperationsApplyIsChecked
        {
            get
            {
                if (ApplyFieldAtFinish && ApplyTemperatureAtFinish)
                    return true;

                if (!ApplyFieldAtFinish && !ApplyTemperatureAtFinish)
                    return false;

                return null;
            }

            set
            {
                // A null from the view becomes false, so from the mixed state the setter clears
                // both flags and the getter then returns false.
                bool newValue = value.GetValueOrDefault();
                // Assignment runs right to left through the property setters, so each flag is
                // validated and raises its own notifications.
                ApplyFieldAtFinish = ApplyTemperatureAtFinish = newValue;
                // Raised here as well because, when neither flag actually changes, the flag
                // setters raise nothing.
                RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
            }
        }

        public bool ApplyFieldAtFinish
        {
            get => QdSettings.ApplyFieldAtFinish;

            set
            {
                if (QdSettings.ApplyFieldAtFinish != value)
                {
                    QdSettings.ApplyFieldAtFinish = value;
                    QdSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyFieldAtFinish));
                    // Any change to one flag can move the combined tri-state value.
                    RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        public Field FieldAtFinish
        {
            get => QdSettings.FieldAtFinish;

            set
            {
                // Uses the value type's Equals, so setting an equal Field neither validates nor
                // notifies.
                if (!QdSettings.FieldAtFinish.Equals(value))
                {
                    QdSettings.FieldAtFinish = value;
                    QdSettings.ValidateModel();
                    RaisePropertyChanged(nameof(FieldAtFinish));
                }
            }
        }

        public bool ApplyTemperatureAtFinish
        {
            get => QdSettings.ApplyTemperatureAtFinish;

            set
            {
                if (QdSettings.ApplyTemperatureAtFinish != value)
                {
                    QdSettings.ApplyTemperatureAtFinish = value;
                    QdSettings.ValidateModel();
                    RaisePropertyChanged(nameof(ApplyTemperatureAtFinish));
                    RaisePropertyChanged(nameof(ToggleFinishOperationsApplyIsChecked));
                }
            }
        }

        public Temperature TemperatureAtFinish
        {
            get => QdSettings.TemperatureAtFinish;

            set
            {
                if (!QdSettings.TemperatureAtFinish.Equals(value))
                {
                    QdSettings.TemperatureAtFinish = value;
                    QdSettings.ValidateModel();
                    RaisePropertyChanged(nameof(TemperatureAtFinish));
                }
            }
        }

        #endregion

        /// <summary>
        /// Order matters: the model is swapped and subscribed before Initialize and the base call,
        /// and only then is everything refreshed and validated. The parameter must be a
        /// QuantumDesignMultiVuSettings for the cast to succeed.
        /// </summary>
        public override void OnNavigatedTo(NavigationContext navigationContext)
        {
            QdSettings = (QuantumDesignMultiVuSettings)navigationContext.Parameters["DeviceSettings"];
            Utilities.AddWeakPropertyChangedHandler(QdSettings, QdSettings_PropertyChanged);
            Initialize();
            base.OnNavigatedTo(navigationContext);
            // An empty property name tells bindings that every property changed, so the tab
            // re-reads all values from the new model.
            RaisePropertyChanged(string.Empty);
            QdSettings.ValidateModel();
        }

        /// <summary>
        /// Only these three model properties are forwarded; other changes made directly on the
        /// model are not re-raised by this view model.
        /// </summary>
        private void QdSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(QdSettings.MinTemperatureInK):
                    RaisePropertyChanged(nameof(MinTemperatureInK));
                    break;

                case nameof(QdSettings.MaxTemperatureInK):
                    RaisePropertyChanged(nameof(MaxTemperatureInK));
                    break;

                case nameof(QdSettings.MaxFieldInOe):
                    RaisePropertyChanged(nameof(MaxFieldInOe));
                    break;
            }
        }

        /// <summary>
        /// Builds the option lists for the tab's selectors from each enum type.
        /// </summary>
        private void Initialize()
        {
            AvailableHeaderOptions = typeof(QdMonitorPaneOptions).ToKeyValueList();
            AvailableFieldApproaches = typeof(QdFieldApproach).ToKeyValueList();
            AvailableFieldModes = typeof(QdFieldMode).ToKeyValueList();
            AvailableTemperatureApproaches = typeof(QdTemperatureApproach).ToKeyValueList();
        }

        /// <summary>
        /// The digit preference affects how temperature values are shown, so the rate properties
        /// are re-raised for bindings to re-read them.
        /// </summary>
        private void UserPreferences_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (nameof(userPreferences.PreferredTemperatureDigits).Equals(e.PropertyName))
            {
                RaisePropertyChanged(nameof(PreferredTemperatureDigits));
                RaisePropertyChanged(nameof(MaxTemperatureRampRateInKPerMinute));
                RaisePropertyChanged(nameof(TemperatureRampRateInKPerMinute));
            }
        }

        readonly IUserPreferences userPreferences;
    }
}
