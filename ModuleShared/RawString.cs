/*
 * Wraps log text that has already been localised. The private constructor means instances only
 * come from the implicit conversions, which translate.
 */
using System;

namespace ModuleShared
{
	public class RawString
	{
		public string Value { get; }

		private RawString(string str)
		{
			Value = str;
		}

		public static implicit operator RawString(string str) => new RawString(LogLocalization.LocaliseString(str));
		public static implicit operator RawString(FormattableString formattable) => new RawString(LogLocalization.LocaliseFormattable(formattable));

		public override string ToString()
		{
			return Value;
		}
	}

}
