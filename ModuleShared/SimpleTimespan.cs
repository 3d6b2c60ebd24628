/*
 * Stores a duration as separate whole days, hours, minutes and seconds, and converts it to and
 * from TimeSpan. It formats the value either as d:hh:mm:ss, which TryParse and Parse read back, or
 * as a rough human phrase. Equality compares the four fields, and the operators go through it so
 * that null compares without throwing. COORD is a separate sequential-layout struct of two shorts.
 */
using System.Runtime.InteropServices;

namespace ModuleShared;

[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
internal struct COORD
{
    public short X;
    public short Y;

    public COORD(short x, short y)
    {
        X = x;
        Y = y;
    }
}

public sealed class SimpleTimespan : IEquatable<SimpleTimespan>
{
    public int Days { get; set; }
    public int Hours { get; set; }
    public int Minutes { get; set; }
    public int Seconds { get; set; }

    /// <summary>
    /// Sub-second parts are dropped: a TimeSpan of 1 day 2:03:04.5 gives 1, 2, 3, 4.
    /// </summary>
    public static SimpleTimespan FromTimespan(TimeSpan t)
    {
        return new()
        {
            Days = t.Days,
            Hours = t.Hours,
            Minutes = t.Minutes,
            Seconds = t.Seconds,
        };
    }

    public TimeSpan ToTimespan() => new TimeSpan(Days, Hours, Minutes, Seconds);

    public override bool Equals(object obj)
    {
        return Equals(obj as SimpleTimespan);
    }

    public bool Equals(SimpleTimespan other)
    {
        return other is not null &&
               Days == other.Days &&
               Hours == other.Hours &&
               Minutes == other.Minutes &&
               Seconds == other.Seconds;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Days, Hours, Minutes, Seconds);
    }

    public override string ToString()
    {
        // Hours, minutes and seconds are padded to two digits but days are not, so 1 day 2:03:04
        // prints as 1:02:03:04.
        return $"{Days}:{Hours.ToString().PadLeft(2, '0')}:{Minutes.ToString().PadLeft(2, '0')}:{Seconds.ToString().PadLeft(2, '0')}";
    }

    public string ApproximateString()
    {
        var weeks = this.Days / 7;
        var modDays = this.Days % 7;
        // From 14 days on, whole weeks and the remaining days are shown, so 17 days gives "2
        // weeks, 3 days". Below that the two largest units are used, counting hours only from 2
        // upward, so 1 day 5 hours reads as hours and minutes.
        if (this.Days > 13)
            return $"{weeks} week{(weeks > 1 ? "s" : "")}, {modDays} days";

        if (this.Days >= 2)
            return $"{this.Days} days, {this.Hours} hour{(this.Hours > 1 ? "s" : "")}";

        if (this.Hours >= 2)
            return $"{this.Hours} hours, {this.Minutes} minute{(this.Minutes > 1 ? "s" : "")}";

        return $"{this.Minutes} minute{(this.Minutes > 1 ? "s" : "")}";
    }

    public static bool operator ==(SimpleTimespan left, SimpleTimespan right)
    {
        return EqualityComparer<SimpleTimespan>.Default.Equals(left, right);
    }

    public static bool operator !=(SimpleTimespan left, SimpleTimespan right)
    {
        return !(left == right);
    }

    public static bool TryParse(String s, out SimpleTimespan result)
    {
        result = null;
        var parts = s.Split(':');
        // Exactly four colon-separated parts are required, each parsing as an integer; values are
        // not range-checked, so 0:25:00:00 is accepted.
        if (parts.Length != 4)
            return false;

        if (int.TryParse(parts[0], out var days) &&
            int.TryParse(parts[1], out var hours) &&
            int.TryParse(parts[2], out var minutes) &&
            int.TryParse(parts[3], out var seconds))
        {
            result = new SimpleTimespan
            {
                Days = days,
                Hours = hours,
                Minutes = minutes,
                Seconds = seconds
            };
            return true;
        }
        else
        {
            return false;
        }
    }

    public static SimpleTimespan Parse(String s)
    {
        if (!TryParse(s, out var result))
        {
            throw new FormatException("The input string does not have the correct format.");
        }

        return result;
    }
}
