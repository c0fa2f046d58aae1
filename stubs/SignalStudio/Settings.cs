// Stand-in for the Signal Studio host framework: its settings, converters and their extensions,
// written from their callers in src/ (the host is not available here).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace SignalStudio
{
    public abstract class Setting
    {
        protected Setting(string name)
        {
            this.Name = name;
        }

        public string Name { get; private set; }

        public ModelBase Owner { get; set; }

        public abstract object CommonValue { get; }

        internal TypeConverter ValueConverter { get; set; }

        // As the host's property grid shows the value: through the converter, in the context of its model.
        public override string ToString()
        {
            if (this.ValueConverter == null)
            {
                return Convert.ToString(this.CommonValue, CultureInfo.InvariantCulture);
            }

            return this.ValueConverter.ConvertToString(new OwnerContext(this.Owner), CultureInfo.InvariantCulture, this.CommonValue);
        }

        private class OwnerContext : ITypeDescriptorContext
        {
            public OwnerContext(object instance)
            {
                this.Instance = instance;
            }

            public object Instance { get; private set; }

            public IContainer Container
            {
                get { return null; }
            }

            public PropertyDescriptor PropertyDescriptor
            {
                get { return null; }
            }

            public bool OnComponentChanging()
            {
                return true;
            }

            public void OnComponentChanged()
            {
            }

            public object GetService(Type serviceType)
            {
                return null;
            }
        }
    }

    public class Setting<T> : Setting
    {
        private T value;

        public Setting(string name)
            : base(name)
        {
        }

        public T Value
        {
            get { return this.value; }
            set { this.value = this.Coerce(value); }
        }

        public override object CommonValue
        {
            get { return this.value; }
        }

        public Setting<T> Init(T value)
        {
            this.Value = value;
            return this;
        }

        protected virtual T Coerce(T value)
        {
            return value;
        }
    }

    public class BoolSetting : Setting<bool>
    {
        public BoolSetting(string name)
            : base(name)
        {
        }

        public new BoolSetting Init(bool value)
        {
            base.Init(value);
            return this;
        }
    }

    public class EnumSetting<T> : Setting<T>
    {
        public EnumSetting(string name)
            : base(name)
        {
        }

        public new EnumSetting<T> Init(T value)
        {
            base.Init(value);
            return this;
        }
    }

    public class DoubleSetting : Setting<double>
    {
        private double resolution;

        public DoubleSetting(string name)
            : base(name)
        {
        }

        public double Min { get; private set; } = double.MinValue;

        public double Max { get; private set; } = double.MaxValue;

        public DoubleSetting Init(double value, double min, double max, double resolution = 0)
        {
            this.Min = min;
            this.Max = max;
            this.resolution = resolution;
            this.Value = value;
            return this;
        }

        protected override double Coerce(double value)
        {
            if (this.resolution > 0)
            {
                value = Math.Round(value / this.resolution) * this.resolution;
            }

            return Math.Max(this.Min, Math.Min(this.Max, value));
        }
    }

    public class Int32Setting : Setting<int>
    {
        private int min = int.MinValue;
        private int max = int.MaxValue;
        private int[] validValues;

        public Int32Setting(string name)
            : base(name)
        {
        }

        public Int32Setting Init(int value, int min, int max)
        {
            this.min = min;
            this.max = max;
            this.Value = value;
            return this;
        }

        public Int32Setting ValidValues(int[] values)
        {
            this.validValues = values;
            return this;
        }

        // Clamped into [min, max], then down to the nearest valid value where the setting has a list.
        protected override int Coerce(int value)
        {
            value = Math.Max(this.min, Math.Min(this.max, value));
            if (this.validValues != null && !this.validValues.Contains(value))
            {
                value = this.validValues.Where(v => v <= value).DefaultIfEmpty(this.validValues.Min()).Max();
            }

            return value;
        }
    }

    // The host's extensions. The fluent part that every kind of setting shares returns the setting's own type;
    // display name, category, order, visibility and read-only state are for the host's property grid,
    // which is not here: they are taken and not kept.
    public static class Extensions
    {
        public static TSetting Text<TSetting>(this TSetting setting, string displayName, string category) where TSetting : Setting
        {
            return setting;
        }

        public static TSetting DisplayIndex<TSetting>(this TSetting setting, int index) where TSetting : Setting
        {
            return setting;
        }

        public static TSetting Visible<TSetting>(this TSetting setting, bool visible) where TSetting : Setting
        {
            return setting;
        }

        public static TSetting ReadOnly<TSetting>(this TSetting setting, bool readOnly) where TSetting : Setting
        {
            return setting;
        }

        public static TSetting Converter<TSetting>(this TSetting setting, TypeConverter converter) where TSetting : Setting
        {
            setting.ValueConverter = converter;
            return setting;
        }

        public static string To<TConverter>(this double value) where TConverter : TypeConverter, new()
        {
            return new TConverter().ConvertToString(null, CultureInfo.InvariantCulture, value);
        }

        public static T Model<T>(this ITypeDescriptorContext context) where T : class
        {
            return context == null ? null : context.Instance as T;
        }

        public static int ToInt32(this string text, int fallback = 0)
        {
            int result;
            return int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : fallback;
        }

        public static bool Contains<T>(this IEnumerable<T> items, T item)
        {
            return Enumerable.Contains(items, item);
        }
    }

    // A value with its unit and an SI prefix: 10e6 Hz is "10 MHz"; digits fixes the decimals, else up to six.
    public class UnitConverter : TypeConverter
    {
        private readonly string unit;
        private readonly int digits;

        protected UnitConverter(string unit, int digits = -1)
        {
            this.unit = unit;
            this.digits = digits;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType != typeof(string) || !(value is double))
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }

            double number = (double)value;
            int exponent = number == 0 ? 0 : (int)Math.Floor(Math.Log10(Math.Abs(number)) / 3) * 3;
            exponent = Math.Max(-3, Math.Min(9, exponent));
            string prefix = "m kMG".Substring(exponent / 3 + 1, 1).Trim();
            string format = this.digits < 0 ? "0.######" : "F" + this.digits;
            return (number / Math.Pow(10, exponent)).ToString(format, CultureInfo.InvariantCulture) + " " + prefix + this.unit;
        }
    }

    public class Frequency : UnitConverter
    {
        public Frequency()
            : base("Hz")
        {
        }

        protected Frequency(int digits)
            : base("Hz", digits)
        {
        }
    }

    public class Frequency<TDigits> : Frequency
    {
        public Frequency()
            : base(int.Parse(typeof(TDigits).Name.Substring(1), CultureInfo.InvariantCulture))
        {
        }
    }

    public static class Digit
    {
        public sealed class D0
        {
        }
    }

    public class Voltage : UnitConverter
    {
        public Voltage()
            : base("V")
        {
        }
    }

    public class SampleClock : UnitConverter
    {
        public SampleClock()
            : base("Sa/s")
        {
        }
    }
}
