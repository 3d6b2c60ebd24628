/*
 * Turns text into a value of a requested runtime type, returning null when the text cannot be read
 * as that type. The first request for a type builds a parsing delegate and caches it in a
 * concurrent dictionary, so later calls skip the type inspection. The delegate is chosen by
 * checking, in order, Nullable wrappers, a fixed set of framework types, enums, generic types and
 * finally the TypeCode. Numbers are parsed in the invariant culture, while DateTime and
 * DateTimeOffset try the current culture first and then the invariant one. CoerceOrThrow adds an
 * exception on top of the null result.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;

namespace ModuleShared
{
    /// <summary>
    /// Lets you quickly and easily turn text into another type.
    /// </summary>
    public static class TypeCoercion
    {
        /// <summary>
        /// Built delegates keyed by target type; entries are never removed, so each requested type
        /// stays cached for the process lifetime.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Func<string, object>> _coercers = new();
        private static readonly CultureInfo Culture = CultureInfo.InvariantCulture;
        /// <summary>
        /// AssumeLocal makes text without zone information parse as local time.
        /// </summary>
        private const DateTimeStyles DateStyles =
            DateTimeStyles.AllowLeadingWhite
            | DateTimeStyles.AllowTrailingWhite
            | DateTimeStyles.AllowInnerWhite
            | DateTimeStyles.AssumeLocal;

        /// <summary>
        /// Attempt to coerce a string into the type provided in intoType.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="intoType"></param>
        /// <returns></returns>
        public static object CoerceOrNull(string source, Type intoType)
        {
            ArgumentNullException.ThrowIfNull(intoType);

            // When threads race on a new type, GetOrAdd may run BuildCoercer more than once but
            // keeps only one delegate. Building only creates delegates and, for Nullable types,
            // fills the cache for the inner type.
            var func = _coercers.GetOrAdd(intoType, BuildCoercer);

            return func(source);
        }

        /// <summary>
        /// Attempt to coerce a string into the type provided in intoType. Throws an exception when coercion fails.
        /// </summary>
        /// <param name="source"></param>
        /// <param name="intoType"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static object CoerceOrThrow(string source, Type intoType)
        {
            // Any null result throws, even where null is a normal outcome: a null source for
            // string, blank text for Nullable types or Uri, or blank text for enums.
            return CoerceOrNull(source, intoType) ?? throw new ArgumentException($"'{source}' is not a valid {intoType}.");
        }

        private static Func<string, object> BuildCoercer(Type intoType)
        {
            // Nullable handling
            var underlying = Nullable.GetUnderlyingType(intoType);
            // Nullable<T> reuses the cached coercer for T and adds only a blank check. Blank text
            // gives null (no value) instead of T's own blank default, such as Guid.Empty or
            // TimeSpan.Zero.
            if (underlying != null)
            {
                var inner = _coercers.GetOrAdd(underlying, BuildCoercer);
                return s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return null;
                    return inner(s);
                };
            }

            // Common framework types with targeted parsing
            if (intoType == typeof(string))
                return s => s;

            // Accepts 1/0, true/false, yes/y/on and no/n/off, case-insensitive after trimming;
            // anything else, blank text included, gives null.
            if (intoType == typeof(bool))
                return s => TryParseBool(s, out var v) ? v : null;

            // Blank text maps to Guid.Empty rather than null; other text that is not a valid Guid
            // gives null.
            if (intoType == typeof(Guid))
                return s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return Guid.Empty;
                    return Guid.TryParse(s, out var g) ? g : null;
                };

            // The current culture is tried before the invariant one, so an ambiguous numeric date
            // is read day-first or month-first depending on the machine's culture settings.
            if (intoType == typeof(DateTime))
                return s =>
                {
                    // Handle JS-style epoch wrappers explicitly
                    if (TryParseJsDateToLocal(s, out var js))
                        return js;

                    // First, try parsing with the culture's own formatting (supports "en-GB", "en-US", etc.)
                    if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateStyles, out var cur))
                        return cur;

                    // Fallback: invariant culture (common API/ISO-friendly format)
                    if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateStyles, out var inv))
                        return inv;

                    return null;
                };

            // Uses the same culture order as DateTime but without the epoch wrapper; AssumeLocal
            // supplies the local offset when the text has none.
            if (intoType == typeof(DateTimeOffset))
                return s =>
                {
                    if (DateTimeOffset.TryParse(s, CultureInfo.CurrentCulture, DateStyles, out var cur))
                        return cur;
                    if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateStyles, out var inv))
                        return inv;
                    return null;
                };

            // Blank text means zero; other text is parsed in the invariant culture, so "1:30:00"
            // gives one hour thirty minutes.
            if (intoType == typeof(TimeSpan))
                return s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return TimeSpan.Zero;
                    return TimeSpan.TryParse(s, Culture, out var t) ? t : null;
                };

            if (intoType == typeof(Version))
                return s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return new Version(0, 0, 0, 0);
                    return Version.TryParse(s, out var v) ? v : null;
                };

            // Relative URIs are accepted too, so most non-blank text, even a bare word, succeeds
            // as a relative Uri.
            if (intoType == typeof(Uri))
                return s =>
                {
                    if (string.IsNullOrWhiteSpace(s))
                        return null;
                    return Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out var uri) ? uri : null;
                };

            if (intoType == typeof(IPAddress))
                return s =>
                {
                    // Only null or empty text maps to IPAddress.Any; whitespace-only text goes to
                    // TryParse, fails and gives null.
                    if (string.IsNullOrEmpty(s))
                        return IPAddress.Any;
                    return IPAddress.TryParse(s, out var ip) ? ip : null;
                };

            if (intoType.IsEnum)
                return BuildEnumCoercer(intoType);

            // Reached only by non-Nullable generic types, because Nullable was handled first. Text
            // goes to Json.NET only when its first non-blank character opens an object, array or
            // string, and any deserialization error becomes null.
            if (intoType.IsGenericType)
                return s =>
                {
                    if (!LooksLikeJson(s))
                        return null;

                    try
                    {
                        return JsonConvert.DeserializeObject(s, intoType);
                    }
                    catch
                    {
                        return null;
                    }
                };

            // Generic conversion based on TypeCode with span-friendly parsing for numerics
            var typeCode = Type.GetTypeCode(intoType);
            // Types with no case here, such as sbyte, fall to the Convert.ChangeType branch at the
            // end.
            return typeCode switch
            {
                TypeCode.Int32 => s => TryParseInt32(s, out var v) ? v : null,
                TypeCode.Int64 => s => TryParseInt64(s, out var v) ? v : null,
                TypeCode.Int16 => s => TryParseInt16(s, out var v) ? v : null,
                TypeCode.Byte => s => TryParseByte(s, out var v) ? v : null,
                TypeCode.UInt32 => s => TryParseUInt32(s, out var v) ? v : null,
                TypeCode.UInt64 => s => TryParseUInt64(s, out var v) ? v : null,
                TypeCode.UInt16 => s => TryParseUInt16(s, out var v) ? v : null,
                TypeCode.Single => s => TryParseSingle(s, out var v) ? v : null,
                TypeCode.Double => s => TryParseDouble(s, out var v) ? v : null,
                TypeCode.Decimal => s => TryParseDecimal(s, out var v) ? v : null,
                TypeCode.DateTime => s => DateTime.TryParse(s, Culture, DateStyles, out var v) ? v : null,
                TypeCode.Char => s =>
                {
                    // The text is trimmed first, so " x " gives 'x', while blank text or more than
                    // one character gives null; a space character can never be produced.
                    if (string.IsNullOrWhiteSpace(s))
                        return null;
                    var span = s.AsSpan().Trim();
                    if (span.Length == 1)
                        return span[0];
                    return null;
                }
                ,
                _ => s =>
                {
                    // Convert.ChangeType runs in the invariant culture; any failure, such as a
                    // type it cannot convert to, is swallowed and returns null.
                    if (string.IsNullOrWhiteSpace(s))
                        return null;
                    try
                    {
                        return Convert.ChangeType(s, intoType, Culture);
                    }
                    catch
                    {
                        return null;
                    }
                }
            };
        }

        /// <summary>
        /// Builds the parser once per enum type and captures the underlying integral TypeCode, so
        /// numeric text is range-checked against that type.
        /// </summary>
        private static Func<string, object> BuildEnumCoercer(Type enumType)
        {
            var underlying = System.Enum.GetUnderlyingType(enumType);
            var underlyingTypeCode = Type.GetTypeCode(underlying);

            return s =>
            {
                if (string.IsNullOrWhiteSpace(s))
                    return null;

                var span = s.AsSpan().Trim();
                // Only an optional sign followed by digits counts as numeric, so "5.0" falls
                // through to name matching and fails there.
                if (LooksNumeric(span))
                {
                    if (!TryParseIntegral(span, underlyingTypeCode, out var num))
                        return null;

                    // Enum.ToObject does not require a defined member, so "99" yields value 99
                    // even when no member has it. "300" for a byte-based enum fails parsing
                    // instead and gives null.
                    return System.Enum.ToObject(enumType, num);
                }

                // Non-numeric: try textual enum parsing (e.g., "Canon", "FujiFilm", "MinoltaKonica_minolta")
                // Case-insensitive match is practical for consoles and keeps UX friendly.
                if (System.Enum.TryParse(enumType, span.ToString(), ignoreCase: true, out var obj))
                    return obj;

                return null;
            };
        }

        /// <summary>
        /// Looks only at the first non-whitespace character, not at whether the rest is valid JSON;
        /// malformed text is caught by the caller's try/catch.
        /// </summary>
        private static bool LooksLikeJson(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (!char.IsWhiteSpace(c))
                {
                    return c == '{' || c == '[' || c == '"';
                }
            }
            return false;
        }

        private static bool TryParseBool(string s, out bool value)
        {
            value = false;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            var span = s.AsSpan().Trim();

            // Single-character "1" and "0" are checked here; the letters "y" and "n" are matched
            // further down.
            if (span.Length == 1)
            {
                char c = span[0];
                if (c == '1')
                {
                    value = true; return true;
                }
                if (c == '0')
                {
                    value = false; return true;
                }
            }

            if (span.Equals("true".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = true; return true;
            }
            if (span.Equals("false".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = false; return true;
            }

            if (span.Equals("yes".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("y".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("on".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = true; return true;
            }
            if (span.Equals("no".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("n".AsSpan(), StringComparison.OrdinalIgnoreCase) ||
                span.Equals("off".AsSpan(), StringComparison.OrdinalIgnoreCase))
            {
                value = false; return true;
            }

            return false;
        }

        // Handles common JS serialize formats:
        // - /Date(1764374400000)/ (ms)
        // - /Date(1764374400000+0000)/ (ms with offset)
        // - Date(1764374400000) (ms)
        // - /Date(-1725307200000)/
        private static bool TryParseJsDateToLocal(string s, out DateTime dt)
        {
            // Recognises "/Date(ms)/" and "Date(ms)", with optional surrounding whitespace. Any
            // other text returns false, so the caller moves on to culture parsing.
            dt = default;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            var span = s.AsSpan().Trim();

            const string StartSlash = "/Date(";
            const string Start = "Date(";
            const string EndSlash = ")/";
            const string End = ")";

            if (span.StartsWith(StartSlash, StringComparison.OrdinalIgnoreCase))
            {
                // Once the "/Date(" prefix matches, the text must end in ")/"; "/Date(5)" is
                // rejected rather than retried under the shorter form.
                if (!span.EndsWith(EndSlash, StringComparison.Ordinal))
                    return false;
                span = span.Slice(StartSlash.Length, span.Length - StartSlash.Length - EndSlash.Length).Trim();
            }
            else if (span.StartsWith(Start, StringComparison.OrdinalIgnoreCase))
            {
                if (!span.EndsWith(End, StringComparison.Ordinal))
                    return false;
                span = span.Slice(Start.Length, span.Length - Start.Length - End.Length).Trim();
            }
            else
            {
                return false;
            }

            // Older Microsoft serializers sometimes include an offset: /Date(1764374400000+0000)/
            int offIndex = IndexOfOffsetStart(span);
            // A trailing offset is cut off and ignored, because the milliseconds already count
            // from the UTC epoch. Example: "1000+0200" is cut at index 4 to "1000".
            if (offIndex >= 0)
                span = span.Slice(0, offIndex).Trim();

            if (span.Length == 0)
                return false;

            // Value is UTC epoch milliseconds, negative before 1970.
            if (!long.TryParse(span, NumberStyles.Integer, Culture, out var value))
                return false;

            // Example: "/Date(86400000)/" gives one day after the Unix epoch in UTC, which is then
            // converted to local time. A value beyond DateTime's range makes AddMilliseconds throw
            // instead of returning false.
            DateTime utc = DateTime.UnixEpoch.AddMilliseconds(value);

            dt = utc.ToLocalTime();
            return true;
        }

        // Returns index of the first '+' or '-' that starts an offset (not part of digits)
        private static int IndexOfOffsetStart(ReadOnlySpan<char> span)
        {
            // A sign seen before any digit is the number's own sign, so "-1725307200000" returns
            // -1 and keeps its minus.
            bool seenDigit = false;
            for (int i = 0; i < span.Length; i++)
            {
                char c = span[i];
                if (c >= '0' && c <= '9')
                {
                    seenDigit = true;
                    continue;
                }
                // Only treat +/- as an offset after we've seen digits (handles leading '-', which is a sign for negative values)
                if (seenDigit && (c == '+' || c == '-'))
                    return i;
            }
            return -1;
        }


        /// <summary>
        /// Allows one optional leading sign followed by at least one digit: "-3" and "+7" pass,
        /// while "+" alone and empty text fail.
        /// </summary>
        private static bool LooksNumeric(ReadOnlySpan<char> span)
        {
            if (span.Length == 0) return false;
            int i = 0;
            if (span[0] == '+' || span[0] == '-') i = 1;
            if (i >= span.Length) return false;
            for (; i < span.Length; i++)
            {
                char ch = span[i];
                if (ch < '0' || ch > '9') return false;
            }
            return true;
        }

        /// <summary>
        /// Parses into the exact integral type and boxes it so Enum.ToObject gets the right width.
        /// Out-of-range text, such as "-1" for an unsigned type, returns false.
        /// </summary>
        private static bool TryParseIntegral(ReadOnlySpan<char> span, TypeCode typeCode, out object boxed)
        {
            boxed = null;
            switch (typeCode)
            {
                case TypeCode.SByte:
                    if (sbyte.TryParse(span, NumberStyles.Integer, Culture, out var sbv)) { boxed = sbv; return true; }
                    return false;
                case TypeCode.Byte:
                    if (byte.TryParse(span, NumberStyles.Integer, Culture, out var bv)) { boxed = bv; return true; }
                    return false;
                case TypeCode.Int16:
                    if (short.TryParse(span, NumberStyles.Integer, Culture, out var i16)) { boxed = i16; return true; }
                    return false;
                case TypeCode.UInt16:
                    if (ushort.TryParse(span, NumberStyles.Integer, Culture, out var ui16)) { boxed = ui16; return true; }
                    return false;
                case TypeCode.Int32:
                    if (int.TryParse(span, NumberStyles.Integer, Culture, out var i32)) { boxed = i32; return true; }
                    return false;
                case TypeCode.UInt32:
                    if (uint.TryParse(span, NumberStyles.Integer, Culture, out var ui32)) { boxed = ui32; return true; }
                    return false;
                case TypeCode.Int64:
                    if (long.TryParse(span, NumberStyles.Integer, Culture, out var i64)) { boxed = i64; return true; }
                    return false;
                case TypeCode.UInt64:
                    if (ulong.TryParse(span, NumberStyles.Integer, Culture, out var ui64)) { boxed = ui64; return true; }
                    return false;
                // Any non-integral code returns false, which the enum coercer reports as null.
                default:
                    return false;
            }
        }

        /// <summary>
        /// The integer helpers share one pattern: blank text fails, and the rest is trimmed and
        /// parsed with NumberStyles.Integer in the invariant culture. So "1,000" and "0x10" fail,
        /// while " -42 " gives -42.
        /// </summary>
        private static bool TryParseInt32(string s, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return int.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseInt64(string s, out long value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return long.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseInt16(string s, out short value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return short.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseByte(string s, out byte value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return byte.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseUInt32(string s, out uint value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return uint.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseUInt64(string s, out ulong value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return ulong.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseUInt16(string s, out ushort value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return ushort.TryParse(span, NumberStyles.Integer, Culture, out value);
        }

        private static bool TryParseSingle(string s, out float value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            // Float and double also accept thousands separators and exponents: "1,234.5" gives
            // 1234.5 and "1e3" gives 1000. The invariant culture keeps '.' as the decimal point.
            return float.TryParse(span, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, Culture, out value);
        }

        private static bool TryParseDouble(string s, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            return double.TryParse(span, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, Culture, out value);
        }

        private static bool TryParseDecimal(string s, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(s))
                return false;
            var span = s.AsSpan().Trim();
            // NumberStyles.Number allows thousands separators and a decimal point but not
            // exponents, so "1e3" fails for decimal.
            return decimal.TryParse(span, NumberStyles.Number, Culture, out value);
        }
    }
}
