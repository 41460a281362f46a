// Stand-in for BepInEx.Configuration's ConfigDescription, AcceptableValueBase and
// AcceptableValueRange<T>: a setting's description and the range its value is clamped to.
using System;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // Unlike BepInEx, whose ConfigDescription throws ArgumentNullException for a null
            // description, this stub takes null as an empty description.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            return v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }

        /// <summary>
        /// BepInEx begins this text with "# " so that it reads as a comment line in the file; this
        /// stub leaves that prefix out.
        /// </summary>
        public override string ToDescriptionString() => "Acceptable value range: From " + MinValue + " to " + MaxValue;
    }
}
