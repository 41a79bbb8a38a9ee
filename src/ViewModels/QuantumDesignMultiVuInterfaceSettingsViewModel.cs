/*
 * Exposes a `QuantumDesignMultiVuInterfaceSettings` model to bindings. Each setter writes straight
 * through to `Model` and raises a change notification only when the value differs. On navigation,
 * the model is swapped for the object passed under "InterfaceSettings", so every edit lands in
 * that caller-supplied instance. The setters need `OnNavigatedTo` to have set `Model` first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaDex.MCSPlatform.Utilities.ViewModels;
using Prism.Events;
using Prism.Regions;
using QuantumDesign.QDInstrument;

namespace PrisaDex.ViewModels {

    public sealed class QuantumDesignMultiVuInterfaceSettingsViewModel :
        SettingViewModelBase<QuantumDesignMultiVuInterfaceSettings> {

        public QuantumDesignMultiVuInterfaceSettingsViewModel(IEventAggregator eventAggregator) : base(eventAggregator) { }

        /// <summary>
        /// Rebuilt on every read from all enum values, with SVSM filtered out so it cannot be
        /// chosen in the list.
        /// </summary>
        public IEnumerable<QDInstrumentBase.QDInstrumentType> InstrumentTypes =>
            Enum.GetValues(typeof(QDInstrumentBase.QDInstrumentType))
                .Cast<QDInstrumentBase.QDInstrumentType>()
                .Where(it => it != QDInstrumentBase.QDInstrumentType.SVSM);

        public QDInstrumentBase.QDInstrumentType Instrument {
            get => Model.Instrument;
            set {
                if (Instrument != value) {
                    Model.Instrument = value;
                    RaisePropertyChanged(nameof(Instrument));
                }
            }
        }

        public string IpAddress {
            get => Model.IpAddress;
            set {
                if (IpAddress != value) {
                    Model.IpAddress = value;
                    RaisePropertyChanged(nameof(IpAddress));
                }
            }
        }

        public bool Remote {
            get => Model.Remote;
            set {
                if (Remote != value) {
                    Model.Remote = value;
                    RaisePropertyChanged(nameof(Remote));
                }
            }
        }

        public override void OnNavigatedTo(NavigationContext navigationContext) {
            base.OnNavigatedTo(navigationContext);

            Model = (QuantumDesignMultiVuInterfaceSettings)navigationContext.Parameters["InterfaceSettings"];

            // A null property name tells bindings that every property may have changed, which is
            // needed because the whole model was replaced.
            RaisePropertyChanged(null);
        }
    }

}
