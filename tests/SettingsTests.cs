/*
 * Checks the settings classes: default limits for each model, limits that follow the chosen
 * instrument, validation messages, equality after Copy and after a JSON round trip, reading older
 * files, and interface address rules. The serializer settings in Json match the ones the platform
 * writes with, so round trips here behave like saved files.
 */
using System;
using System.Linq;
using MCSPlatformCommon.Settings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrisaDex;
using PrisaDex.MLInfrastructure;
using QuantumDesign.QDInstrument;
using Xunit;

namespace QuantumDesignDriver.Tests
{
    public class SettingsTests
    {
        // The platform's settings files: interfaces keep their types, and a member a file lacks
        // keeps the constructor's value.
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        /// <summary>
        /// Lists every value of the enum, Unknown included, so no model can be left out of the
        /// limit checks.
        /// </summary>
        private static QDInstrumentBase.QDInstrumentType[] Models =>
            Enum.GetValues(typeof(QDInstrumentBase.QDInstrumentType)).Cast<QDInstrumentBase.QDInstrumentType>().ToArray();

        [Fact]
        public void Each_model_has_default_limits_and_versalab_gets_its_range()
        {
            var limits = QuantumDesignLimitSettings.CreateInitialLimitSettingsDictionary();

            Assert.All(Models, model => Assert.True(limits.ContainsKey(model)));
            var versaLab = limits[QDInstrumentBase.QDInstrumentType.VersaLab];
            Assert.Equal(50.0, versaLab.MinimumTemperatureSetpointInKelvin);
            Assert.Equal(400.0, versaLab.MaximumTemperatureSetpointInKelvin);
            Assert.Equal(3.0, versaLab.MaximumFieldSetpointInTesla);
            // A limit entry compares by value: the dictionary's OptiCool entry equals a newly
            // built one for the same model.
            Assert.Equal(new QuantumDesignLimitSettings(QDInstrumentBase.QDInstrumentType.OptiCool),
                limits[QDInstrumentBase.QDInstrumentType.OptiCool]);
        }

        [Fact]
        public void Switching_the_instrument_switches_limits_and_each_model_passes_its_validator()
        {
            var settings = new QuantumDesignMultiVuSettings();
            var limits = QuantumDesignLimitSettings.CreateInitialLimitSettingsDictionary();

            // Limits are kept in tesla and the setting in Oe, so each limit is multiplied by
            // 10000. Each switch must replace the previous model's values, and every model's own
            // defaults must pass its validator.
            foreach (var model in Models.Reverse())
            {
                settings.QdInterfaceSettings.Instrument = model;

                Assert.Equal(limits[model].MaximumFieldSetpointInTesla * 10000, settings.MaxFieldInOe, 6);
                Assert.Equal(limits[model].MinimumTemperatureSetpointInKelvin, settings.MinTemperatureInK);
                // The failure message names the model and the validation result, so a failing
                // model can be found in the loop.
                Assert.True(settings.ValidationResult.IsValid, $"{model}: {settings.ValidationResult}");
            }
        }

        [Fact]
        public void Validation_reports_limits_rates_and_finish_values_against_the_model()
        {
            var settings = new QuantumDesignMultiVuSettings();
            settings.QdInterfaceSettings.Instrument = QDInstrumentBase.QDInstrumentType.PPMS;
            // Each value breaks a different PPMS rule: a 160000 Oe field cap, a 50 K minimum
            // temperature, a maximum ramp rate below 60 K/min, and a maximum temperature below 500
            // K.
            settings.MaxFieldInOe = 170000;
            settings.MinTemperatureInK = 10;
            settings.TemperatureRampRateInKPerMinute = 60;
            settings.ApplyTemperatureAtFinish = true;
            settings.TemperatureAtFinish = Temperature.Kelvin(500);

            // ValidateModel returns false and fills ValidationResult with all four failures at
            // once, not only the first.
            Assert.False(settings.ValidateModel());
            var errors = settings.ValidationResult.Errors.Select(e => e.ErrorMessage).ToList();
            Assert.Contains("Max field must be less than or equal to 160000 Oe", errors);
            Assert.Contains("Min temperature must be >= 50 K", errors);
            Assert.Contains("Default temperature ramp rate must be <= the max temperature ramp rate", errors);
            Assert.Contains("Temperature at finish must be less than or equal to the max temperature.", errors);
        }

        [Fact]
        public void Copy_and_a_json_round_trip_give_equal_settings_with_the_model_rules()
        {
            var settings = new QuantumDesignMultiVuSettings { Name = "Cryostat", FieldRampRateInOePerSecond = 150 };
            settings.QdInterfaceSettings.Instrument = QDInstrumentBase.QDInstrumentType.PPMS;
            settings.QdInterfaceSettings.IpAddress = "127.0.0.2";
            settings.FieldAtFinish = Field.Tesla(1);
            settings.MinTemperatureInK = 10;

            // Copy is expected to return a base type, which is why the copy is cast back before
            // its limits are edited.
            var copy = settings.Copy();
            var read = JsonConvert.DeserializeObject<QuantumDesignMultiVuSettings>(
                JsonConvert.SerializeObject(settings, Json), Json);

            Assert.Equal(settings, copy);
            // The deserialized object's ValidationResult is already filled without a call to
            // ValidateModel, and it carries the PPMS rules for the saved instrument.
            Assert.Equal(settings, read);
            // Both keep the PPMS rules.
            Assert.False(copy.ValidateModel());
            Assert.Equal("Min temperature must be >= 50 K", copy.ValidationResult.Errors.Single().ErrorMessage);
            Assert.Equal("Min temperature must be >= 50 K", read.ValidationResult.Errors.Single().ErrorMessage);
            Assert.Equal(QDInstrumentBase.QDInstrumentType.PPMS, read.QdInterfaceSettings.Instrument);
            Assert.Equal(30000, read.MaxFieldInOe, 6);
            // Equality compares more than Name: a settings object differing only in the other
            // members is not equal.
            Assert.NotEqual(settings, new QuantumDesignMultiVuSettings { Name = "Cryostat" });
            // Editing the copy's limits leaves the original's alone.
            ((QuantumDesignMultiVuSettings)copy).MaxFieldInOe = 20000;
            Assert.Equal(30000, settings.MaxFieldInOe, 6);
            Assert.NotEqual(settings, copy);
        }

        [Fact]
        public void An_older_file_gets_default_delays_and_its_limits_on_the_saved_model()
        {
            // Starts from a complete saved PPMS file and edits the JSON so it looks like a file
            // from an older format.
            var saved = JObject.Parse(JsonConvert.SerializeObject(TestPlatform.Settings(QDInstrumentBase.QDInstrumentType.PPMS), Json));
            // A missing delay keeps the constructor's 7000 ms, but a saved delay of 100 ms is
            // expected to come back as 500 ms.
            saved.Remove(nameof(QuantumDesignMultiVuSettings.FieldRampDelayInMs));
            saved[nameof(QuantumDesignMultiVuSettings.TemperatureRampDelayInMs)] = 100;
            // With no saved limit dictionary, the limits are rebuilt for the saved model, and the
            // saved range of 60–350 K and 20000 Oe is kept and still valid.
            saved.Remove("LimitSettingsDictionary");
            saved[nameof(QuantumDesignMultiVuSettings.MinTemperatureInK)] = 60;
            saved[nameof(QuantumDesignMultiVuSettings.MaxTemperatureInK)] = 350;
            saved[nameof(QuantumDesignMultiVuSettings.MaxFieldInOe)] = 20000;

            var read = JsonConvert.DeserializeObject<QuantumDesignMultiVuSettings>(saved.ToString(), Json);

            Assert.Equal(7000, read.FieldRampDelayInMs);
            Assert.Equal(500, read.TemperatureRampDelayInMs);
            Assert.Equal(60, read.MinTemperatureInK);
            Assert.Equal(350, read.MaxTemperatureInK);
            Assert.Equal(20000, read.MaxFieldInOe, 6);
            Assert.True(read.ValidationResult.IsValid);
        }

        [Fact]
        public void Interface_address_is_validated_and_copies_compare_equal()
        {
            // Remote makes the address required.
            var settings = new QuantumDesignMultiVuInterfaceSettings { Remote = true };

            // An empty address gives only the "must be provided" error, not the "invalid" error as
            // well.
            settings.IpAddress = "";
            Assert.Equal(new[] { "TCP/IP address must be provided" },
                settings.ValidationResult.Errors.Select(e => e.ErrorMessage));
            settings.IpAddress = "host";
            Assert.Equal("TCP/IP address invalid", settings.ValidationResult.Errors.Single().ErrorMessage);
            settings.IpAddress = "pc1";
            Assert.True(settings.ValidationResult.IsValid);

            var copy = (QuantumDesignMultiVuInterfaceSettings)settings.Copy();
            Assert.Equal(settings, copy);
            copy.Remote = false;
            Assert.NotEqual(settings, copy);
            // The log string is a header followed by one tab-indented line per member, each ending
            // in a newline.
            Assert.Equal("Interface Quantum Design MultiVu:\n\tIpAddress=pc1\n\tRemote=True\n", settings.BuildLogString());
        }
    }
}
