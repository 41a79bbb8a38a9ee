// Plain stand-in for the measurement platform's services (the host program, which cannot be had
// here): the interfaces the plug-in is handed, with the plain implementations a host would hand
// in, and the view model bases of its settings pages. Only the members the plug-in calls exist.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Enums;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;

namespace MCSPlatformCommon.Interfaces
{
    public interface IDispatcherService
    {
        void Invoke(Action action);
    }

    /// <summary>Stands for the platform's one UI thread: whatever holds this lock runs alone.</summary>
    internal static class UiThread
    {
        internal static readonly object Sync = new object();
    }

    /// <summary>Runs the work at once on the calling thread, alone, as on the UI thread.</summary>
    public sealed class DispatcherService : IDispatcherService
    {
        public void Invoke(Action action)
        {
            lock (UiThread.Sync)
                action();
        }
    }

    public interface IUserPreferences : INotifyPropertyChanged
    {
        FieldUnits PreferredFieldUnits { get; }

        TemperatureUnits PreferredTemperatureUnits { get; }

        int PreferredFieldDigits { get; }

        int PreferredTemperatureDigits { get; }
    }

    public sealed class UserPreferences : BindableBase, IUserPreferences
    {
        private FieldUnits preferredFieldUnits = FieldUnits.Oersted;
        private TemperatureUnits preferredTemperatureUnits = TemperatureUnits.Kelvin;
        private int preferredFieldDigits = 5;
        private int preferredTemperatureDigits = 4;

        public FieldUnits PreferredFieldUnits { get => preferredFieldUnits; set => SetProperty(ref preferredFieldUnits, value); }

        public TemperatureUnits PreferredTemperatureUnits { get => preferredTemperatureUnits; set => SetProperty(ref preferredTemperatureUnits, value); }

        public int PreferredFieldDigits { get => preferredFieldDigits; set => SetProperty(ref preferredFieldDigits, value); }

        public int PreferredTemperatureDigits { get => preferredTemperatureDigits; set => SetProperty(ref preferredTemperatureDigits, value); }
    }

    /// <summary>The platform's runner of scripts and measurements.</summary>
    public interface IGlobalExecutionService
    {
    }

    public sealed class GlobalExecutionService : IGlobalExecutionService
    {
    }

    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }

    /// <summary>
    /// Raises Tick at each interval while started, alone as on the UI thread; once Stop returns no
    /// tick is running or comes.
    /// </summary>
    public sealed class Timer : ITimer
    {
        private readonly System.Threading.Timer timer;

        public Timer()
        {
            timer = new System.Threading.Timer(_ =>
            {
                lock (UiThread.Sync)
                    if (IsEnabled)
                        Tick?.Invoke(this, EventArgs.Empty);
            });
        }

        public event EventHandler Tick;

        public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(1);

        public bool IsEnabled { get; private set; }

        public void Start()
        {
            IsEnabled = true;
            timer.Change(Interval, Interval);
        }

        public void Stop()
        {
            lock (UiThread.Sync)
            {
                IsEnabled = false;
                timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            }
        }
    }

    public interface IUtilityTemplateService
    {
    }

    public interface IMonitorPaneTemplateService
    {
        /// <summary>Adds a pane for the driver and returns the name it is kept under.</summary>
        string AddTemplate(InstrumentDriverBase driver);

        IMonitorPaneTemplate GetTemplate(string templateName);
    }

    /// <summary>One driver's pane in the platform's monitor.</summary>
    public interface IMonitorPaneTemplate
    {
        string Header { get; set; }

        object EmbeddedView { get; set; }

        string Value { get; set; }

        string Status { get; set; }

        bool ValueVisible { get; set; }

        bool StatusVisible { get; set; }

        bool StatusTooltipVisible { get; set; }

        bool ConnectionSwitchEnabled { get; set; }

        void ShowErrorDialog(string headline, string message, MessageBoxImage image);

        void ReportMonitorPaneOperationException(Exception exception, string context);

        void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string context);
    }

    /// <summary>The platform's monitor: one pane for each driver added to it.</summary>
    public sealed class MonitorPaneTemplateService : IMonitorPaneTemplateService
    {
        private readonly Dictionary<string, IMonitorPaneTemplate> templates = new Dictionary<string, IMonitorPaneTemplate>();

        public string AddTemplate(InstrumentDriverBase driver)
        {
            var templateName = $"{driver.DriverName}:{driver.Name}";
            templates[templateName] = new MonitorPaneTemplate(driver);
            return templateName;
        }

        public IMonitorPaneTemplate GetTemplate(string templateName) => templates[templateName];
    }

    /// <summary>A pane that keeps what the driver shows in it and writes its errors to the console.</summary>
    public sealed class MonitorPaneTemplate : IMonitorPaneTemplate
    {
        private readonly InstrumentDriverBase driver;

        public MonitorPaneTemplate(InstrumentDriverBase driver)
        {
            this.driver = driver;
        }

        public string Header { get; set; }

        public object EmbeddedView { get; set; }

        public string Value { get; set; }

        public string Status { get; set; }

        public bool ValueVisible { get; set; }

        public bool StatusVisible { get; set; }

        public bool StatusTooltipVisible { get; set; }

        public bool ConnectionSwitchEnabled { get; set; }

        public void ShowErrorDialog(string headline, string message, MessageBoxImage image) =>
            Console.Error.WriteLine($"{image}: {headline}{Environment.NewLine}{message}");

        public void ReportMonitorPaneOperationException(Exception exception, string context) =>
            Console.Error.WriteLine($"{Header}: {context}: {exception.Message}");

        public void ReportMonitorPaneOperationExceptionAndDisconnect(Exception exception, string context)
        {
            ReportMonitorPaneOperationException(exception, context);
            driver.Connected = false;
        }
    }
}

namespace PrisaDex.MCSPlatform.Utilities.ViewModels
{
    using MCSPlatformCommon.Interfaces;

    /// <summary>Base of a page that edits one settings object, handed over on navigation.</summary>
    public abstract class SettingViewModelBase<T> : BindableBase
    {
        protected SettingViewModelBase(IEventAggregator eventAggregator)
        {
        }

        public T Model { get; set; }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }

    /// <summary>Base of a tab of a device's settings.</summary>
    public abstract class DeviceSettingsTabViewModelBase : BindableBase
    {
        private string title;

        protected DeviceSettingsTabViewModelBase(IEventAggregator eventAggregator, IGlobalExecutionService globalExecutionService)
        {
        }

        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }

        public virtual void OnNavigatedTo(NavigationContext navigationContext)
        {
        }
    }
}
