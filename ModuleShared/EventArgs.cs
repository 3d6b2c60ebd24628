/*
 * Generic event data wrapping one value, which, unlike CancelableEventArgs, stays settable after
 * construction.
 */
using System;
namespace ModuleShared;

public class EventArgs<T> : EventArgs
{
	public EventArgs()
	{
	}

	public EventArgs(T Data) => this.Data = Data;

	public T Data { get; set; }
}
