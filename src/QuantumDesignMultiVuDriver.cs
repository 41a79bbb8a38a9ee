/*
 * Controls a Quantum Design instrument's magnetic field and temperature through an IQdPpms
 * connection, and exposes them to scripts, a monitor pane and data channels. Connecting starts a
 * 250 ms timer. Each tick passes through the dispatcher service to Refresh, which reads the field,
 * field setpoints, temperature and temperature setpoints, caches them, raises property changes and
 * writes six data channels built in AddToMonitorPane. Commands come in blocking GoTo forms and
 * non-blocking StartGoTo forms: each sends a setpoint with qd.SetField or qd.SetTemperature, shows
 * a warning dialog on a nonzero response (for temperature, except on a classic PPMS), and then
 * pauses to settle. The blocking forms then poll the status kept current by the timer until it
 * reaches a stable or failure state.
 */
using Prism.Events;
using QuantumDesign.QDInstrument;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Exceptions;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Models.Events;
using MCSPlatformCommon.Settings;
using MCSPlatformCommon.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DataChannel = MCSPlatformCommon.DataFeed.DataChannel;
using IDataFeedEngine = MCSPlatformCommon.DataFeed.IDataFeedEngine;

namespace PrisaDex
{
    /// <summary>
    /// Provides both the Quantum Design field and temperature interface and the generic
    /// ITemperatureController; the controller members route through the one sensor and control
    /// named in TemperatureSensors.
    /// </summary>
    [Scriptable]
    public sealed class QuantumDesignMultiVuDriver : InstrumentDriverBase, IQuantumDesignMultiVuDriver, ITemperatureController
    {
        public const string FieldControlStateDataChannelName = "Field Control State";
        public const string FieldMagnitudeDataChannelName = "Field Magnitude";
        public const string FieldSetpointDataChannelName = "Field Setpoint";
        public const string HelpTarget = "QuantumDesignDriverModule";

        /// <summary>
        /// Serves as the update timer's interval and, through updateTimer.Interval, as the poll
        /// period inside the blocking ramp loops, so changing it changes both how often the
        /// instrument is read and how often ramp completion is checked.
        /// </summary>
        public const int RefreshIntervalInMilliseconds = 250;

        public const string TemperatureControlStateDataChannelName = "Temperature Control State";
        public const string TemperatureMagnitudeDataChannelName = "Temperature Magnitude";
        public const string TemperatureSetpointDataChannelName = "Temperature Setpoint";
        /// <summary>
        /// Settle pause used only by the blocking GoToTemperature before it starts polling; the
        /// StartGoToTemperature variants sleep for QdSettings.TemperatureRampDelayInMs instead.
        /// </summary>
        private const int TemperatureRampDelayInMilliseconds = 7000;
        /// <summary>
        /// Passed as the interval of each of the six data channels built in
        /// InstantiateDataChannels, twice the refresh period.
        /// </summary>
        private const double DataChannelIntervalInMilliseconds = 500;
        private readonly IDispatcherService dispatcher;
        private readonly ILoggerFacade platformLogger;
        private readonly IQdPpms qd;
        private readonly ITimer updateTimer;
        private readonly IUserPreferences userPreferences;
        /// <summary>
        /// Backing flag for Connected, set from the result of qd.Connect; the Connected checks in
        /// RefreshTimer_OnTick, Refresh and ConvertToString all read it.
        /// </summary>
        private bool connected;
        /// <summary>
        /// Created for each blocking field ramp and disposed and cleared by that ramp's
        /// continuation; CancelLongRunningProcesses cancels whatever is stored here and does
        /// nothing while it is null.
        /// </summary>
        private CancellationTokenSource fieldCancellationTokenSource;
        private QdFieldMode fieldMode;
        private Field fieldRampRate;

        private Field fieldSetPoint;
        /// <summary>
        /// True only while Refresh runs, so a tick that arrives during a refresh is skipped instead
        /// of starting a second one.
        /// </summary>
        private bool inRefreshCycle;
        /// <summary>
        /// Last field read by RefreshField, always in oersted as qd.GetField reports it; cleared on
        /// disconnect.
        /// </summary>
        private Field lastFieldInOe;

        /// <summary>
        /// Same reading converted to the user's preferred field units at read time, so a change of
        /// preference shows up on the next refresh.
        /// </summary>
        private Field lastFieldInPreferredUnits;
        private Temperature lastTemperature;

        /// <summary>
        /// Null until AddToMonitorPane runs; the pane writes in Connected, RefreshField and
        /// RefreshTemperature and the warning dialog all check it for null first.
        /// </summary>
        private IMonitorPaneTemplate monitorPaneTemplate;

        private Temperature setPointTemperature;
        private CancellationTokenSource temperatureCancellationTokenSource;

        private Temperature temperatureRampRatePerMinute;


        /// <summary>
        /// Passes a null communicator to the base because every instrument call in this class goes
        /// through qd. The timer interval is set here, but the timer is only started by Initialize
        /// on connect. FieldStatus and TemperatureStatus start as MagnetUnknown and Disabled and
        /// keep those values until the first refresh reads the instrument.
        /// </summary>
        public QuantumDesignMultiVuDriver(IQdPpms qd, ITimer updateTimer, IDispatcherService dispatcher,
            IUserPreferences userPreferences, ILoggerFacade platformLogger, IDataFeedEngine dataFeedEngine) : base((ICommunicator)null)
        {
            DataFeedEngine = dataFeedEngine;
            this.qd = qd;
            this.updateTimer = updateTimer;
            this.updateTimer.Interval = TimeSpan.FromMilliseconds(RefreshIntervalInMilliseconds);
            this.dispatcher = dispatcher;

            this.userPreferences = userPreferences;
            this.platformLogger = platformLogger;

            Description = "Quantum Design MultiVu remote interface";
            // Reports the version of the assembly that defines this driver.
            Version = Assembly.GetAssembly(GetType()).GetName().Version.ToString();

            FieldStatus = QdFieldStatus.MagnetUnknown;
            TemperatureStatus = QdTemperatureStatus.Disabled;
            LastQueryError = string.Empty;

            fieldCancellationTokenSource = null;
            temperatureCancellationTokenSource = null;

            // A single sensor, which also serves as the only control and as the default sensor and
            // control.
            TemperatureSensors = new[] { "Sample" };
        }

        /// <summary>
        /// Reads the instrument type from the current interface settings, and the direct cast
        /// throws if those settings are of another type. Used to suppress the error dialog for
        /// nonzero SetTemperature responses on a classic PPMS.
        /// </summary>
        private bool IsClassicPpms =>
            ((QuantumDesignMultiVuInterfaceSettings)QdSettings.CurrentInterfaceSettings).Instrument ==
            QDInstrumentBase.QDInstrumentType.PPMS;

        public override bool Connected
        {
            get => connected;
            set
            {
                // Setting the same value again returns at once, so repeated connects or
                // disconnects do not rerun the sequence.
                if (Connected == value)
                {
                    return;
                }

                if (value)
                {
                    // Only logs a warning when the field ramp delay is short; connecting goes
                    // ahead either way.
                    CheckForDangerousRampDelay();

                    // The communication logger is built from the MultiVu interface settings and
                    // passed to qd.Connect, so it is ready before the connect call uses it.
                    var settings = (QuantumDesignMultiVuInterfaceSettings)Settings.CurrentInterfaceSettings;
                    InitializeCommunicationLogger(settings);
                    CommunicationLogger.Log(settings.BuildLogString());

                    // Initialize runs even if Connect fails, which starts the timer. Ticks are
                    // then ignored because Connected stays false, and a retry attaches no second
                    // handler.
                    connected = qd.Connect(settings, CommunicationLogger);
                    // On success the instrument type name becomes the ID query response; on
                    // failure that response is empty.
                    LastIdQueryResponse = connected ? settings.Instrument.ToString() : string.Empty;

                    Initialize();
                    OnConnectedComplete();

                    RaisePropertyChanged(nameof(Connected));
                }
                else
                {
                    // Disconnect callbacks run before the connected flag is cleared, so Connected
                    // still reads true inside them.
                    ExecuteDisconnectCallbacks();

                    connected = false;
                    // After the stop no more ticks arrive, so the cached statuses and readings
                    // stop changing.
                    updateTimer.Stop();

                    if (monitorPaneTemplate != null)
                    {
                        monitorPaneTemplate.Value = "--";
                        monitorPaneTemplate.Status = string.Empty;
                        monitorPaneTemplate.StatusTooltipVisible = false;
                    }

                    // Cached setpoints and readings are cleared so a later connect starts without
                    // old values; FieldStatus and TemperatureStatus keep their last values.
                    setPointTemperature = null;
                    fieldSetPoint = null;

                    lastFieldInOe = null;
                    lastTemperature = null;

                    // Disconnect detaches the tick handler and then closes the qd connection.
                    Disconnect();

                    RaisePropertyChanged(nameof(Connected));
                }
            }
        }


        /// <summary>
        /// Derived from the cached TemperatureStatus and, unlike the reading getters, it makes no
        /// connection check, so after a disconnect it still maps the last status read.
        /// </summary>
        [Scriptable]
        public TemperatureControlState ControlState => MapQdEnumsToMcs.GetTemperatureControlState(TemperatureStatus);

        #region ITemperatureController Members

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureSensors { get; }

        [Scriptable]
        public IReadOnlyCollection<string> TemperatureControls => TemperatureSensors;

        [Scriptable]
        public string DefaultTemperatureControl => DefaultTemperatureSensor;

        [Scriptable]
        public string DefaultTemperatureSensor => TemperatureSensors.First();

        #endregion

        #region IGenericNonDeviceDriver Methods

        /// <summary>
        /// The getter returns 0 and the setter discards the value; temperature ramp rates go
        /// through TemperatureRampRatePerMinute and the ramp methods instead.
        /// </summary>
        [Scriptable]
        public double CurrentRampRate
        {
            get => 0;
            set { }
        }

        #endregion
        public IDataFeedEngine DataFeedEngine { get; }

        public override string DriverName => "QDMultiVu";

        public override string FriendlyName => "Quantum Design MultiVu";

        /// <summary>
        /// Returns the cached oersted reading from the last refresh instead of querying the
        /// instrument; it is null until the first refresh after connecting.
        /// </summary>
        [Scriptable]
        public Field Field
        {
            get
            {
                ThrowIfNotConnected();
                return lastFieldInOe;
            }
        }

        /// <summary>
        /// Has no connection check; it holds the preferred-unit copy made in the last RefreshField.
        /// </summary>
        public Field FieldInPreferredUnits => lastFieldInPreferredUnits;

        /// <summary>
        /// No coil current is reported: the value is NaN and FieldControlCurrentInAmpsSupported is
        /// false, so callers test that flag first.
        /// </summary>
        [Scriptable]
        public double FieldControlCurrentInAmps => double.NaN;

        [Scriptable]
        public bool FieldControlCurrentInAmpsSupported => false;

        [Scriptable]
        public string FieldControlErrorMessage => string.Empty;

        /// <summary>
        /// Maps the cached FieldStatus to the shared FieldControlState; IsFieldRamping and
        /// HasFieldControlError are built on it, so they also need a connection.
        /// </summary>
        [Scriptable]
        public FieldControlState FieldControlState
        {
            get
            {
                ThrowIfNotConnected();
                return MapQdEnumsToMcs.GetFieldControlState(FieldStatus);
            }
        }

        public DataChannel FieldControlStateDataChannel { get; set; }

        [Scriptable]
        public bool FieldIsVariable => true;

        public DataChannel FieldMagnitudeDataChannel { get; set; }

        /// <summary>
        /// FieldMode, FieldRampRate and FieldSetPoint are all overwritten from the instrument on
        /// every refresh through their private setters, so values the ramp methods store last only
        /// until the next tick.
        /// </summary>
        [Scriptable]
        public QdFieldMode FieldMode
        {
            get
            {
                ThrowIfNotConnected();
                return fieldMode;
            }
            private set => SetProperty(ref fieldMode, value);
        }

        [Scriptable]
        public Field FieldRampRate
        {
            get
            {
                ThrowIfNotConnected();
                return fieldRampRate;
            }
            private set => SetProperty(ref fieldRampRate, value);
        }

        [Scriptable]
        public Field FieldSetPoint
        {
            get
            {
                ThrowIfNotConnected();
                return fieldSetPoint;
            }
            private set => SetProperty(ref fieldSetPoint, value);
        }

        public DataChannel FieldSetpointDataChannel { get; set; }

        /// <summary>
        /// Written only by RefreshField, through an enum cast of the instrument's status; the
        /// blocking field ramps poll it.
        /// </summary>
        [Scriptable]
        public QdFieldStatus FieldStatus { get; private set; }

        [Scriptable]
        public bool HasFieldControlError => FieldControlState == FieldControlState.Error;

        /// <summary>
        /// Stays true through driven equilibration as well as during the ramp itself.
        /// </summary>
        [Scriptable]
        public bool IsFieldRamping =>
            FieldControlState == FieldControlState.RampingMagnet ||
            FieldControlState == FieldControlState.DrivenEquilibration;

        [Scriptable]
        public bool IsTemperatureRamping =>
            ControlState == TemperatureControlState.Ramping ||
            ControlState == TemperatureControlState.RampingAndEnabledSampleOutOfRange;

        /// <summary>
        /// Holds the error text of the most recent Query; a property change is raised only when the
        /// text differs from the previous one.
        /// </summary>
        [Scriptable]
        public string LastQueryError { get; private set; }

        public override string License => "qd";

        [Scriptable]
        public double MaxFieldControlCurrentInAmps => double.NaN;

        /// <summary>
        /// Read straight from the settings in oersted; MaxTemperature below is likewise read from
        /// the settings, in kelvin.
        /// </summary>
        [Scriptable]
        public Field MaximumFieldSetpoint => Field.Oersted(QdSettings.MaxFieldInOe);

        [Scriptable]
        public Temperature MaxTemperature => Temperature.Kelvin(QdSettings.MaxTemperatureInK);

        /// <summary>
        /// Casts the base Settings; GetDefaultSettings supplies this type, and the cast throws if
        /// Settings holds any other type.
        /// </summary>
        public QuantumDesignMultiVuSettings QdSettings => (QuantumDesignMultiVuSettings)Settings;


        [Scriptable]
        public Temperature SetPointTemperature
        {
            get
            {
                ThrowIfNotConnected();
                return setPointTemperature;
            }
            private set => SetProperty(ref setPointTemperature, value);
        }

        [Scriptable]
        public Temperature Temperature
        {
            get
            {
                ThrowIfNotConnected();
                return lastTemperature;
            }
        }

        public DataChannel TemperatureControlStateDataChannel { get; set; }

        public DataChannel TemperatureMagnitudeDataChannel { get; set; }

        /// <summary>
        /// Unlike the other setpoint properties, this one has a public setter and no connection
        /// check; each refresh overwrites it with the rate the instrument reports.
        /// </summary>
        [Scriptable]
        public Temperature TemperatureRampRatePerMinute
        {
            get => temperatureRampRatePerMinute;
            set => SetProperty(ref temperatureRampRatePerMinute, value);
        }

        public DataChannel TemperatureSetpointDataChannel { get; set; }

        [Scriptable]
        public QdTemperatureStatus TemperatureStatus { get; private set; }

        /// <summary>
        /// Registers the driver with the monitor pane service, then creates the data channels and
        /// the embedded view. The data channels exist only after this runs, and Refresh writes to
        /// them on every tick.
        /// </summary>
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)
        {
            Log("Adding to monitor pane", Category.Debug);

            string templateName = templateService.AddTemplate(this);
            IMonitorPaneTemplate monitorPaneTemplateParameter = templateService.GetTemplate(templateName);

            InstantiateDataChannels();
            var monitorView = new QuantumDesignMultiVuMonitorView(
                new QuantumDesignMultiVuMonitorViewModel(this, monitorPaneTemplateParameter, userPreferences));

            monitorPaneTemplateParameter.Header = "Quantum Design MultiVu (\"" + Name + "\")";
            monitorPaneTemplateParameter.EmbeddedView = monitorView;
            monitorPaneTemplateParameter.ValueVisible = true;
            monitorPaneTemplateParameter.StatusVisible = true;
            monitorPaneTemplateParameter.ConnectionSwitchEnabled = true;

            // From here on RefreshField and RefreshTemperature write the header value and status
            // into this pane, and warning dialogs can be shown.
            monitorPaneTemplate = monitorPaneTemplateParameter;
            monitorPaneTemplate.Status = string.Empty;
        }

        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        /// <summary>
        /// Cancels the token of any blocking field or temperature ramp in progress, and the waiting
        /// GoTo call then ends with an OperationCanceledException from task.Wait(token). The
        /// StartGoTo calls use no token and are not affected.
        /// </summary>
        public override void CancelLongRunningProcesses()
        {
            fieldCancellationTokenSource?.Cancel();
            temperatureCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Formats with the user's temperature digit preference; a null temperature or a
        /// disconnected driver gives "--".
        /// </summary>
        public string ConvertToString(Temperature temperature)
        {
            return ConvertToString(temperature?.Value, userPreferences.PreferredTemperatureDigits,
                temperature?.Units.GetDescription());
        }

        public string ConvertToString(Field field)
        {
            return ConvertToString(field?.Value, userPreferences.PreferredFieldDigits, field?.Units.GetDescription());
        }

        /// <summary>
        /// Detaching the handler here pairs with the detach-then-attach in Initialize, so the timer
        /// holds at most one RefreshTimer_OnTick handler.
        /// </summary>
        public override void Disconnect()
        {
            updateTimer.Tick -= RefreshTimer_OnTick;

            Log("Disconnecting", Category.Debug);

            qd.Disconnect();
        }

        public override DeviceSettings GetDefaultSettings()
        {
            return new QuantumDesignMultiVuSettings();
        }

        /// <summary>
        /// Ramps to the given setpoint using the default ramp rate within QuantumDesignMultiVuSettings.
        /// </summary>
        /// <param name="setPoint">
        /// The setpoint to ramp to.
        /// </param>
        [Scriptable]
        public void GoToField(Field setPoint)
        {
            // Blocking ramp: the instrument call and the wait run on a task while this thread
            // waits on it. The rate is the current FieldRampRate, which each refresh sets to the
            // instrument's own rate, not the rate in the settings.
            ThrowIfNotConnected();

            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null field");
            }

            Log($"GoToField({setPoint})", Category.Debug);

            // Converted to oersted because qd.SetField is given oersted; ThrowIfNoValue turns a
            // conversion without a value into an InvalidOperationException before the instrument
            // is contacted.
            Field fieldInOe = setPoint.ConvertTo(FieldUnits.Oersted);
            double valueInOersted = ThrowIfNoValue(fieldInOe.Value);

            double rampRateInOersted = ThrowIfNoValue(FieldRampRate.ConvertTo(FieldUnits.Oersted).Value);

            // A new source replaces the stored one, so CancelLongRunningProcesses reaches only the
            // latest blocking field ramp.
            fieldCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = fieldCancellationTokenSource.Token;
            Task task = Task.Factory.StartNew(() =>
            {
                Log($"Calling Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode})", Category.Debug);

                int response = qd.SetField(
                    valueInOersted,
                    rampRateInOersted,
                    QdSettings.DefaultFieldApproach,
                    QdSettings.DefaultFieldMode);

                // A nonzero response counts as failure: it is logged and shown in a dialog, and
                // the method then still records the setpoint and waits as it would after a
                // successful call.
                if (response != 0)
                {
                    Log($"Call failed: Qd.SetField({valueInOersted}, {rampRateInOersted} {QdSettings.DefaultFieldApproach}, " +
                        $"{QdSettings.DefaultFieldMode}). Response: {response}", Category.Exception);
                    var title = $"Error setting field on instrument \"{QdSettings.Name}\"";
                    var message =
                        $"Invalid response received from MultiVu when setting the field on the \"{QdSettings.Name}\" instrument.\r\n" +
                        $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                    var parameters = new Dictionary<string, string>
                    {
                        {"Field setpoint", $"{fieldInOe}"},
                        {"Ramp rate", $"{rampRateInOersted.ToString(CultureInfo.InvariantCulture)}"},
                        {"Approach", $"{QdSettings.DefaultFieldApproach}"},
                        {"Mode", $"{QdSettings.DefaultFieldMode}"}
                    };
                    ShowModalResponseWarningDialog(title, message, parameters);
                }
                else
                {
                    Log($"Call Complete: Qd.SetField({valueInOersted}, {rampRateInOersted} {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode}). Response: {response}", Category.Debug);
                }

                // Written to the field directly in the caller's units, so no change notification
                // is raised here; the next refresh replaces it with the instrument's setpoint in
                // oersted.
                fieldSetPoint = setPoint;
                // The settle delay comes before the first status check; CheckForDangerousRampDelay
                // logs a warning at connect when it is under 5000 ms. The loop then checks the
                // cached FieldStatus once per timer interval, and that status changes only while
                // the refresh timer runs.
                Task.Delay(QdSettings.FieldRampDelayInMs, token).Wait(token);

                // Ends on either stable state and also on CurrentError or MagnetFailure, so a
                // failed ramp returns normally; callers check HasFieldControlError or
                // FieldControlState afterwards.
                while (FieldStatus != QdFieldStatus.StableDriven &&
                       FieldStatus != QdFieldStatus.StablePersistent &&
                       FieldStatus != QdFieldStatus.CurrentError &&
                       FieldStatus != QdFieldStatus.MagnetFailure)
                {
                    Log("Waiting for field ramp", Category.Info);
                    Task.Delay(updateTimer.Interval, token).Wait(token);
                }

                Log("Field ramp task done", Category.Info);
            }, token);
            // The continuation releases the token source once the task finishes; it is registered
            // with the same token.
            task.ContinueWith(t =>
            {
                fieldCancellationTokenSource.Dispose();
                fieldCancellationTokenSource = null;
            }, token);
            // Waiting with the token ends the wait with OperationCanceledException on cancel. A
            // fault inside the task arrives wrapped: an OperationFailedException is rethrown
            // unwrapped, and anything else is rethrown as the AggregateException.
            try
            {
                task.Wait(token);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException?.GetType() == typeof(OperationFailedException))
                {
                    throw ex.InnerException;
                }

                throw;
            }
        }

        /// <summary>
        /// Ramps to the given setpoint using the given ramp rate instead of the default.
        /// </summary>
        /// <param name="setPoint">
        /// The setpoint to ramp to.
        /// </param>
        /// <param name="givenRampRate">
        /// The new ramp rate (in per second).
        /// </param>
        [Scriptable]
        public void GoToField(Field setPoint, double givenRampRate)
        {
            // Same blocking sequence as GoToField(Field), but the rate comes from the argument and
            // is read in the setpoint's units per second: for a setpoint in a unit worth 10 Oe, a
            // rate of 5 becomes 50 Oe/s.
            ThrowIfNotConnected();

            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null field");
            }

            Log($"GoToField({setPoint})", Category.Debug);

            Field rampRateField = setPoint.Units.CreateField(givenRampRate).ConvertTo(FieldUnits.Oersted);
            Field fieldInOe = setPoint.ConvertTo(FieldUnits.Oersted);

            double valueInOersted = ThrowIfNoValue(fieldInOe.Value);
            double rampRateInOersted = ThrowIfNoValue(rampRateField.Value);

            fieldCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = fieldCancellationTokenSource.Token;
            Task task = Task.Factory.StartNew(() =>
            {
                Log($"Calling Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode})", Category.Debug);

                int response = qd.SetField(
                    valueInOersted,
                    rampRateInOersted,
                    QdSettings.DefaultFieldApproach,
                    QdSettings.DefaultFieldMode);

                if (response != 0)
                {
                    Log($"Call failed: Qd.SetField({valueInOersted}, {rampRateInOersted} {QdSettings.DefaultFieldApproach}, " +
                        $"{QdSettings.DefaultFieldMode}). Response: {response}", Category.Exception);
                    var title = $"Error setting field on instrument \"{QdSettings.Name}\"";
                    var message =
                        $"Invalid response received from MultiVu when setting the field on the \"{QdSettings.Name}\" instrument.\r\n" +
                        $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                    var parameters = new Dictionary<string, string>
                    {
                        {"Field setpoint", $"{fieldInOe}"},
                        {"Ramp rate", $"{rampRateInOersted.ToString(CultureInfo.InvariantCulture)}"},
                        {"Approach", $"{QdSettings.DefaultFieldApproach}"},
                        {"Mode", $"{QdSettings.DefaultFieldMode}"}
                    };
                    ShowModalResponseWarningDialog(title, message, parameters);
                }
                else
                {
                    Log($"Call Complete: Qd.SetField({valueInOersted}, {rampRateInOersted} {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode}). Response: {response}", Category.Debug);
                }

                fieldSetPoint = setPoint;
                // The argument's rate replaces fieldRampRate, so a later GoToField(Field) ramps at
                // it until the next refresh reads the instrument's rate.
                fieldRampRate = rampRateField;
                Task.Delay(QdSettings.FieldRampDelayInMs, token).Wait(token);

                while (FieldStatus != QdFieldStatus.StableDriven &&
                       FieldStatus != QdFieldStatus.StablePersistent &&
                       FieldStatus != QdFieldStatus.CurrentError &&
                       FieldStatus != QdFieldStatus.MagnetFailure)
                {
                    Log("Waiting for field ramp", Category.Info);
                    Task.Delay(updateTimer.Interval, token).Wait(token);
                }

                Log("Field ramp task done", Category.Info);
            }, token);
            task.ContinueWith(t =>
            {
                fieldCancellationTokenSource.Dispose();
                fieldCancellationTokenSource = null;
            }, token);
            try
            {
                task.Wait(token);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException?.GetType() == typeof(OperationFailedException))
                {
                    throw ex.InnerException;
                }

                throw;
            }
        }

        #region ITemperatureController Methods

        /// <summary>
        /// After the name check, the single control is used whatever the name was.
        /// </summary>
        [Scriptable]
        public void StartGoToTemperature(string controlName, Temperature temperature)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            StartGoToTemperature(temperature);
        }

        [Scriptable]
        public void StartGoToTemperature(string controlName, Temperature temperature, double rampRateInDegreesPerMinute)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            StartGoToTemperature(temperature, rampRateInDegreesPerMinute);
        }

        [Scriptable]
        public string GetTemperatureSensorFriendlyName(string inputChannel)
        {
            return string.Empty;
        }

        /// <summary>
        /// Takes kelvin as the sensor unit; a temperature with no value gives NaN.
        /// </summary>
        [Scriptable]
        public double GetTemperatureInSensorUnits(string sensorName)
        {
            return GetTemperature(sensorName).ConvertTo(TemperatureUnits.Kelvin).Value ?? double.NaN;
        }

        /// <summary>
        /// Returns the cached reading; the sensor name is only checked, since there is one sensor.
        /// </summary>
        [Scriptable]
        public Temperature GetTemperature(string sensorName)
        {
            ThrowIfNotConnected();
            this.ThrowIfSensorNameNotValid(sensorName);
            return Temperature;
        }

        [Scriptable]
        public Temperature GetMaxTemperature(string controlName)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            return MaxTemperature;
        }

        [Scriptable]
        public Temperature GetSetPointTemperature(string controlName)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            return SetPointTemperature;
        }

        [Scriptable]
        public bool GetIsTemperatureRamping(string controlName)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            return IsTemperatureRamping;
        }

        [Scriptable]
        public TemperatureControlState GetControlState(string controlName)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            return ControlState;
        }

        [Scriptable]
        public void GoToTemperature(string controlName, Temperature temperature)
        {
            ThrowIfNotConnected();
            this.ThrowIfControlNameNotValid(controlName);
            GoToTemperature(temperature);
        }

        #endregion

        /// <summary>
        /// Sets the Temperature subsystem to ramp to the given setpoint, using the Default Ramp Rate
        /// in QuantumDesignMultiVuSettings.  This is a blocking call that will wait until ramp is completed.
        /// </summary>
        /// <param name="temperature">The temperature to go to</param>
        [Scriptable]
        public void GoToTemperature(Temperature temperature)
        {
            // Blocking. The rate is the default ramp rate from the settings, clamped to the
            // settings' maximum, and this thread waits for the task that sends it.
            ThrowIfNotConnected();
            if (temperature?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null temperature");
            }

            Log($"GoToTemperature({temperature})", Category.Debug);

            Temperature temperatureInKelvin = temperature.ConvertTo(TemperatureUnits.Kelvin);
            double valueInKelvin = ThrowIfNoValue(temperatureInKelvin.Value);

            double rampRate = ClampTemperatureRampRate(QdSettings.TemperatureRampRateInKPerMinute);

            temperatureCancellationTokenSource = new CancellationTokenSource();
            CancellationToken token = temperatureCancellationTokenSource.Token;
            Task task = Task.Factory.StartNew(() =>
            {
                Log($"Calling Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach})", Category.Debug);

                int response = qd.SetTemperature(valueInKelvin, rampRate, QdSettings.DefaultTemperatureApproach);

                // On a classic PPMS a nonzero response takes the else branch and is logged as a
                // completed call, with no dialog.
                if (response != 0 && !IsClassicPpms)
                {
                    Log($"Call failed: Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach}). " +
                        $"Response: {response}", Category.Exception);
                    var title = $"Error setting temperature on instrument \"{QdSettings.Name}\"";
                    var message = $"Invalid response received from MultiVu when setting the temperature " +
                        $"on the \"{QdSettings.Name}\" instrument.\r\n" +
                        $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                    var parameters = new Dictionary<string, string>
                    {
                        {"Temperature", $"{temperatureInKelvin}"},
                        {"Ramp rate", $"{rampRate.ToString(CultureInfo.InvariantCulture)}"},
                        {"Approach", $"{QdSettings.DefaultTemperatureApproach}"}
                    };
                    ShowModalResponseWarningDialog(title, message, parameters);
                }
                else
                {
                    Log($"Call Complete: Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach}). " +
                        $"Response: {response}", Category.Debug);
                }
                
                // Goes through the property setter; the next refresh replaces it with the
                // instrument's setpoint in kelvin.
                SetPointTemperature = temperature;

                // Fixed 7000 ms settle delay, not the TemperatureRampDelayInMs setting that the
                // StartGoToTemperature variants use.
                Task.Delay(TemperatureRampDelayInMilliseconds, token).Wait(token);

                // Ends on Stable or TempFailure, so a failed ramp also returns normally; each 250
                // ms poll reads the status cached by RefreshTemperature.
                while (TemperatureStatus != QdTemperatureStatus.Stable && TemperatureStatus != QdTemperatureStatus.TempFailure)
                {
                    Log("Waiting for temperature ramp", Category.Info);
                    Task.Delay(updateTimer.Interval, token).Wait(token);
                }

                Log("Temperature ramp task done", Category.Info);
            }, token);
            task.ContinueWith(t =>
            {
                temperatureCancellationTokenSource.Dispose();
                temperatureCancellationTokenSource = null;
            }, token);
            try
            {
                task.Wait(token);
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException?.GetType() == typeof(OperationFailedException))
                {
                    throw ex.InnerException;
                }

                throw;
            }
        }

        /// <summary>
        /// This is called on every change to Connected = true, successful or not. It detaches the
        /// Tick handler before attaching it, so a failed connect and its retries keep one handler.
        /// </summary>
        public override void Initialize()
        {
            Log("Connecting", Category.Debug);

            // Seeds both ramp rates from the settings, so the blocking GoToField has a rate before
            // the first refresh replaces it with the instrument's. fieldRampRate is written
            // directly, while the temperature rate goes through its public setter.
            fieldRampRate = Field.Oersted(QdSettings.FieldRampRateInOePerSecond);
            TemperatureRampRatePerMinute = Temperature.Kelvin(QdSettings.TemperatureRampRateInKPerMinute);

            updateTimer.Tick -= RefreshTimer_OnTick;
            updateTimer.Tick += RefreshTimer_OnTick;
            // The timer is started only here, so ticks occur only after a connect attempt.
            updateTimer.Start();
        }

        [Scriptable]
        public override string Query(string query)
        {
            ThrowIfNotConnected();
            // Sends the text unchanged to MultiVu and returns whatever response comes back; the
            // error text is stored in LastQueryError, not thrown.
            qd.SendCommand(query, out string response, out string error);

            if (error != LastQueryError)
            {
                LastQueryError = error;
                RaisePropertyChanged(nameof(LastQueryError));
            }

            return response;
        }

        /// <summary>
        /// Tells the instrument to ramp to the given field setpoint, using the Default Ramp Rate and Field Mode described in the
        /// QuantumDesignMultiVuSettings.  This is a non-blocking call.
        /// </summary>
        /// <param name="setPoint">
        /// The setpoint to ramp to
        /// </param>
        [Scriptable]
        public void StartGoToField(Field setPoint)
        {
            ThrowIfNotConnected();

            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null field");
            }

            Log($"StartGoToField({setPoint})", Category.Debug);

            Field fieldInOe = setPoint.ConvertTo(FieldUnits.Oersted);
            double valueInOersted = ThrowIfNoValue(fieldInOe.Value);

            // Uses the settings' ramp rate, not the current FieldRampRate that GoToField(Field)
            // uses.
            double rampRateInOersted = QdSettings.FieldRampRateInOePerSecond;

            Log($"Calling Qd.SetField({fieldInOe}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                $"{QdSettings.DefaultFieldMode})",
                Category.Debug);

            // Runs on the caller's thread with no task or token, so CancelLongRunningProcesses
            // does not reach it.
            int response = qd.SetField(
                valueInOersted,
                ThrowIfNoValue(rampRateInOersted),
                QdSettings.DefaultFieldApproach,
                QdSettings.DefaultFieldMode);

            if (response != 0)
            {
                Log($"Call failed: Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode}), Response: {response}", Category.Exception);
                var title = $"Error setting field on instrument \"{QdSettings.Name}\"";
                var message =
                    $"Invalid response received from MultiVu when setting the field on the \"{QdSettings.Name}\" instrument.\r\n" +
                    $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                var parameters = new Dictionary<string, string>
                {
                    {"Field setpoint", $"{fieldInOe}"},
                    {"Ramp rate", $"{rampRateInOersted.ToString(CultureInfo.InvariantCulture)}"},
                    {"Approach", $"{QdSettings.DefaultFieldApproach}"},
                    {"Mode", $"{QdSettings.DefaultFieldMode}"}
                };
                ShowModalResponseWarningDialog(title, message, parameters);
            }
            else
            {
                Log($"Call complete: Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                $"{QdSettings.DefaultFieldMode}), Response: {response}", Category.Debug);
            }

            // Written to the field directly, with no change notification; the caller then sleeps
            // for the settle delay and returns without waiting for the ramp to finish.
            fieldSetPoint = setPoint;
            Thread.Sleep(QdSettings.FieldRampDelayInMs);
        }

        /// <summary>
        /// Tells the instrument to ramp to the given field setpoint, using the given Ramp Rate and the Default Field Mode described in the 
        /// QuantumDesignMultiVuSettings.  This is a non-blocking call.
        /// </summary>
        /// <param name="setPoint">
        /// The setpoint to ramp to.
        /// </param>
        /// <param name="rampRatePerSecond">
        /// The ramp rate in preferred units.
        /// </param>
        [Scriptable]
        public void StartGoToField(Field setPoint, double rampRatePerSecond)
        {
            ThrowIfNotConnected();

            if (setPoint?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null field");
            }

            Log($"StartGoToField({setPoint})", Category.Debug);

            // The rate is in the setpoint's units per second; unlike the temperature rate
            // conversion, no zero offset is subtracted.
            Field rampRateField = setPoint.Units.CreateField(rampRatePerSecond).ConvertTo(FieldUnits.Oersted);
            Field fieldInOe = setPoint.ConvertTo(FieldUnits.Oersted);

            double valueInOersted = ThrowIfNoValue(fieldInOe.Value);
            double rampRateInOersted = ThrowIfNoValue(rampRateField.Value);

            Log($"Calling Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                $"{QdSettings.DefaultFieldMode})", Category.Debug);

            int response = qd.SetField(
                valueInOersted,
                rampRateInOersted,
                QdSettings.DefaultFieldApproach,
                QdSettings.DefaultFieldMode);

            if (response != 0)
            {
                Log($"Call failed: Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode}), Response: {response}", Category.Exception);
                var title = $"Error setting field on instrument \"{QdSettings.Name}\"";
                var message =
                    $"Invalid response received from MultiVu when setting the field on the \"{QdSettings.Name}\" instrument.\r\n" +
                    $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                var parameters = new Dictionary<string, string>
                {
                    {"Field setpoint", $"{fieldInOe}"},
                    {"Ramp rate", $"{rampRateInOersted.ToString(CultureInfo.InvariantCulture)}"},
                    {"Approach", $"{QdSettings.DefaultFieldApproach}"},
                    {"Mode", $"{QdSettings.DefaultFieldMode}"}
                };
                ShowModalResponseWarningDialog(title, message, parameters);
            }
            else
            {
                Log($"Call Complete: Qd.SetField({valueInOersted}, {rampRateInOersted}, {QdSettings.DefaultFieldApproach}, " +
                    $"{QdSettings.DefaultFieldMode}), Response: {response}", Category.Debug);
            }

            // Both go through the property setters, and here the setpoint is stored in oersted
            // rather than in the caller's units.
            FieldRampRate = rampRateField;
            FieldSetPoint = fieldInOe;
            Thread.Sleep(QdSettings.FieldRampDelayInMs);
        }

        /// <summary>
        /// Sets the Temperature subsystem to ramp to the given setpoint, using the Temperature Ramp Rate Constraint
        /// in QuantumDesignMultiVuSettings.  This is a non-blocking call.
        /// </summary>
        /// <param name="temperature">The temperature to go to</param>
        [Scriptable]
        public void StartGoToTemperature(Temperature temperature)
        {
            ThrowIfNotConnected();

            if (temperature?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null temperature");
            }

            Log($"StartGoToTemperature({temperature})", Category.Debug);

            Temperature temperatureInKelvin = temperature.ConvertTo(TemperatureUnits.Kelvin);
            double valueInKelvin = ThrowIfNoValue(temperatureInKelvin.Value);

            // Same clamp as GoToTemperature; the settings give this rate in K per minute.
            double rampRate = ClampTemperatureRampRate(QdSettings.TemperatureRampRateInKPerMinute);

            Log($"Calling Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach})", Category.Debug);

            int response = qd.SetTemperature(valueInKelvin, rampRate, QdSettings.DefaultTemperatureApproach);

            if (response != 0 && !IsClassicPpms)
            {
                Log($"Call failed: Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach}). " +
                    $"Response: {response}", Category.Exception);
                var title = $"Error setting temperature on instrument \"{QdSettings.Name}\"";
                var message = $"Invalid response received from MultiVu when setting the temperature " +
                    $"on the \"{QdSettings.Name}\" instrument.\r\n" +
                    $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                var parameters = new Dictionary<string, string>
                {
                    {"Temperature", $"{temperatureInKelvin}"},
                    {"Ramp rate", $"{rampRate.ToString(CultureInfo.InvariantCulture)}"},
                    {"Approach", $"{QdSettings.DefaultTemperatureApproach}"}
                };
                ShowModalResponseWarningDialog(title, message, parameters);
            }
            else
            {
                Log($"Call Complete: Qd.SetTemperature({valueInKelvin}, {rampRate}, {QdSettings.DefaultTemperatureApproach}). " +
                    $"Response: {response}", Category.Debug);
            }

            SetPointTemperature = temperature;
            // Sleeps for the settings' delay rather than the 7000 ms constant that GoToTemperature
            // uses, and does not wait for the ramp.
            Thread.Sleep(QdSettings.TemperatureRampDelayInMs);
        }

        [Scriptable]
        public void StartGoToTemperature(Temperature temperature, double rampRateInDegreesPerMinute)
        {
            ThrowIfNotConnected();
            if (temperature?.Value == null)
            {
                throw new InvalidOperationException("Cannot go to a null temperature");
            }

            Log($"StartGoToTemperature({temperature}, {rampRateInDegreesPerMinute} {temperature.Units}/min)", Category.Debug);

            Temperature temperatureInKelvin = temperature.ConvertTo(TemperatureUnits.Kelvin);
            double valueInKelvin = ThrowIfNoValue(temperatureInKelvin.Value);

            // Worked example: for a unit whose zero lies at 273.15 K, a rate of 2 converts to
            // 275.15 K, and subtracting 273.15 K leaves 2 K/min; for kelvin input the subtracted
            // term is zero.
            Temperature rampRateInKelvin =
                temperature.Units.CreateTemperature(rampRateInDegreesPerMinute).ConvertTo(TemperatureUnits.Kelvin);
            // A rate is a difference of temperatures, so the unit's zero in kelvin is taken off.
            double rampRateInK = ThrowIfNoValue(rampRateInKelvin.Value) -
                ThrowIfNoValue(temperature.Units.CreateTemperature(0).ConvertTo(TemperatureUnits.Kelvin).Value);
            // The converted rate is clamped the same way as the default rate.
            rampRateInK = ClampTemperatureRampRate(rampRateInK);

            Log($"Calling Qd.SetTemperature({valueInKelvin}, {rampRateInK}, {QdSettings.DefaultTemperatureApproach})", Category.Debug);

            int response = qd.SetTemperature(valueInKelvin, rampRateInK, QdSettings.DefaultTemperatureApproach);

            if (response != 0 && !IsClassicPpms)
            {
                Log($"Call failed: Qd.SetTemperature({valueInKelvin}, {rampRateInK} {QdSettings.DefaultTemperatureApproach}). " +
                    $"Response: {response}", Category.Exception);
                var title = $"Error setting temperature on instrument \"{QdSettings.Name}\"";
                var message = $"Invalid response received from MultiVu when setting the temperature " +
                    $"on the \"{QdSettings.Name}\" instrument.\r\n" +
                    $"Check instrumentation and ensure proper operation of any running sequences or scripts.";
                var parameters = new Dictionary<string, string>
                {
                    {"Temperature", $"{temperatureInKelvin}"},
                    {"Ramp rate", $"{rampRateInK.ToString(CultureInfo.InvariantCulture)}"},
                    {"Approach", $"{QdSettings.DefaultTemperatureApproach}"}
                };
                ShowModalResponseWarningDialog(title, message, parameters);
            }
            else
            {
                Log($"Call Complete: Qd.SetTemperature({valueInKelvin}, {rampRateInK}, " +
                    $"{QdSettings.DefaultTemperatureApproach}). Response: {response}", Category.Debug);
            }

            // Stores the clamped rate in kelvin per minute; the next refresh overwrites it with
            // the rate the instrument reports.
            TemperatureRampRatePerMinute = Temperature.Kelvin(rampRateInK);
            SetPointTemperature = temperature;

            Thread.Sleep(QdSettings.TemperatureRampDelayInMs);
        }

        /// <summary>
        /// The finish operation is always enabled; when neither finish setting is on, running it
        /// changes nothing and its description says so.
        /// </summary>
        public override InstrumentFinishOperation GetFinishOperation()
        {
            return new InstrumentFinishOperation(GetFinishOperationDescription(), DoFinishOperations)
            {
                IsEnabled = true, InstrumentName = Name
            };
        }

        /// <summary>
        /// Example: the parameter {Ramp rate: 10} appends a blank line, "Parameters:", then "  Ramp
        /// rate: 10". With no monitor pane no dialog appears and only the log entry remains.
        /// </summary>
        private void ShowModalResponseWarningDialog(string headline, string message, Dictionary<string, string> parameters)
        {
            message += "\r\n\r\nParameters:\r\n";
            message = parameters.Aggregate(message, (current, param) => current + $"  {param.Key}: {param.Value}\r\n");

            monitorPaneTemplate?.ShowErrorDialog(headline, message, MessageBoxImage.Exclamation);
        }

        /// <summary>
        /// Converts a double into a human-readable string
        /// </summary>
        /// <param name="value">
        /// The value that you wish to convert
        /// </param>
        /// <param name="significantDigits">
        /// The number of significant digits to display, typically you pull this from IUserPreferences
        /// </param>
        /// <param name="units">
        /// The units in which to display the value
        /// </param>
        /// <returns></returns>
        private string ConvertToString(double? value, int significantDigits, string units)
        {
            // Checks Connected as well as the value, so the pane shows "--" rather than old
            // numbers after a disconnect.
            if (!value.HasValue || !Connected)
            {
                return "--";
            }

            return EngineeringNotationWithUnitPrefix
                .ToEngineeringNotationWithUnitPrefix(value.Value, significantDigits) + units;
        }

        /// <summary>
        /// Creates six channels, one each for the field and temperature magnitude, setpoint and
        /// control state, and marks only Field Magnitude as default. Each channel name is its key
        /// in DataChannels, and all channels go to the data feed engine together at the end.
        /// </summary>
        private void InstantiateDataChannels()
        {
            FieldMagnitudeDataChannel = new DataChannel(Name, FieldMagnitudeDataChannelName,
                "Field magnitude", DataType.Real, DataChannelIntervalInMilliseconds) {IsDefault = true};
            DataChannels.Add(FieldMagnitudeDataChannel.ChannelName, FieldMagnitudeDataChannel);

            FieldControlStateDataChannel = new DataChannel(Name, FieldControlStateDataChannelName,
                "Field control state", DataType.String, DataChannelIntervalInMilliseconds);
            DataChannels.Add(FieldControlStateDataChannel.ChannelName, FieldControlStateDataChannel);

            FieldSetpointDataChannel = new DataChannel(Name, FieldSetpointDataChannelName,
                "Field setpoint", DataType.Real, DataChannelIntervalInMilliseconds);
            DataChannels.Add(FieldSetpointDataChannel.ChannelName, FieldSetpointDataChannel);

            // The temperature channels use RealMultiUnits, while the field magnitude and setpoint
            // channels use Real.
            TemperatureMagnitudeDataChannel = new DataChannel(Name, TemperatureMagnitudeDataChannelName,
                "Temperature magnitude", DataType.RealMultiUnits, DataChannelIntervalInMilliseconds);
            DataChannels.Add(TemperatureMagnitudeDataChannel.ChannelName, TemperatureMagnitudeDataChannel);

            TemperatureControlStateDataChannel = new DataChannel(Name, TemperatureControlStateDataChannelName,
                "Temperature control state", DataType.String, DataChannelIntervalInMilliseconds);
            DataChannels.Add(TemperatureControlStateDataChannel.ChannelName, TemperatureControlStateDataChannel);

            TemperatureSetpointDataChannel = new DataChannel(Name, TemperatureSetpointDataChannelName,
                "Temperature setpoint", DataType.RealMultiUnits, DataChannelIntervalInMilliseconds);
            DataChannels.Add(TemperatureSetpointDataChannel.ChannelName, TemperatureSetpointDataChannel);

            DataFeedEngine.AddRange(DataChannels.Values);
        }

        /// <summary>
        /// Passes rates strictly below the maximum and logs and replaces anything at or above it.
        /// With a maximum of 20, a request of 15 returns 15, while 20 and 25 both return 20, and
        /// the 20 case logs a clamp that changes nothing.
        /// </summary>
        private double ClampTemperatureRampRate(double requestedRateInKPerMin)
        {
            if (requestedRateInKPerMin < QdSettings.MaxTemperatureRampRateInKPerMinute)
            {
                return requestedRateInKPerMin;
            }

            Log(
                $"Requested temperature ramp rate of {requestedRateInKPerMin} clamped to {QdSettings.MaxTemperatureRampRateInKPerMinute}",
                Category.Debug);
            return QdSettings.MaxTemperatureRampRateInKPerMinute;
        }

        /// <summary>
        /// Prefixes each message as "QDMultiVu (name):  message" and logs every entry at low
        /// priority, whatever its category.
        /// </summary>
        private void Log(string message, Category category)
        {
            platformLogger.Log(DriverName + " (" + Name + "):  " + message, category, Priority.Low);
        }

        /// <summary>
        /// Queries the qd instrument for the field, temperature, and related values.
        /// </summary>
        /// <remarks>
        /// This method will fail silently if the driver is not connected and the underlying
        /// IQdPpms.IsConnected value is false (!). This errs on the side of safety, so we don't
        /// throw spurious exceptions if an event fires, but bubbles up may be desirable in the 
        /// future.
        /// </remarks>
        private void Refresh()
        {
            // Order matters: field reading, field setpoints, field channels, then the same three
            // for temperature, so each channel update sees values from the same cycle. The channel
            // updates read getters that call ThrowIfNotConnected, so a disconnect during a cycle
            // lands in the catch.
            if (!Connected)
            {
                return;
            }

            try
            {
                inRefreshCycle = true;
                RefreshField();
                RefreshFieldSetpoints();
                UpdateFieldDataChannels();
                RefreshTemperature();
                RefreshTemperatureSetpoints();
                UpdateTemperatureDataChannels();
            }
            catch (Exception e)
            {
                // Any exception from a read or a channel update ends the cycle and is reported to
                // the monitor pane; the rest of that cycle is skipped and the next tick starts
                // over.
                monitorPaneTemplate.ReportMonitorPaneOperationException(e, "QD driver refresh error");
            }
            finally
            {
                // Cleared in finally so that one failed cycle does not leave every later tick
                // skipped.
                inRefreshCycle = false;
            }
        }

        private void RefreshField()
        {
            Log($"Calling Qd.GetField(out var fieldInOe, out var status)", Category.Debug);

            // The response code is only logged; the reading and status are used whether or not the
            // call succeeded.
            int response = qd.GetField(out double fieldInOe, out QDInstrumentBase.FieldStatus status);

            Log($"Call Complete: Qd.GetField(), fieldInOe Returned: {fieldInOe}, status Returned: {status}, " +
                $"Response: {response}", Category.Debug);
            // The casts between the instrument's FieldStatus and QdFieldStatus pair members by
            // numeric value, so the two enums must keep matching values.
            bool statusChanged = status != (QDInstrumentBase.FieldStatus)FieldStatus;
            FieldStatus = (QdFieldStatus)status;

            var newField = Field.Oersted(fieldInOe);

            // Change detection uses Field.Equals against the previous reading; notifications go
            // out only for what changed, and only after both caches are updated.
            bool fieldInOeChanged = !newField.Equals(lastFieldInOe);
            lastFieldInOe = newField;
            lastFieldInPreferredUnits = newField.ConvertTo(userPreferences.PreferredFieldUnits);

            // DisplayOnHeader picks whether field or temperature fills the pane header; this
            // branch and the one in RefreshTemperature cannot both apply.
            if (monitorPaneTemplate != null && QdSettings.DisplayOnHeader == QdMonitorPaneOptions.Field)
            {
                monitorPaneTemplate.Status = FieldStatus.GetDescription();
                monitorPaneTemplate.Value = lastFieldInPreferredUnits.ToPreferredString();
            }

            if (statusChanged)
            {
                RaisePropertyChanged(nameof(FieldStatus));
                RaisePropertyChanged(nameof(FieldControlState));
            }

            if (fieldInOeChanged)
            {
                RaisePropertyChanged(nameof(Field));
                RaisePropertyChanged(nameof(FieldInPreferredUnits));
            }
        }

        private void RefreshFieldSetpoints()
        {
            Log("Calling Qd.GetFieldSetpoints(out var fieldSet, out var fieldRate, out var approach, out var mode)",
                Category.Debug);
            int response = qd.GetFieldSetpoints(out double fieldSet, out double fieldRate, out QdFieldApproach approach, out QdFieldMode mode);
            Log($"Call Complete: Qd.GetFieldSetpoints(), fieldSet Returned: {fieldSet}, fieldRate Returned: {fieldRate}, " +
                $"approach Returned: {approach}, " + $"mode Returned: {mode}, Response: {response}", Category.Debug);

            // These setters replace any setpoint or rate the ramp methods stored, so after one
            // tick they show what the instrument returned.
            FieldSetPoint = Field.Oersted(fieldSet);
            FieldRampRate = Field.Oersted(fieldRate);
            FieldMode = mode;

            ClearDataChannelValues();
        }

        private void RefreshTemperature()
        {
            Log($"Calling Qd.GetTemperature(out var tempInK, out var status)", Category.Debug);
            int response = qd.GetTemperature(out double tempInK, out QDInstrumentBase.TemperatureStatus status);

            Log($"Call Complete: Qd.GetTemperature(), tempInK Returned: {tempInK}, status Returned: {status}, " +
                $"Response: {response}", Category.Debug);
            // Same numeric pairing as in RefreshField, here between the two temperature status
            // enums.
            bool statusChanged = status != (QDInstrumentBase.TemperatureStatus)TemperatureStatus;
            TemperatureStatus = (QdTemperatureStatus)status;

            var newTemperature = Temperature.Kelvin(tempInK);

            bool tempInKelvinChanged = !newTemperature.Equals(lastTemperature);
            lastTemperature = newTemperature;

            if (monitorPaneTemplate != null && QdSettings.DisplayOnHeader == QdMonitorPaneOptions.Temperature)
            {
                monitorPaneTemplate.Status = TemperatureStatus.GetDescription();
                // Uses ConvertToString with the user's digit preference, while the field header
                // uses ToPreferredString.
                monitorPaneTemplate.Value = ConvertToString(lastTemperature);
            }

            if (statusChanged)
            {
                RaisePropertyChanged(nameof(TemperatureStatus));
                RaisePropertyChanged(nameof(ControlState));
            }

            if (tempInKelvinChanged)
            {
                RaisePropertyChanged(nameof(Temperature));
            }
        }

        private void RefreshTemperatureSetpoints()
        {
            Log("Calling Qd.GetTemperatureSetpoints(out var temp, out var rate, out var approach)",
                Category.Debug);
            int response = qd.GetTemperatureSetpoints(
                out double temp,
                out double rate,
                out QdTemperatureApproach approach);
            Log($"Call Complete: Qd.GetTemperatureSetpoints(), temp Returned: {temp}, rate Returned: {rate}, " +
                $"approach Returned: {approach}, Response: {response}", Category.Debug);

            // Setpoint and rate are taken as kelvin and kelvin per minute, the same units the
            // temperature commands send.
            SetPointTemperature = Temperature.Kelvin(temp);
            TemperatureRampRatePerMinute = Temperature.Kelvin(rate);
        }

        /// <summary>
        /// Uses the non-blocking forms, field first, so the finish waits only for the two settle
        /// delays and not for either ramp; the cancellation token is not read.
        /// </summary>
        private void DoFinishOperations(CancellationToken cancellationToken)
        {
            if (QdSettings.ApplyFieldAtFinish)
            {
                StartGoToField(QdSettings.FieldAtFinish);
            }

            if (QdSettings.ApplyTemperatureAtFinish)
            {
                StartGoToTemperature(QdSettings.TemperatureAtFinish);
            }
        }

        /// <summary>
        /// Example: with both options on, the text is "Ramp field to F, Ramp temperature to T";
        /// with only temperature on it has no leading comma; with neither it is "No changes to
        /// instrument".
        /// </summary>
        private string GetFinishOperationDescription()
        {
            string description = string.Empty;
            if (QdSettings.ApplyFieldAtFinish)
            {
                description += $"Ramp field to {QdSettings.FieldAtFinish}";
            }

            if (QdSettings.ApplyTemperatureAtFinish)
            {
                if (!string.IsNullOrEmpty(description))
                {
                    description += ", ";
                }

                description += $"Ramp temperature to {QdSettings.TemperatureAtFinish}";
            }

            if (string.IsNullOrEmpty(description))
            {
                description = "No changes to instrument";
            }

            return description;
        }

        /// <summary>
        /// Together these checks keep a tick from starting a refresh while disconnected, while a
        /// refresh is in progress, or once the timer has been stopped.
        /// </summary>
        private void RefreshTimer_OnTick(object sender, EventArgs e)
        {
            if (!Connected)
            {
                return;
            }

            if (inRefreshCycle || !updateTimer.IsEnabled)
            {
                return;
            }

            // Refresh runs through the dispatcher service, so the property notifications and pane
            // updates are raised from there.
            dispatcher.Invoke(Refresh);
        }

        /// <summary>
        /// Every ramp method calls this before contacting the instrument, so a conversion without a
        /// value fails before any command is sent.
        /// </summary>
        private double ThrowIfNoValue(double? value)
        {
            return value ?? throw new InvalidOperationException("Double must have a value");
        }

        /// <summary>
        /// Reads through the connection-checked getters; the field magnitude channel receives the
        /// oersted reading, not the preferred-unit copy.
        /// </summary>
        private void UpdateFieldDataChannels()
        {
            FieldMagnitudeDataChannel.UpdateCurrentValue(Field);
            FieldSetpointDataChannel.UpdateCurrentValue(FieldSetPoint);
            FieldControlStateDataChannel.UpdateCurrentValue(FieldControlState);
        }

        private void UpdateTemperatureDataChannels()
        {
            TemperatureMagnitudeDataChannel.UpdateCurrentValue(Temperature);
            TemperatureSetpointDataChannel.UpdateCurrentValue(SetPointTemperature);
            TemperatureControlStateDataChannel.UpdateCurrentValue(ControlState);
        }

        /// <summary>
        /// Only writes a log entry at exception level when the delay is under 5000 ms, and
        /// connecting continues. The same delay is the settle pause before the blocking GoToField
        /// starts polling and the sleep after StartGoToField.
        /// </summary>
        private void CheckForDangerousRampDelay()
        {
            if (QdSettings.FieldRampDelayInMs < 5000)
            {
                var message =
                    $"{DriverName}:  The {nameof(QdSettings.FieldRampDelayInMs)} of {QdSettings.FieldRampDelayInMs} is less than the recommended minimum of 5000 ms";
                Log(message, Category.Exception);
            }
        }
    }
}
