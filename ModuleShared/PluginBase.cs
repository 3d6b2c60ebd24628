/*
 * Gives plugins and application modules a common base: a name taken from the plugin type's
 * namespace, dependencies and suppressions read from attributes on that type, and setting stores.
 * AppModule routes the newer async entry points to the older synchronous Init and PostInit, so a
 * module can override either style.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace ModuleShared;

public abstract class PluginBase
{
	public virtual bool HasFrontendContent => false;

	/// <summary>
	/// Plugins are identified by namespace, so two plugin types in one namespace share a name.
	/// </summary>
	public string Name => GetType().Namespace!;
	public virtual Task PostInitAsync()
	{
		return Task.CompletedTask;
	}

	public IEnumerable<string> Dependencies => GetType().GetCustomAttribute<AMPDependencyAttribute>()?.DependsOn ?? Enumerable.Empty<string>();

	public IEnumerable<string> PluginSuppressions => GetType().GetCustomAttribute<SuppressPluginsAttribute>()?.ToSuppress ?? Enumerable.Empty<string>();

	public virtual IEnumerable<SettingStore> SettingStores { get; } = Array.Empty<SettingStore>();
}

public abstract class AppModule : PluginBase
{
	/// <summary>
	/// Modules override either this or the older Init.
	/// </summary>
	public virtual Task<(IApplicationWrapper appWrapper, WebMethodsBase wm)> InitAsync()
	{
		// The default async path calls the synchronous Init, so a module overriding neither gets
		// the NotImplementedException below.
		Init(out var appWrapper, out var wm);
		return Task.FromResult((appWrapper, wm));
	}

	public virtual void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods) =>
		throw new NotImplementedException($"{GetType().FullName} overrides neither InitAsync nor Init");

	public virtual void PostInit()
	{
	}

	public override Task PostInitAsync()
	{
		// Forwards to PostInit so modules that override only the synchronous form are still
		// called.
		PostInit();
		return Task.CompletedTask;
	}
}

public abstract class AMPPlugin : PluginBase
{
	public abstract Task<WebMethodsBase> InitAsync();

	public Task InitEmbeddedAsync()
	{
		// Returns the Task<WebMethodsBase> as a plain Task, so callers wait for initialization but
		// do not receive the web methods.
		return InitAsync();
	}
}

#region EmbeddableAttribute
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class EmbeddablePlugin : Attribute
{
	public EmbeddablePlugin()
	{
	}
}
#endregion
