// Small replacement for the Prism MVVM/module library (not served on the package registry here).
// Only the members the plug-in calls exist; the container hands on to the Unity DI container.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Prism.Common;
using Unity;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>();
    }

    public interface IContainerRegistry
    {
        IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom;

        /// <summary>Registers a view so that a region can navigate to it by its type name.</summary>
        IContainerRegistry RegisterForNavigation<TView>();
    }

    /// <summary>The container a host builds: both Prism faces over one Unity container.</summary>
    public sealed class UnityContainerAdapter : IContainerProvider, IContainerRegistry
    {
        public IUnityContainer Instance { get; } = new UnityContainer();

        public T Resolve<T>() => Instance.Resolve<T>();

        public IContainerRegistry Register<TFrom, TTo>() where TTo : TFrom
        {
            Instance.RegisterType<TFrom, TTo>();
            return this;
        }

        public IContainerRegistry RegisterForNavigation<TView>()
        {
            Instance.RegisterType<object, TView>(typeof(TView).Name);
            return this;
        }
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Events
{
    public interface IEventAggregator
    {
    }

    public sealed class EventAggregator : IEventAggregator
    {
    }
}

namespace Prism.Mvvm
{
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        /// <summary>
        /// Neither delegate is checked for null here, whereas Prism's DelegateCommand throws
        /// ArgumentNullException when either one is null.
        /// </summary>
        public DelegateCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute();

        public void Execute(object parameter) => execute();

        /// <summary>
        /// In this stub the event is raised directly on the calling thread. Prism instead posts
        /// CanExecuteChanged through the synchronization context it captured when the command was
        /// made.
        /// </summary>
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Prism.Common
{
    /// <summary>Named values handed from one view to another.</summary>
    public abstract class ParametersBase : IEnumerable<KeyValuePair<string, object>>
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public object this[string key] => values.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// Dictionary.Add throws ArgumentException when a key is added twice. Prism's parameters
        /// keep a list of pairs and accept duplicate keys.
        /// </summary>
        public void Add(string key, object value) => values.Add(key, value);

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Prism.Regions
{
    public sealed class NavigationParameters : ParametersBase
    {
    }

    public sealed class NavigationContext
    {
        public NavigationContext(NavigationParameters parameters)
        {
            Parameters = parameters;
        }

        public NavigationParameters Parameters { get; }
    }

    /// <summary>How a navigation ended: the error that stopped it, if any.</summary>
    public sealed class NavigationResult
    {
        public NavigationResult(Exception error)
        {
            Error = error;
        }

        public Exception Error { get; }
    }

    public interface IRegionManager
    {
        void RequestNavigate(string regionName, string target, Action<NavigationResult> navigationCallback,
            NavigationParameters navigationParameters);
    }
}
