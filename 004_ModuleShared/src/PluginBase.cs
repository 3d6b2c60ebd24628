using Newtonsoft.Json;
using System.Reflection;

namespace ModuleShared;

public abstract class PluginBase
{
	public virtual bool HasFrontendContent => false;

	/// <summary>
	/// The plugin name is its namespace, so each plugin type needs to be in a namespace.
	/// </summary>
	public string Name => GetType().Namespace!;
	public virtual Task PostInitAsync()
	{
		return Task.CompletedTask;
	}

	/// <summary>
	/// When the attribute is absent this is empty, never null.
	/// </summary>
	public IEnumerable<string> Dependencies => GetType().GetCustomAttribute<AMPDependencyAttribute>()?.DependsOn ?? Enumerable.Empty<string>();

	public IEnumerable<string> PluginSuppressions => GetType().GetCustomAttribute<SuppressPluginsAttribute>()?.ToSuppress ?? Enumerable.Empty<string>();

	public virtual IEnumerable<SettingStore> SettingStores { get; } = Array.Empty<SettingStore>();
}

public abstract class AppModule : PluginBase
{
	public abstract Task<(IApplicationWrapper, WebMethodsBase)> InitAsync();
}

public abstract class AMPPlugin : PluginBase
{
	public abstract Task<WebMethodsBase> InitAsync();

	public Task InitEmbeddedAsync()
	{
		// This runs the same initialisation but discards the returned web methods.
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
