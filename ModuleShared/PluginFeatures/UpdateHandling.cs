/*
 * Interfaces for components that check for a newer version and raise an event, and for components
 * that report diagnostic key-value data.
 */
using System.Xml.Serialization;

namespace ModuleShared.PluginFeatures;

public interface IAMPUpdateHandler
{
	public event EventHandler<UpdateAvailableEventArgs> NewVersionAvailable;
	public Task<bool> CheckLatestVersion();
	public bool UpdateDataAvailable { get; }
}

public interface IDiagnosticsProvider
{
	public Dictionary<string, object> GetDiagnosticsInfo();
}
