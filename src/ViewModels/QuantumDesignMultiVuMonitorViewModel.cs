/*
 * Shows a Quantum Design MultiVu driver's field and temperature readings in a monitor pane and
 * lets the user start field and temperature ramps. New readings and set points arrive through four
 * driver data channels; their Value changes are formatted into string backing fields. Other driver
 * properties are forwarded by name through a fixed set, and computed properties read the driver on
 * every get. While the driver is disconnected, display properties show "--". The user's set-point
 * and ramp-rate entries decide whether the two commands can run, checked against the driver's
 * QdSettings limits; the entries are refilled from the driver on reconnect, and preference changes
 * re-raise dependent properties so bindings re-read them.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using Prism.Commands;
using Prism.Mvvm;
using MCSPlatformCommon.Utilities;

#endregion

namespace PrisaDex.ViewModels
{
    /// <summary>
    /// Binds to one driver for its whole lifetime, with Prism's BindableBase supplying SetProperty
    /// and RaisePropertyChanged for the change notifications below.
    /// </summary>
    public class QuantumDesignMultiVuMonitorViewModel : BindableBase
    {
        #region Fields

        /// <summary>
        /// Source of every reading, status, limit and data channel; getters read it live rather
        /// than caching.
        /// </summary>
        private readonly IQuantumDesignMultiVuDriver driver;
        private readonly DelegateCommand goToFieldCommand;
        private readonly DelegateCommand goToTemperatureCommand;
        /// <summary>
        /// Driver property names that are re-raised under the same name on this view model, so each
        /// entry must match a property name in both classes to refresh a binding.
        /// </summary>
        private readonly HashSet<string> propertiesToTrack;
        private readonly IUserPreferences userPreferences;
        private readonly IMonitorPaneTemplate monitorPaneTemplate;
        /// <summary>
        /// Last formatted field reading from the magnitude data channel; the Field getter hides it
        /// behind "--" while disconnected.
        /// </summary>
        private string field;
        /// <summary>
        /// Null until the user or a reconnect sets it; kept in whatever units it was given and
        /// converted on read.
        /// </summary>
        private Field fieldRampRateUserEntry;

        private string fieldSetPoint;
        private Field fieldSetPointUserEntry;
        /// <summary>
        /// Cached copy of the preference, refreshed on every preference change, so unit conversions
        /// don't query the preferences on each get.
        /// </summary>
        private FieldUnits preferredFieldUnits;

        private string setPointTemperature;
        private Temperature setPointTemperatureUserEntry;
        private string temperature;
        /// <summary>
        /// Plain number in K/min with no unit object, unlike the field ramp rate.
        /// </summary>
        private double temperatureRampRateSetPoint;

        #endregion

        #region Constructors

        /// <summary>
        /// Caches the preferred units and seeds the backing strings with "--" before the commands
        /// and data-channel handlers are set up.
        /// </summary>
        public QuantumDesignMultiVuMonitorViewModel(IQuantumDesignMultiVuDriver driver,
            IMonitorPaneTemplate monitorPaneTemplate, IUserPreferences userPreferences)
        {
            this.driver = driver;
            this.driver.PropertyChanged += Driver_OnPropertyChanged;
            this.monitorPaneTemplate = monitorPaneTemplate;
            this.userPreferences = userPreferences;
            // The preferences handler is attached through a weak-handler helper, while the
            // driver's PropertyChanged handler above is attached with a plain +=.
            this.userPreferences.AddWeakPropertyChangedHandler(UserPreferences_OnPropertyChanged);
            preferredFieldUnits = this.userPreferences.PreferredFieldUnits;
            SetDisconnectedValues();
            // Includes names such as "Temperature" and "FieldSetPoint" that this class also fills
            // from data channels, so a driver change re-raises them even though the backing string
            // may change later.
            propertiesToTrack =
                new HashSet<string>
                {
                    "Connected", "Temperature", "TemperatureRampRatePerMinute", "TemperatureStatus",
                    "SetPointTemperature", "Field", "FieldRampRate", "FieldSetPoint", "FieldStatus"
                };
            // Each command re-evaluates its CanExecute method only when RaiseCanExecuteChanged is
            // called elsewhere in this class.
            goToTemperatureCommand = new DelegateCommand(GoToTemperature, CanGoToTemperature);
            goToFieldCommand = new DelegateCommand(GoToField, CanGoToField);
            AddDataChannelEventHandlers();
        }

        #endregion

        #region Properties

        public string Field
        {
            // Returns the dashes while disconnected so a stale reading from before the disconnect
            // is never shown, even though the backing string keeps its value.
            get => !driver.Connected ? "--" : field;
            set => SetProperty(ref field, value);
        }

        /// <summary>
        /// Computed from the driver on each read with no backing field, so it updates only when
        /// something explicitly raises "FieldRampRate".
        /// </summary>
        public string FieldRampRate => !driver.Connected ? "--" : driver.FieldRampRate.ToPreferredString("{0}/s");

        public string FieldRampRateSetPointToolTip
        {
            // Uses the cached units, so it is re-raised from the preferences handler when the
            // field units change.
            get => $"Input a ramp rate in {preferredFieldUnits.GetDescription()}/s. Must not be 0.";
        }

        public Field FieldRampRateUserEntry
        {
            get
            {
                // Unset entries read as zero in the preferred units; a set entry keeps its
                // original units and is converted on each read, so a preference change needs only
                // a re-raise. Example: a stored 100 Oe reads as 0.01 T when tesla is preferred.
                return fieldRampRateUserEntry == null
                    ? preferredFieldUnits.CreateField(0)
                    : fieldRampRateUserEntry.ConvertTo(preferredFieldUnits);

            }
            set
            {
                // SetProperty returns true only when the value actually changed, so the field
                // command is re-checked only then.
                if (SetProperty(ref fieldRampRateUserEntry, value))
                {
                    goToFieldCommand.RaiseCanExecuteChanged();
                } 
            }
        }

        public string FieldSetPoint
        {
            get => !driver.Connected ? "--" : fieldSetPoint;
            set => SetProperty(ref fieldSetPoint, value);
        }

        public string FieldSetPointToolTip
        {
            get
            {
                // Builds a symmetric range from one limit; with a MaxFieldInOe of 10000 the text
                // reads from -10000 Oe to 10000 Oe, matching the bounds CanGoToField enforces.
                var minField = PrisaDex.MLInfrastructure.Field.Oersted(-driver.QdSettings.MaxFieldInOe);
                var maxField = PrisaDex.MLInfrastructure.Field.Oersted(driver.QdSettings.MaxFieldInOe);
                return $"Input a field between {minField} and {maxField}";
            }
        }

        public Field FieldSetPointUserEntry
        {
            get
            {
                // Same unset-means-zero and convert-on-read rule as the ramp-rate entry.
                return fieldSetPointUserEntry == null
                    ? preferredFieldUnits.CreateField(0)
                    : fieldSetPointUserEntry.ConvertTo(preferredFieldUnits);

            }
            set
            {
                if (SetProperty(ref fieldSetPointUserEntry, value))
                {
                    goToFieldCommand.RaiseCanExecuteChanged();
                } 
            }
        }

        public string FieldStatus => !driver.Connected ? "--" : driver.FieldStatus.GetDescription();

        public string FieldStatusToolTip
        {
            get
            {
                // Gives a tooltip only when connected, the status is MagnetFailure and the field
                // reading is exactly zero; in all other cases null means no tooltip. It is
                // re-raised whenever the driver reports FieldStatus or Field.
                if (driver.Connected && driver.FieldStatus == QdFieldStatus.MagnetFailure
                                     && driver.Field.Value == 0)
                {
                    return "The magnet power supply unit has not been initialized";
                }

                return null;
            }
        }

        public ICommand GoToFieldCommand => goToFieldCommand;
        public ICommand GoToTemperatureCommand => goToTemperatureCommand;

        public int PreferredTemperatureDigits => userPreferences.PreferredTemperatureDigits;

        public string SetPointTemperature
        {
            get => !driver.Connected ? "--" : setPointTemperature;
            set => SetProperty(ref setPointTemperature, value);
        }

        public Temperature SetPointTemperatureUserEntry
        {
            // Unset reads as zero kelvin; unlike the field entries it is not converted to a
            // preferred unit on read.
            get => setPointTemperatureUserEntry ?? PrisaDex.MLInfrastructure.Temperature.Kelvin(0);
            set
            {
                if (SetProperty(ref setPointTemperatureUserEntry, value))
                {
                    goToTemperatureCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string Temperature
        {
            get => !driver.Connected ? "--" : temperature;
            set => SetProperty(ref temperature, value);
        }

        /// <summary>
        /// The driver's rate is converted to kelvin before formatting and suffixed "/min",
        /// regardless of the preferred temperature units.
        /// </summary>
        public string TemperatureRampRatePerMinute => !driver.Connected
            ? "--"
            : driver.TemperatureRampRatePerMinute.ConvertTo(TemperatureUnits.Kelvin).ToPreferredString("{0}/min");

        public double TemperatureRampRateSetPoint
        {
            get => temperatureRampRateSetPoint;
            set
            {
                if (SetProperty(ref temperatureRampRateSetPoint, value))
                {
                    goToTemperatureCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string TemperatureRampRateToolTip
        {
            // Reads the limit from the driver on each get; the command check below rejects only an
            // exact zero rate and does not compare against this limit.
            get => $"Input a temperature ramp rate between 0 and {driver.QdSettings.MaxTemperatureRampRateInKPerMinute} K/min";
        }

        public string TemperatureSetPointToolTip
        {
            get => $"Input a setpoint between {driver.QdSettings.MinTemperatureInK} and " +
                   $"{driver.QdSettings.MaxTemperatureInK} K";
        }

        public string TemperatureStatus => !driver.Connected ? "--" : driver.TemperatureStatus.GetDescription();

        public string TemperatureStatusToolTip
        {
            get
            {
                // Same pattern as the field tooltip: connected, TempFailure status and a reading
                // of exactly zero.
                if (driver.Connected && driver.TemperatureStatus == QdTemperatureStatus.TempFailure
                                     && driver.Temperature.Value == 0)
                {
                    return "MultiVu returned an invalid temperature value";
                }

                return null;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Each handler ignores every property except Value, so these subscriptions drive only the
        /// four formatted reading strings.
        /// </summary>
        private void AddDataChannelEventHandlers()
        {
            driver.FieldMagnitudeDataChannel.AddWeakPropertyChangedHandler(FieldMagnitudeDataChannel_PropertyChanged);
            driver.FieldSetpointDataChannel.AddWeakPropertyChangedHandler(FieldSetpointDataChannel_PropertyChanged);
            driver.TemperatureMagnitudeDataChannel.AddWeakPropertyChangedHandler(TemperatureMagnitudeDataChannel_PropertyChanged);
            driver.TemperatureSetpointDataChannel.AddWeakPropertyChangedHandler(TemperatureSetpointDataChannel_PropertyChanged);
        }

        /// <summary>
        /// Checks run cheapest first: connection and magnet state, then presence of the entries and
        /// the driver's set point, then a zero ramp rate, and finally unit conversion and range.
        /// Example: with a MaxFieldInOe of 10000, an entry of 1.5 T converts to 15000 Oe and
        /// returns false.
        /// </summary>
        private bool CanGoToField()
        {
            if (!driver.Connected || driver.FieldStatus == QdFieldStatus.MagnetFailure)
            {
                return false;
            }
            if (FieldSetPointUserEntry == null || FieldRampRateUserEntry == null ||
                    driver.FieldSetPoint?.Value == null)
            {
                return false;
            }

            // A zero ramp rate is rejected here; the ramp rate is otherwise checked only for NaN,
            // with no bound on its size or sign.
            if (MathHelper.AreEqual(FieldRampRateUserEntry?.Value, 0))
            {
                return false;
            }

            // Both values are converted to oersted so the bounds compare in the same units as
            // QdSettings, whatever units the user entered.
            var fieldOesValueUserEntry = FieldSetPointUserEntry?.ConvertTo(FieldUnits.Oersted).Value;
            var fieldRampRateValue = FieldRampRateUserEntry?.ConvertTo(FieldUnits.Oersted).Value;
            return (driver.FieldSetPoint.Value != null && fieldOesValueUserEntry != null &&
                    fieldRampRateValue != null && !double.IsNaN((double)fieldOesValueUserEntry) &&
                    !double.IsNaN((double)fieldRampRateValue) &&
                    fieldOesValueUserEntry <= driver.QdSettings.MaxFieldInOe &&
                    fieldOesValueUserEntry >= -driver.QdSettings.MaxFieldInOe);
        }

        /// <summary>
        /// Rejects an exact zero ramp rate and a failed temperature status, then requires the set
        /// point in kelvin to lie within the driver's minimum and maximum, passing 1e-10 as the
        /// tolerance. Example: limits of 2 and 400 K accept an entry of 300 K.
        /// </summary>
        private bool CanGoToTemperature()
        {
            if (!driver.Connected || SetPointTemperatureUserEntry == null ||
                    TemperatureRampRateSetPoint == 0 || driver.SetPointTemperature == null)
            {
                return false;
            }
            if (driver.TemperatureStatus == QdTemperatureStatus.TempFailure)
            {
                return false;
            }
            // Converted to kelvin because the limits in QdSettings are in kelvin.
            var temperatureKelvinValueUserEntry =
                SetPointTemperatureUserEntry.ConvertTo(TemperatureUnits.Kelvin).Value;
            return (driver.SetPointTemperature.Value != null && temperatureKelvinValueUserEntry != null &&
                    MathHelper.IsWithinRange(temperatureKelvinValueUserEntry.Value,
                        driver.QdSettings.MinTemperatureInK, driver.QdSettings.MaxTemperatureInK, 1e-10));
        }

        /// <summary>
        /// On connect, each user entry is overwritten from the driver only when the driver has a
        /// value, so earlier entries survive when the driver reports null. Going through the
        /// setters also re-checks the commands for any entry that changed.
        /// </summary>
        private void ConnectStatusChanged()
        {
            if (!driver.Connected)
            {
                // On disconnect, the backing strings are reset and the readings, statuses and
                // ramp rates are raised so they show dashes. The early return leaves the user
                // entries as they were.
                SetDisconnectedValues();
                RaisePropertyChanged("Field");
                RaisePropertyChanged("Temperature");
                RaisePropertyChanged("FieldSetPoint");
                RaisePropertyChanged("SetPointTemperature");
                RaisePropertyChanged("FieldRampRate");
                RaisePropertyChanged("TemperatureRampRatePerMinute");
                RaisePropertyChanged("TemperatureStatus");
                RaisePropertyChanged("FieldStatus");
                return;
            }

            if (driver.FieldRampRate != null)
            {
                FieldRampRateUserEntry = driver.FieldRampRate;
            }

            if (driver.TemperatureRampRatePerMinute != null)
            {
                // A null driver value becomes 0, which keeps the temperature command disabled
                // until a nonzero rate is entered.
                TemperatureRampRateSetPoint = driver.TemperatureRampRatePerMinute.Value ?? 0;
            }

            if (driver.FieldSetPoint != null)
            {
                FieldSetPointUserEntry =
                    driver.FieldSetPoint ?? new Field(0, preferredFieldUnits);
            }

            if (driver.SetPointTemperature != null)
            {
                SetPointTemperatureUserEntry =
                    driver.SetPointTemperature ?? new Temperature(0, TemperatureUnits.Kelvin);
            }
            // The entries are raised again along with the computed properties, which have no
            // change notification of their own.
            RaisePropertyChanged("FieldRampRateUserEntry");
            RaisePropertyChanged("TemperatureRampRateSetPoint");
            RaisePropertyChanged("FieldRampRate");
            RaisePropertyChanged("TemperatureRampRatePerMinute");
            RaisePropertyChanged("TemperatureStatus");
            RaisePropertyChanged("FieldStatus");
        }

        /// <summary>
        /// Runs for every driver change but acts only on tracked names. The name is re-raised first
        /// so bindings re-read it before the follow-up work. Exceptions are reported to the pane
        /// instead of escaping the driver's event.
        /// </summary>
        private void Driver_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (propertiesToTrack.Contains(e.PropertyName))
                {
                    RaisePropertyChanged(e.PropertyName);
                    if (e.PropertyName == "Connected")
                    {
                        // Called after the "Connected" re-raise, so reset or reseed of the entries
                        // happens after bindings have seen the new connection state.
                        ConnectStatusChanged();
                    }

                    if (e.PropertyName == "FieldStatus" || e.PropertyName == "Field")
                    {
                        RaisePropertyChanged("FieldStatusToolTip");
                    }

                    if (e.PropertyName == "TemperatureStatus" || e.PropertyName == "Temperature")
                    {
                        RaisePropertyChanged("TemperatureStatusToolTip");
                    }

                    // Both commands are re-checked on every tracked change because their
                    // CanExecute methods read connection, status and set-point values from the
                    // driver.
                    goToFieldCommand.RaiseCanExecuteChanged();
                    goToTemperatureCommand.RaiseCanExecuteChanged();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error processing driver property changed");
            }
        }

        /// <summary>
        /// Values that are not a Field leave the last formatted string in place; the Field setter
        /// raises a notification only when the text differs.
        /// </summary>
        private void FieldMagnitudeDataChannel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(driver.FieldMagnitudeDataChannel.Value))
            {
                return;
            }
            try
            {
                if (driver.FieldMagnitudeDataChannel.Value is Field fieldMagnitudeDataChannelField)
                {
                    Field = fieldMagnitudeDataChannelField.ToPreferredString();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error updating field magnitude data channel");
            }
        }

        /// <summary>
        /// Same filter and type check as the magnitude handler, feeding the FieldSetPoint string.
        /// </summary>
        private void FieldSetpointDataChannel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(driver.FieldSetpointDataChannel.Value))
            {
                return;
            }
            try
            {
                if (driver.FieldSetpointDataChannel.Value is Field fieldSetpointChannelField)
                {
                    FieldSetPoint = fieldSetpointChannelField.ToPreferredString();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error updating field setpoint data channel");
            }
        }


        /// <summary>
        /// Shows a wait cursor during the call, and the finally block always clears it. The set
        /// point goes to the driver as a Field in the preferred units, and the ramp rate goes as
        /// its bare number in preferred units per second. The cast needs a non-null Value, which
        /// CanGoToField requires.
        /// </summary>
        private void GoToField()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                driver.StartGoToField(FieldSetPointUserEntry, (double)FieldRampRateUserEntry.Value);
            }
            catch (Exception ex)
            {
                // A failure to start the ramp is reported through the call that also disconnects,
                // unlike the update handlers, which only report.
                monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex,
                        "QD monitor pane error starting field ramp");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void GoToTemperature()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Reads the backing field directly, not the property with its zero-kelvin default,
                // then converts to kelvin; the ramp rate goes to the driver as K/min.
                var temperatureInKelvin = setPointTemperatureUserEntry.ConvertTo(TemperatureUnits.Kelvin);
                driver.StartGoToTemperature(temperatureInKelvin, TemperatureRampRateSetPoint);
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationExceptionAndDisconnect(ex,
                        "QD monitor pane error starting temperature ramp");
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Assigns through the setters, so each string raises a notification only if it was not
        /// already "--".
        /// </summary>
        private void SetDisconnectedValues()
        {
            Field = "--";
            Temperature = "--";
            FieldSetPoint = "--";
            SetPointTemperature = "--";
        }

        /// <summary>
        /// Same filter and type check as the field handlers, feeding the Temperature string.
        /// </summary>
        private void TemperatureMagnitudeDataChannel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(driver.TemperatureMagnitudeDataChannel.Value))
            {
                return;
            }
            try
            {
                if (driver.TemperatureMagnitudeDataChannel.Value is Temperature tempMagnitudeDataChannelTemperature)
                {
                    Temperature = tempMagnitudeDataChannelTemperature.ToPreferredString();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error updating temperature magnitude data channel");
            }
        }

        /// <summary>
        /// Same pattern, feeding the SetPointTemperature string.
        /// </summary>
        private void TemperatureSetpointDataChannel_PropertyChanged(Object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(driver.TemperatureSetpointDataChannel.Value))
            {
                return;
            }
            try
            {
                if (driver.TemperatureSetpointDataChannel.Value is Temperature tempSetpointChannelTemperature)
                {
                    SetPointTemperature = tempSetpointChannelTemperature.ToPreferredString();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error updating temperature setpoint data channel");
            }
        }

        /// <summary>
        /// Refreshes the cached field units for every preference change before filtering by name,
        /// so field conversions use the new units. Then only the property groups affected by the
        /// changed preference are re-raised.
        /// </summary>
        private void UserPreferences_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                preferredFieldUnits = userPreferences.PreferredFieldUnits;
                if (e.PropertyName == nameof(userPreferences.PreferredTemperatureUnits) ||
                        e.PropertyName == nameof(userPreferences.PreferredTemperatureDigits))
                {
                    // These re-raises make bindings re-read the temperature strings and rate; the
                    // reading strings were formatted when their channel values arrived.
                    RaisePropertyChanged("Temperature");
                    RaisePropertyChanged("SetPointTemperature");
                    RaisePropertyChanged("TemperatureRampRatePerMinute");
                    RaisePropertyChanged("TemperatureRampRateSetPoint");
                    goToTemperatureCommand.RaiseCanExecuteChanged();
                }

                if (e.PropertyName == nameof(userPreferences.PreferredFieldUnits) ||
                        e.PropertyName == nameof(userPreferences.PreferredFieldDigits))
                {
                    RaisePropertyChanged("Field");
                    RaisePropertyChanged("FieldSetPoint");
                    RaisePropertyChanged("FieldSetPointToolTip");
                    RaisePropertyChanged("FieldRampRate");
                    // The user entries are re-raised because their getters convert to the cached
                    // units, so bound editors show the same quantity in the new units.
                    RaisePropertyChanged("FieldSetPointUserEntry");
                    RaisePropertyChanged("FieldRampRateUserEntry");
                    RaisePropertyChanged("FieldRampRateSetPointToolTip");
                    goToFieldCommand.RaiseCanExecuteChanged();
                }
            }
            catch (Exception ex)
            {
                monitorPaneTemplate.ReportMonitorPaneOperationException(ex,
                        "QD monitor pane error updating user preferences");
            }
        }

        #endregion
    }
}
