using System;
using System.Net;
using System.Text.RegularExpressions;

namespace ModuleShared
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Adds numerous helper methods to the string class
    /// </summary>
    public static partial class StringExtensions
    {
        public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

        public static bool IsNotNullOrWhiteSpace(this string? value) => !string.IsNullOrWhiteSpace(value);

        /// <summary>
        /// Matches "date(123)" or "Date(123)"; the digits are captured in group 1.
        /// </summary>
        [GeneratedRegex("^[dD]ate\\((\\d+)\\)?$")]
        private static partial Regex MatchJsDateRegex();
        
        
        /// <summary>
        /// Tests if a string matches a given regular expression
        /// </summary>
        /// <param name="check">The string to test the matcher on</param>
        /// <param name="pattern">The regular expression to test</param>
        /// <param name="options">Options to apply to the regular expression matcher</param>
        /// <returns>True on successful match, false otherwise</returns>
        public static bool IsMatch(this string check, string pattern, RegexOptions options = RegexOptions.None) {
            // A null input is matched as the empty string instead of throwing.
            return Regex.IsMatch(check ?? "", pattern, options);
        }

        /// <summary>
        /// Tests if a string matches a given prepared RegEx pattern (faster than above)
        /// </summary>
        /// <param name="check">The string to test the matcher on</param>
        /// <param name="regex">The precompiled regex used to check for matching</param>
        /// <returns>True on successful match, false otherwise</returns>
        public static bool IsMatch(this string check, Regex regex) {
            return regex.IsMatch(check ?? "");
        }

        /// <summary>
        /// Tests if a matches a given regular expression, and returns the matches
        /// </summary>
        /// <param name="check">The string to test the matched on</param>
        /// <param name="pattern">The regular expression to test</param>
        /// <param name="match">The match data from the regular expression</param>
        /// <returns>True on match, false otherwise</returns>
        public static bool Match(this string check, string pattern, out Match match) {
            Match temp = Regex.Match(check ?? "", pattern);
            match = temp;
            return temp.Success;
        }

        /// <summary>
        /// Tests if a matches a given regular expression, and returns the matches (faster than above)
        /// </summary>
        /// <param name="check">The string to test the matched on</param>
        /// <param name="regex">The precompiled regex used to check for matching</param>
        /// <param name="match">The match data from the regular expression</param>
        /// <returns>True on match, false otherwise</returns>
        public static bool Match(this string check, Regex regex, out Match match) {
            Match temp = regex.Match(check ?? "");
            match = temp;
            return temp?.Success == true;
        }

        /// <summary>
        /// Takes a string in CamelCase format and replaces it with a space seperated string that is human readable.
        /// </summary>
        /// <param name="original">The string to convert</param>
        /// <returns>A human readable space seperated string</returns>
        public static string DeCamelCase(this string original) {
            // Splits at each lower-to-upper boundary and before the last capital of an acronym,
            // e.g. "HTTPServer" becomes "HTTP Server".
            return original.RegexReplace(@"([a-z])([A-Z]+$)|([A-Z]+)([A-Z])|([a-z])([A-Z])", "$1$3$5 $2$4$6", RegexOptions.None);
        }

        /// <summary>
        /// An extension for the <see cref="Regex.Replace(String, String, String, RegexOptions)"/> method
        /// </summary>
        /// <param name="original">The string to evaluate the regular expression on</param>
        /// <param name="pattern">The regular expression</param>
        /// <param name="replacement">The replacement string</param>
        /// <param name="options">Options for matching such as ignore case</param>
        /// <returns>The new string</returns>
        public static string RegexReplace(this string original, string pattern, string replacement, RegexOptions options = RegexOptions.None) {
            return Regex.Replace(original, pattern, replacement, options);
        }

        /// <summary>
        /// Checks if this string contains a given value with a specific StringComparison rule.
        /// </summary>
        /// <param name="original">The string to check against</param>
        /// <param name="value">The value to look Ffor</param>
        /// <param name="comparisonType">The type of string comparison to use</param>
        /// <returns>True if this string contains a substring that matches using the StringComparison rule, false otherwise</returns>
        public static bool Contains(this string original, string value, StringComparison comparisonType) {
            // Throws on a null original, unlike the IsMatch helpers.
            return original.IndexOf(value, 0, comparisonType) > -1;
        }

        /// <summary>
        /// A string extension that splits a string by a new separator value.
        /// </summary>
        /// <param name="original">The string to be split</param>
        /// <param name="separator">The seperator character to use</param>
        /// <param name="options">Options for the splitting process such as removing seperators</param>
        /// <returns>An array of strings split by the given seperator</returns>
        public static string[] Split(this string original, string separator, StringSplitOptions options = StringSplitOptions.None) {
            return original.Split([separator], options);
        }

        /// <summary>
        /// Removes terminal control codes from a string
        /// </summary>
        /// <param name="original">The string containing terminal control codes</param>
        public static string StripANSI(this string original) {
            return original.RegexReplace(@"\e\[(\d+;)*(\d+)?[ABCDHJKfmsu]|\e\[?[?\>\=\da-z]+", string.Empty);
        }

        /// <summary>
        /// Attempts to parse data from a string, trying increasingly complex datatypes until one succeeds
        /// </summary>
        /// <param name="Value">The string to attempt parsing</param>
        /// <returns>True or False; false if the value couldn't be determined</returns>
        public static bool GetBool(this string Value) {
            if (string.IsNullOrWhiteSpace(Value))
                return false;

            // The listed words are checked case-insensitively before falling back to
            // bool.TryParse.
            switch (Value.ToLowerInvariant()) {
                case "on":
                case "yes":
                case "true":
                case "1":
                case "y":
                    return true;
                case "no":
                case "off":
                case "false":
                case "0":
                case "n":
                    return false;

            }

            bool result;
            bool.TryParse(Value, out result);
            // Any unrecognised text gives false, because TryParse leaves result false when it
            // fails.
            return result;
        }

        /// <summary>
        /// A string extension that coerces a string into the target type.
        /// </summary>
        /// <typeparam name="T">The type to convert to.</typeparam>
        /// <param name="source">The string value to attempt conversion against</param>
        /// <returns>The user string converted to the requested value</returns>
        public static T CoerceInto<T>(this string source) {
            // Throws when T is a non-nullable value type and the coercion returns null.
            return (T)TypeCoercion.CoerceOrNull(source, typeof(T));
        }

        /// <summary>
        /// A string extension that coerces a string into the target type.
        /// </summary>
        /// <param name="source">The string value to attempt conversion against</param>
        /// <param name="intoType">The type to convert to.</param>
        /// <returns>The user string converted to the requested value</returns>
        public static object CoerceInto(this string source, Type intoType) {
            return TypeCoercion.CoerceOrNull(source, intoType);
        }

        /// <summary>
        /// A string extension that coerces a string into the target type.
        /// </summary>
        /// <param name="source">The string value to attempt conversion against</param>
        /// <param name="intoType">The type to convert to.</param>
        /// <returns>The user string converted to the requested value</returns>
        [Obsolete("Use TypeCoercion.CoerceOrNull instead")]
        public static object CoerceIntoOLD(this string source, Type intoType) {
            Type checkType = intoType;
            bool isEnum = false;
            object deserializedValue = null;

            // Every generic type other than Nullable<T> is treated as JSON, not only lists.
            bool IsGenericList = intoType.IsGenericType && intoType.GetGenericTypeDefinition() != typeof(Nullable<>);

            if(IsGenericList) {
                try {
                    return Newtonsoft.Json.JsonConvert.DeserializeObject(source, intoType);
                } catch {
                    return null;
                }
            }

            if(intoType.IsGenericType && intoType.GetGenericTypeDefinition() == typeof(Nullable<>)) {
                checkType = Nullable.GetUnderlyingType(intoType);
            }

            // Compared with checkType, so a nullable bool takes the GetBool path too.
            if (intoType == typeof(string))
                return source;

            if (checkType == typeof(bool))
                return GetBool(source);

            // For enums, checkType becomes the underlying integral type so numeric strings can be
            // converted before Enum.ToObject.
            if (checkType.BaseType == typeof(Enum)) {
                checkType = Enum.GetUnderlyingType(checkType);
                isEnum = true;
            }

            if(checkType == typeof(DateTime)) {
                var match = MatchJsDateRegex().Match(source);
                if(match.Success) {
                    if(!long.TryParse(match.Groups[1].Value, out long milisecs))
                        throw new ArgumentException(source + " is not a valid DateTime");

                    DateTime result = DateTime.UnixEpoch.AddMilliseconds(milisecs).ToLocalTime();
                    deserializedValue = result;
                } else {

                    DateTime result;
                    if(DateTime.TryParse(source, out result)) {
                        deserializedValue = result;
                    } else {
                        throw new ArgumentException(source + " is not a valid DateTime");
                    }
                }
                return deserializedValue;
            }

            if(checkType == typeof(Version)) {
                if(string.IsNullOrWhiteSpace(source)) {
                    deserializedValue = new Version(0, 0, 0, 0);
                } else {
                    Version result;
                    if(Version.TryParse(source, out result)) {
                        deserializedValue = result;
                    } else {
                        throw new ArgumentException(source + " is not a valid Version");
                    }
                }
                return deserializedValue;
            }

            if(checkType == typeof(Guid)) {
                if(string.IsNullOrWhiteSpace(source)) {
                    // Empty input gives Guid.Empty instead of an error.
                    deserializedValue = Guid.Empty;
                } else {
                    Guid result;
                    if(Guid.TryParse(source, out result)) {
                        deserializedValue = result;
                    } else {
                        throw new ArgumentException(source + " is not a valid Guid");
                    }
                }
                return deserializedValue;
            }

            if(checkType == typeof(Uri)) {
                Uri result;
                if(!Uri.TryCreate(source, UriKind.RelativeOrAbsolute, out result)) {
                    throw new ArgumentException(source + " is not a valid Uri");
                }
                deserializedValue = result;
                return deserializedValue;
            }

            if(checkType == typeof(IPAddress)) {
                if(string.IsNullOrEmpty(source)) {
                    // Empty input means the any-address.
                    return IPAddress.Any;
                }

                IPAddress ip;
                if (!IPAddress.TryParse(source,out ip)) {
                    throw new ArgumentException(source + " is not a valid IPAddress");
                }

                deserializedValue = ip;
                return deserializedValue;
            }

            // Empty input gives null for the remaining types, including value types.
            if (string.IsNullOrEmpty(source)) {
                return deserializedValue;
            }

            if (isEnum) {
                // Numeric text is treated as the enum's underlying value, and any other text is
                // parsed as a member name without regard to case.
                if (source.IsMatch(@"^\d+$")) {
                    deserializedValue = Convert.ChangeType(source, checkType);
                    deserializedValue = Enum.ToObject(intoType, deserializedValue);
                } else {
                    deserializedValue = Enum.Parse(intoType, source, true);
                }
            } else {
                deserializedValue = Convert.ChangeType(source, checkType);
            }

            return deserializedValue;
        }
    }
}
