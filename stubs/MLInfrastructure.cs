// Working replacement for the platform maker's infrastructure library, which cannot be had here:
// physical quantities with real unit conversion, enum and number helpers, the validator base over
// FluentValidation, weak event handlers, ids and logging. Only the members the plug-in calls exist.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using FluentValidation;
using PrisaDex.MLInfrastructure.Enums;

namespace PrisaDex.MLInfrastructure
{
    /// <summary>Marks what scripts may call.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ScriptableAttribute : Attribute
    {
    }

    /// <summary>Base of the validators; FluentValidation does the work.</summary>
    public abstract class FluentValidator<T> : AbstractValidator<T>
    {
    }

    public static class MathHelper
    {
        private const double Tolerance = 1e-10;

        public static bool AreEqual(double a, double b) =>
            a.Equals(b) || Math.Abs(a - b) <= Tolerance * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));

        public static bool AreEqual(double? a, double? b) =>
            a.HasValue && b.HasValue ? AreEqual(a.Value, b.Value) : a.HasValue == b.HasValue;

        public static bool IsWithinRange(double value, double min, double max, double tolerance) =>
            value >= min - tolerance && value <= max + tolerance;
    }

    public static class EnumExtensions
    {
        /// <summary>The [Description] text of an enum value, else its name.</summary>
        public static string GetDescription(this Enum value)
        {
            var name = value.ToString();
            var field = value.GetType().GetField(name);
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? name;
        }

        /// <summary>The values of an enum type, each with its description, for a choice list.</summary>
        public static List<KeyValuePair<string, Enum>> ToKeyValueList(this Type enumType) =>
            Enum.GetValues(enumType).Cast<Enum>()
                .Select(value => new KeyValuePair<string, Enum>(value.GetDescription(), value))
                .ToList();
    }

    public static class Utilities
    {
        /// <summary>
        /// Subscribes the handler without the source holding the handler's owner alive: once the
        /// owner is collected, the subscription removes itself at the next event.
        /// </summary>
        public static void AddWeakPropertyChangedHandler(this INotifyPropertyChanged source, PropertyChangedEventHandler handler)
        {
            var target = new WeakReference(handler.Target);
            var method = handler.Method;
            PropertyChangedEventHandler relay = null;
            relay = (sender, e) =>
            {
                var owner = target.Target;
                if (owner == null && !method.IsStatic)
                    source.PropertyChanged -= relay;
                else
                    method.Invoke(owner, new[] { sender, e });
            };
            source.PropertyChanged += relay;
        }
    }

    /// <summary>A magnetic field with its units.</summary>
    [TypeConverter(typeof(FieldConverter))]
    public sealed class Field : Quantity<FieldUnits>
    {
        public Field(double? value, FieldUnits units) : base(value, units)
        {
        }

        public static Field Oersted(double value) => new Field(value, FieldUnits.Oersted);

        public static Field Tesla(double value) => new Field(value, FieldUnits.T);

        public Field ConvertTo(FieldUnits units) =>
            new Field(Value * OerstedPer(Units) / OerstedPer(units), units);

        private static double OerstedPer(FieldUnits units) => units == FieldUnits.T ? 10000 : 1;
    }

    /// <summary>A temperature with its units.</summary>
    [TypeConverter(typeof(TemperatureConverter))]
    public sealed class Temperature : Quantity<TemperatureUnits>
    {
        private const double ZeroCelsiusInKelvin = 273.15;

        public Temperature(double? value, TemperatureUnits units) : base(value, units)
        {
        }

        public static Temperature Kelvin(double value) => new Temperature(value, TemperatureUnits.Kelvin);

        public Temperature ConvertTo(TemperatureUnits units)
        {
            var kelvin = Units == TemperatureUnits.Celsius ? Value + ZeroCelsiusInKelvin : Value;
            return new Temperature(units == TemperatureUnits.Celsius ? kelvin - ZeroCelsiusInKelvin : kelvin, units);
        }
    }

    public abstract class Quantity<TUnits> where TUnits : Enum
    {
        protected Quantity(double? value, TUnits units)
        {
            Value = value;
            Units = units;
        }

        public double? Value { get; }

        public TUnits Units { get; }

        public override bool Equals(object obj) =>
            obj is Quantity<TUnits> other && other.GetType() == GetType() &&
            Units.Equals(other.Units) && Nullable.Equals(Value, other.Value);

        public override int GetHashCode() => Value.GetHashCode() ^ Units.GetHashCode();

        public override string ToString() =>
            $"{Value?.ToString(CultureInfo.CurrentCulture) ?? "--"} {Units.GetDescription()}";

        public string ToPreferredString() => ToPreferredString("{0}");

        /// <summary>The value and units put into the given format, for example "{0}/s".</summary>
        public string ToPreferredString(string format) => string.Format(CultureInfo.CurrentCulture, format, ToString());
    }

    /// <summary>Reads a field or temperature from text such as "1.5 T" or "300 K", for entry boxes.</summary>
    public abstract class QuantityConverter<TUnits> : TypeConverter where TUnits : Enum
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (!(value is string text))
                return base.ConvertFrom(context, culture, value);
            var parts = text.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            var number = double.Parse(parts[0], culture ?? CultureInfo.CurrentCulture);
            var symbol = parts.Length > 1 ? parts[1].Trim() : null;
            var units = Enum.GetValues(typeof(TUnits)).Cast<TUnits>()
                .FirstOrDefault(u => symbol == null || u.GetDescription() == symbol || u.ToString() == symbol);
            return Create(number, units);
        }

        protected abstract object Create(double value, TUnits units);
    }

    public sealed class FieldConverter : QuantityConverter<FieldUnits>
    {
        protected override object Create(double value, FieldUnits units) => new Field(value, units);
    }

    public sealed class TemperatureConverter : QuantityConverter<TemperatureUnits>
    {
        protected override object Create(double value, TemperatureUnits units) => new Temperature(value, units);
    }
}

namespace PrisaDex.MLInfrastructure.Enums
{
    public enum FieldUnits
    {
        [Description("Oe")] Oersted,
        [Description("Oe")] Oe = Oersted,
        [Description("T")] T
    }

    public enum TemperatureUnits
    {
        [Description("K")] Kelvin,
        [Description("K")] K = Kelvin,
        [Description("°C")] Celsius
    }

    public static class UnitsExtensions
    {
        public static Field CreateField(this FieldUnits units, double value) => new Field(value, units);

        public static Temperature CreateTemperature(this TemperatureUnits units, double value) => new Temperature(value, units);
    }
}

namespace PrisaDex.MLInfrastructure.Types
{
    public static class EngineeringNotationWithUnitPrefix
    {
        private const string Prefixes = "yzafpnµm kMGTPEZY";

        /// <summary>
        /// The value with the given significant digits and a power of a thousand written as a unit
        /// prefix, for example 1500 with 4 digits as "1.500 k".
        /// </summary>
        public static string ToEngineeringNotationWithUnitPrefix(double value, int significantDigits)
        {
            int exponent = value == 0 || double.IsNaN(value) || double.IsInfinity(value)
                ? 0
                : (int)Math.Floor(Math.Log10(Math.Abs(value)) / 3) * 3;
            exponent = Math.Max(-24, Math.Min(24, exponent));
            double mantissa = value / Math.Pow(10, exponent);
            int integerDigits = mantissa == 0 ? 1 : (int)Math.Floor(Math.Log10(Math.Abs(mantissa))) + 1;
            int decimals = Math.Max(0, significantDigits - Math.Max(1, integerDigits));
            string prefix = exponent == 0 ? string.Empty : Prefixes[exponent / 3 + 8].ToString();
            return mantissa.ToString("F" + decimals, CultureInfo.CurrentCulture) + " " + prefix;
        }
    }
}

namespace PrisaDex.MLInfrastructure.Models
{
    /// <summary>Marks a member that older saved files hold and that is read from them but not written.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class JsonDeserializeOnlyAttribute : Attribute
    {
    }
}

namespace PrisaDex.MLInfrastructure.Services
{
    public static class UniqueIdService
    {
        private static readonly Dictionary<string, int> LastIds = new Dictionary<string, int>();

        /// <summary>The next number in the sequence kept for the given name, starting at 1.</summary>
        public static int GetNextId(string name)
        {
            lock (LastIds)
            {
                LastIds.TryGetValue(name, out var last);
                return LastIds[name] = last + 1;
            }
        }
    }
}

namespace PrisaDex.MLInfrastructure.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message)
        {
        }
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    public enum Category { Debug, Exception, Info, Warn }

    public enum Priority { None, High, Medium, Low }

    public interface ILoggerFacade
    {
        void Log(string message, Category category, Priority priority);
    }

    /// <summary>The platform's log, written to the trace listeners.</summary>
    public sealed class TraceLogger : ILoggerFacade
    {
        public void Log(string message, Category category, Priority priority) =>
            Trace.WriteLine($"{DateTime.Now:O} {category} {priority}: {message}");
    }
}

namespace PrisaDex.MLInfrastructure.PrismExtensions
{
    using Prism.Regions;

    public static class NavigationUtility
    {
        /// <summary>The navigation callback the settings pages use: a failed navigation is traced.</summary>
        public static void Callback(NavigationResult result)
        {
            if (result.Error != null)
                Trace.WriteLine($"Navigation failed: {result.Error}");
        }
    }
}
