namespace ModuleShared;

/// <summary>
/// Marks a method of a WebMethodsBase class as callable through the web API.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class JSONMethodAttribute : Attribute
{
}

/// <summary>
/// The permission a caller needs: a node name, or a value of an enum that carries
/// [PermissionNodeName].
/// </summary>
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequiresPermissionsAttribute : Attribute
{
	public RequiresPermissionsAttribute(string PermissionNode) => this.PermissionNode = PermissionNode;

	public RequiresPermissionsAttribute(object EnumValue)
	{
		this.EnumValue = EnumValue as Enum;
		PermissionNode = EnumValue?.ToString();
	}

	public string PermissionNode { get; private set; }

	public Enum EnumValue { get; private set; }
}

[AttributeUsage(AttributeTargets.Parameter)]
public sealed class ParameterDescriptionAttribute : Attribute
{
	public ParameterDescriptionAttribute(string Description) => this.Description = Description;

	public string Description { get; private set; }
}

/// <summary>
/// Offers a web method as an action on a user in the user list.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class UserActionAttribute : Attribute
{
	public UserActionAttribute(string Name) => this.Name = Name;

	public string Name { get; private set; }
}
