/*
 * Marker attribute for methods; it holds no data, so only its presence can be checked.
 */
using System;
namespace ModuleShared;

[AttributeUsage(AttributeTargets.Method)]
public sealed class RunTaskAsynchronouslyAttribute : Attribute
{
    public RunTaskAsynchronouslyAttribute()
	{
	}
}
