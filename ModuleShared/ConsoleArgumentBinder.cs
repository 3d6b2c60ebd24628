using System.Collections.Generic;
using System.Reflection;

namespace ModuleShared;

/// <summary>
/// Pure binding logic for console command arguments. Takes the argument strings
/// already parsed (quotes handled) from one console command invocation plus
/// the method's parameter list and produces the method's argument array,
/// or an error describing why binding failed. Has no knowledge of the contexts
/// module, user session, or console output — all those concerns live in the caller.
///
/// Missing arguments with defaults are applied as the parameter default.
/// Missing arguments without defaults are requested via the <c>promptForValue</c> callback.
/// A <see cref="Dictionary{String,String}"/> parameter receives
/// the named arguments of the invocation.
/// </summary>
public static class ConsoleArgumentBinder {
    /// <summary>
    /// supplied is indexed by parameter position, and a Dictionary parameter still occupies a slot.
    /// For parameters (Dictionary, int), the int reads supplied[1], not supplied[0].
    /// </summary>
    public static BindResult Bind(ParameterInfo[] parameters, IReadOnlyList<string> supplied,
                                  Dictionary<string, string> namedArgs, Func<ParameterInfo, string> promptForValue) {
        var values = new List<object>(parameters.Length);

        for (var i = 0; i < parameters.Length; i++) {
            var parameter = parameters[i];

            if (parameter.ParameterType == typeof(Dictionary<string, string>)) {
                values.Add(namedArgs);
                continue;
            }

            string raw;
            if (i < supplied.Count) {
                raw = supplied[i];
            } else if (parameter.HasDefaultValue) {
                values.Add(parameter.DefaultValue);
                continue;
            } else {
                // A null answer from the prompt yields a null value, which fails below for
                // non-nullable value types.
                raw = promptForValue(parameter);
            }

            var value = raw != null ? raw.CoerceInto(parameter.ParameterType) : null;

            // A null value fails only non-nullable value types. Reference types and Nullable<T>
            // receive null. A null raw shows as '' in the message.
            if (value == null && parameter.ParameterType.IsValueType && Nullable.GetUnderlyingType(parameter.ParameterType) == null)
                return new BindResult { Error = $"'{raw}' is not a valid value for the '{parameter.Name}' argument." };

            values.Add(value);
        }

        return new BindResult { Values = values.ToArray() };
    }

    public sealed class BindResult {
        public object[] Values { get; init; }
        public string Error { get; init; }
        /// <summary>
        /// Success depends only on Error being null.
        /// </summary>
        public bool Success => Error == null;
    }
}
