/*
 * Lists virtualization and container environments; only some members carry a display-name
 * attribute.
 */
namespace ModuleShared;

/// <summary>
/// Values are implicit, counting from 0 in declaration order, so inserting a member shifts every
/// later value.
/// </summary>
public enum VirtualizationType {
	[EnumDisplayName("None/Bare Metal")]
	None,
	VMware,
	[EnumDisplayName("VMware ESX")]
	VMwareESX,
    VirtualBox,
	Xen,
	[EnumDisplayName("QEMU KVM")]
	QEMU_KVM,
	OpenVZ,
	HyperV,
	Docker,
	Podman,
	LXC,
	[EnumDisplayName("Windows Subsystem for Linux")]
	WSL,
	ProxmoxVM,
	[EnumDisplayName("Proxmox LXC Container")]
	ProxmoxLXC
}
