/*
 * Holds a privilege count alongside one privilege entry.
 */
namespace ModuleShared;

internal struct TOKEN_PRIVILEGES {
	public uint PrivilegeCount;
	public LUID_AND_ATTRIBUTES Privileges;
}
