/*
 * Builds FluentValidation rules for `QuantumDesignMultiVuSettings`, with bounds fixed by the
 * instrument type given to the constructor. Temperature limits come from that instrument's entry
 * in the initial limit table. The field limit comes from a per-instrument Tesla value converted to
 * Oe. Further rules cross-check properties: min below max, the default ramp rate within the max
 * rate, and the finish field and temperature within the configured range when they are applied.
 * NaN is either skipped by `When` guards or reported through explicit "must have a value" rules.
 */
using System;
using FluentValidation;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using MCSPlatformCommon.Settings;
using QuantumDesign.QDInstrument;

namespace PrisaDex.Views {

    public class QuantumDesignMultiVuSettingsValidator : FluentValidator<QuantumDesignMultiVuSettings> {

        public QuantumDesignMultiVuSettingsValidator(QDInstrumentBase.QDInstrumentType instrument) {
            Include(new DeviceSettingsValidator());

            var limits = QuantumDesignLimitSettings.CreateInitialLimitSettingsDictionary();
            // Looked up once, so the limits are fixed for the life of this validator.
            var defaultLimitSettings = limits[instrument];

            // Comparisons with NaN are false, so a NaN minimum fails this rule and the maximum
            // rule below.
            RuleFor(qd => qd.MinTemperatureInK)
                .Must(minTemp => minTemp >= defaultLimitSettings.MinimumTemperatureSetpointInKelvin)
                .WithMessage($"Min temperature must be >= {defaultLimitSettings.MinimumTemperatureSetpointInKelvin} K");

            RuleFor(qd => qd.MaxTemperatureInK)
                .Must(maxTemp => maxTemp <= defaultLimitSettings.MaximumTemperatureSetpointInKelvin)
                .WithMessage($"Max temperature must be <= {defaultLimitSettings.MaximumTemperatureSetpointInKelvin} K");

            // This check and the next share one condition, so one ordering violation is reported
            // against both properties. The `When` guard skips both while either value is NaN.
            RuleFor(qd => qd.MinTemperatureInK).LessThan(qd => qd.MaxTemperatureInK)
                .When(qd => !(double.IsNaN(qd.MaxTemperatureInK) || double.IsNaN(qd.MinTemperatureInK)))
                .WithMessage("Min temperature must be less than Max temperature");

            RuleFor(qd => qd.MaxTemperatureInK).GreaterThan(qd => qd.MinTemperatureInK)
                .When(qd => !(double.IsNaN(qd.MaxTemperatureInK) || double.IsNaN(qd.MinTemperatureInK)))
                .WithMessage("Max temperature must be greater than Min temperature");

            // -- temperature ramp rate
            RuleFor(qd => qd.MaxTemperatureRampRateInKPerMinute).GreaterThan(0)
                .WithMessage("Max temperature ramp rate must be greater than 0");

            RuleFor(qd => qd.TemperatureRampRateInKPerMinute).GreaterThan(0)
                .WithMessage("Default temperature ramp rate must be greater than 0");

            // Skipped when the max rate is not positive, so that case reports only the max-rate
            // error above.
            RuleFor(qd => qd.TemperatureRampRateInKPerMinute).LessThanOrEqualTo(qd => qd.MaxTemperatureRampRateInKPerMinute)
                .When(qd => qd.MaxTemperatureRampRateInKPerMinute > 0)
                .WithMessage("Default temperature ramp rate must be <= the max temperature ramp rate");

            // Worked example: PPMS gives 16 T, which is 160000 Oe. If the conversion yields no
            // value, `GetValueOrDefault` makes the limit 0, and every positive max field then
            // fails the next rule.
            var maxFieldValue = GetMaxFieldInTesla(instrument).ConvertTo(FieldUnits.Oe).Value.GetValueOrDefault();

            // -- field
            RuleFor(qd => qd.MaxFieldInOe).Must(maxFld => maxFld > 0)
                .When(qd => !double.IsNaN(qd.MaxFieldInOe))
                .WithMessage("Max field must be greater than 0");

            RuleFor(qd => qd.MaxFieldInOe).Must(maxFld => maxFld <= maxFieldValue)
                .When(qd => !double.IsNaN(qd.MaxFieldInOe))
                .WithMessage($"Max field must be less than or equal to {maxFieldValue} Oe");

            RuleFor(qd => qd.MaxFieldInOe).Must(maxFld => !double.IsNaN(maxFld))
                .WithMessage("Max field must have a value");

            RuleFor(qd => qd.FieldRampRateInOePerSecond).Must(rr => rr > 0)
                .When(qd => !double.IsNaN(qd.FieldRampRateInOePerSecond))
                .WithMessage("Default field ramp rate must be greater than 0");

            RuleFor(qd => qd.FieldRampRateInOePerSecond).Must(rr => !double.IsNaN(rr))
                .WithMessage("Default field ramp rate must have a value");

            // Together with the next rule, this forms a symmetric window: with a max of 90000 Oe,
            // the finish field may range from -90000 to 90000 Oe. Both rules are checked only when
            // `ApplyFieldAtFinish` is set.
            RuleFor(qd => qd.FieldAtFinish.ConvertTo(FieldUnits.Oe).Value).LessThanOrEqualTo(qd => qd.MaxFieldInOe)
                .When(qd => qd.ApplyFieldAtFinish)
                .WithMessage("Field at finish must be less than or equal to the max field.");

            RuleFor(qd => qd.FieldAtFinish.ConvertTo(FieldUnits.Oe).Value).GreaterThanOrEqualTo(qd => -qd.MaxFieldInOe)
                .When(qd => qd.ApplyFieldAtFinish)
                .WithMessage("Field at finish must be greater than or equal to negative max field.");

            // -- temperature
            RuleFor(qd => qd.TemperatureAtFinish.ConvertTo(TemperatureUnits.Kelvin).Value)
                .LessThanOrEqualTo(qd => qd.MaxTemperatureInK)
                .When(qd => qd.ApplyTemperatureAtFinish)
                .WithMessage("Temperature at finish must be less than or equal to the max temperature.");

            RuleFor(qd => qd.TemperatureAtFinish.ConvertTo(TemperatureUnits.Kelvin).Value)
                .GreaterThanOrEqualTo(qd => qd.MinTemperatureInK)
                .When(qd => qd.ApplyTemperatureAtFinish)
                .WithMessage("Temperature at finish must be greater than or equal to the min temperature.");
        }

        /// <summary>
        /// Returns a `Field` in Tesla, and the caller converts it to Oe. SVSM, OptiCool and Unknown
        /// share 7 T. Any other enum value throws, which makes the constructor throw.
        /// </summary>
        private static Field GetMaxFieldInTesla(QDInstrumentBase.QDInstrumentType instrument) {
            switch (instrument) {
                case QDInstrumentBase.QDInstrumentType.DynaCool:
                    return Field.Tesla(14.0);
                case QDInstrumentBase.QDInstrumentType.PPMS:
                    return Field.Tesla(16.0);
                case QDInstrumentBase.QDInstrumentType.VersaLab:
                    return Field.Tesla(3.0);
                case QDInstrumentBase.QDInstrumentType.SVSM:
                case QDInstrumentBase.QDInstrumentType.OptiCool:
                case QDInstrumentBase.QDInstrumentType.Unknown:
                    return Field.Tesla(7.0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(instrument), instrument, "Unsupported instrument type");
            }
        }
    }

}
