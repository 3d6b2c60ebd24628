/*
 * Marks events with a description and, optionally, a static check that decides for each instance
 * whether the event is available.
 */
using System;
namespace ModuleShared;

[AttributeUsage(AttributeTargets.Event)]
public sealed class ScheduleableEventAttribute : Attribute
{
	private readonly Func<object, bool> EventAvailableDelegate;

    public ScheduleableEventAttribute(string Description = "", Type EventAvailableDelegateType = null, string EventAvailableDelegateName = null)
	{
		this.Description = Description;

		// A check is bound only when both a type and a method name are given. CreateDelegate looks
		// up a static method of that name and throws if none can be bound as Func<object, bool>.
		if (EventAvailableDelegateType is not null && EventAvailableDelegateName is not null) {
			EventAvailableDelegate = Delegate.CreateDelegate(typeof(Func<object, bool>), EventAvailableDelegateType, EventAvailableDelegateName) as Func<object, bool>;
		}
	}

	public string Description { get; private set; }

    /// <summary>
    /// With no check bound, every instance counts as available.
    /// </summary>
    public bool IsEventAvailable(object instance) => EventAvailableDelegate == null || EventAvailableDelegate.Invoke(instance);
}
