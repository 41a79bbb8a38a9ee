// Plain stand-in for the measurement platform's driver model (the host program, which cannot be
// had here): the driver base class, the registry drivers are handed to, control states, finish
// operations, data channels and communication logs. Only the members the plug-in calls exist,
// with the plain implementations a host would hand in.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using MCSPlatformCommon.Models.Events;
using MCSPlatformCommon.Settings;
using Prism.Mvvm;

namespace MCSPlatformCommon.Communicators
{
    /// <summary>Carries a driver's traffic; drivers with their own link pass none.</summary>
    public interface ICommunicator
    {
    }

    public interface ICommunicationLogger
    {
        void Log(string message);
    }

    /// <summary>A communication log kept as a text file in the temporary folder.</summary>
    public sealed class CommunicationLogger : ICommunicationLogger
    {
        private readonly object sync = new object();

        public CommunicationLogger(string name)
        {
            FilePath = Path.Combine(Path.GetTempPath(), name + ".log");
        }

        public string FilePath { get; }

        public void Log(string message)
        {
            lock (sync)
                File.AppendAllText(FilePath, $"{DateTime.Now:O} {message}{Environment.NewLine}");
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    public enum DriverCategory { Measurement }

    public enum TemperatureControlState
    {
        Disconnected, Ready, Busy, Setpoint, Paused, Error, Ramping, RampingAndEnabledSampleOutOfRange
    }

    public enum FieldControlState { Disconnected, Unknown, Busy, Ready, Error, RampingMagnet, DrivenEquilibration }

    /// <summary>A driver that reads temperatures from named sensors and sets them through named controls.</summary>
    public interface ITemperatureController
    {
        IReadOnlyCollection<string> TemperatureSensors { get; }

        IReadOnlyCollection<string> TemperatureControls { get; }
    }

    public interface IDriverRegistry
    {
        void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory);
    }

    /// <summary>The platform's list of drivers: each with a prototype and a factory for devices.</summary>
    public sealed class DriverRegistry : IDriverRegistry
    {
        private readonly Dictionary<string, (InstrumentDriverBase Driver, Func<DeviceSettings, InstrumentDriverBase> Factory)> drivers =
            new Dictionary<string, (InstrumentDriverBase, Func<DeviceSettings, InstrumentDriverBase>)>();

        public void Register(InstrumentDriverBase driver, Func<DeviceSettings, InstrumentDriverBase> factory) =>
            drivers[driver.DriverName] = (driver, factory);

        public InstrumentDriverBase GetDriver(string driverName) => drivers[driverName].Driver;

        /// <summary>A new driver for a device, made by the registered factory.</summary>
        public InstrumentDriverBase CreateDriver(string driverName, DeviceSettings settings) => drivers[driverName].Factory(settings);
    }

    public abstract class InstrumentDriverBase : BindableBase
    {
        /// <summary>The communicator carries the driver's traffic where the platform does.</summary>
        protected InstrumentDriverBase(ICommunicator communicator)
        {
        }

        public virtual bool Connected { get; set; }

        public virtual DeviceSettings Settings { get; set; }

        public virtual string Name => Settings?.Name;

        public virtual string Description { get; protected set; }

        public virtual string Version { get; protected set; }

        public virtual string LastIdQueryResponse { get; protected set; }

        public virtual ICommunicationLogger CommunicationLogger { get; protected set; }

        public abstract string DriverName { get; }

        public abstract string FriendlyName { get; }

        /// <summary>The licence feature the platform requires before it offers the driver.</summary>
        public abstract string License { get; }

        /// <summary>The driver's data channels by channel name.</summary>
        public Dictionary<string, DataChannel> DataChannels { get; } = new Dictionary<string, DataChannel>();

        public abstract void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        public abstract void AddToUtilities(IUtilityTemplateService templateService);

        public abstract void CancelLongRunningProcesses();

        public abstract void Disconnect();

        public abstract DeviceSettings GetDefaultSettings();

        public abstract void Initialize();

        public abstract string Query(string query);

        public abstract InstrumentFinishOperation GetFinishOperation();

        protected virtual void InitializeCommunicationLogger(InterfaceSettings settings) =>
            CommunicationLogger = new CommunicationLogger(settings.CommunicationLoggerName);

        protected virtual void OnConnectedComplete() => RaisePropertyChanged(nameof(LastIdQueryResponse));

        /// <summary>Runs the work a host registers for before a driver disconnects; this host registers none.</summary>
        protected virtual void ExecuteDisconnectCallbacks()
        {
        }

        protected void ThrowIfNotConnected()
        {
            if (!Connected)
                throw new InvalidOperationException($"{FriendlyName} \"{Name}\" is not connected");
        }

        protected void ClearDataChannelValues()
        {
            foreach (var channel in DataChannels.Values)
                channel.UpdateCurrentValue(null);
        }
    }
}

namespace MCSPlatformCommon.Utilities
{
    using MCSPlatformCommon.Drivers;

    public static class TemperatureControllerExtensions
    {
        public static void ThrowIfControlNameNotValid(this ITemperatureController controller, string controlName)
        {
            if (!controller.TemperatureControls.Contains(controlName))
                throw new ArgumentException(
                    $"\"{controlName}\" is not a temperature control; use one of: {string.Join(", ", controller.TemperatureControls)}",
                    nameof(controlName));
        }

        public static void ThrowIfSensorNameNotValid(this ITemperatureController controller, string sensorName)
        {
            if (!controller.TemperatureSensors.Contains(sensorName))
                throw new ArgumentException(
                    $"\"{sensorName}\" is not a temperature sensor; use one of: {string.Join(", ", controller.TemperatureSensors)}",
                    nameof(sensorName));
        }
    }
}

namespace MCSPlatformCommon.Models
{
    public enum DataType { Real, String, RealMultiUnits }
}

namespace MCSPlatformCommon.Models.Events
{
    /// <summary>Work a driver does on its instrument when a measurement run finishes.</summary>
    public sealed class InstrumentFinishOperation
    {
        private readonly Action<CancellationToken> operation;

        public InstrumentFinishOperation(string description, Action<CancellationToken> operation)
        {
            Description = description;
            this.operation = operation;
        }

        public string Description { get; }

        public bool IsEnabled { get; set; }

        public string InstrumentName { get; set; }

        public void Execute(CancellationToken cancellationToken)
        {
            if (IsEnabled)
                operation(cancellationToken);
        }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    /// <summary>One stream of readings from a device, recorded by the data feed.</summary>
    public sealed class DataChannel : INotifyPropertyChanged
    {
        private object value;

        /// <summary>The device, description, type and interval tell the feed how to record the channel.</summary>
        public DataChannel(string device, string channel, string description, DataType dataType, double intervalInMilliseconds)
        {
            ChannelName = channel;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string ChannelName { get; }

        public bool IsDefault { get; set; }

        public object Value => value;

        public void UpdateCurrentValue(object newValue)
        {
            value = newValue;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
        }
    }

    public interface IDataFeedEngine
    {
        void AddRange(IEnumerable<DataChannel> channels);
    }

    /// <summary>The platform's data feed: the channels it records.</summary>
    public sealed class DataFeedEngine : IDataFeedEngine
    {
        public List<DataChannel> Channels { get; } = new List<DataChannel>();

        public void AddRange(IEnumerable<DataChannel> channels) => Channels.AddRange(channels);
    }
}
