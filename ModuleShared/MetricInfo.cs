/*
 * Carries one reported measurement, a raw value against a maximum, along with its units, display
 * colours and short name, and derives a clamped percentage from the two numbers. Equality and the
 * hash cover the two values, the units and the three colours, but not ShortName.
 */
using Newtonsoft.Json;

namespace ModuleShared;

public sealed class MetricInfo : IEquatable<MetricInfo>
{
    public int RawValue { get; set; }
    public int MaxValue { get; set; }

    public int Percent
    {
        get
        {
            // A zero or negative value or maximum gives 0, and a value at or above the maximum
            // gives 100, so the result stays within 0 to 100.
            if (RawValue <= 0 || MaxValue <= 0)
                return 0;
            if (MaxValue <= RawValue)
                return 100;
            // The fraction is truncated, not rounded: 3 of 8 is 37.5 and yields 37.
            return (int)(((float)RawValue / MaxValue) * 100);
        }
    }

    public string Units { get; set; } = "";
    public string Color { get; set; }
    public string Color2 { get; set; }
    public string Color3 { get; set; }
    public string ShortName { get; set; }


    public override bool Equals(object obj)
    {
        if (obj is MetricInfo m)
        {
            return Equals(m);
        }

        return false;
    }

    public bool Equals(MetricInfo other)
    {
        return
            RawValue == other.RawValue
            && MaxValue == other.MaxValue
            && Units == other.Units
            && Color == other.Color
            && Color2 == other.Color2
            && Color3 == other.Color3;
    }

    public override int GetHashCode()
    {
        var hashCode = -1043886837;
        hashCode = hashCode * -1521134295 + RawValue.GetHashCode();
        hashCode = hashCode * -1521134295 + MaxValue.GetHashCode();
        hashCode = hashCode * -1521134295 + (Units?.GetHashCode() ?? 0);
        hashCode = hashCode * -1521134295 + (Color?.GetHashCode() ?? 0);
        hashCode = hashCode * -1521134295 + (Color2?.GetHashCode() ?? 0);
        hashCode = hashCode * -1521134295 + (Color3?.GetHashCode() ?? 0);
        return hashCode;
    }
}
