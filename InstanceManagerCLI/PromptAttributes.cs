/*
 * Declares two attributes that may only be applied to method parameters: one carries a text value
 * and one carries no data.
 */
using System;

using CaldaNix.AMP.CLI;

namespace InstanceManagerCLI
{
	[AttributeUsage(AttributeTargets.Parameter)]
	internal sealed class PromptTextAttribute : Attribute
	{
		public PromptTextAttribute(string Text)
		{
			this.Text = Text;
		}

		/// <summary>
		/// The private setter means the constructor is the only place this value is set.
		/// </summary>
		public string Text { get; private set; }
	}

	[AttributeUsage(AttributeTargets.Parameter)]
	internal sealed class ConfirmValueAttribute : Attribute
	{
		public ConfirmValueAttribute()
		{
		}
	}
}
