/*
 * Contract for components that provision asynchronously and expose their provisioning state.
 */
namespace ModuleShared.Provisioning;

public interface ISupportProvisioning {
	public ProvisionStates ProvisioningState { get; }
	public Task<bool> Provision();
}

public enum ProvisionStates {
	NotProvisioned,
	InProgress,
	Provisioned,
	Aborted,
	MissingPrerequisite
}
