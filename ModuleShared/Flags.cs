/*
 * Bit-flag enums for startup behaviour, supported operating systems and supported stores, so
 * values combine with bitwise OR and are tested bit by bit.
 */
namespace ModuleShared;

[Flags]
public enum StartupMode {
	[EnumDisplayName("Do Nothing")]
	DoNothing		     = 0b0000_0000,
	[EnumDisplayName("Update")]
	UpdateApplication    = 0b0000_0001,
	[EnumDisplayName("Start")]
	StartApplication     = 0b0000_0010,
	[EnumDisplayName("Update and Start")]
	UpdateAndStart	     = UpdateApplication | StartApplication,
	[EnumDisplayName("")]
	OneShot			     = 0b0001_0000,
	[EnumDisplayName("")]
	SkipThisTime	     = 0b0010_0000
}

[Flags]
public enum SupportedOS {
	None	= 0,
	Windows = 1 << 0,
	Linux   = 1 << 1,
	MacOS   = 1 << 2,
	BSD		= 1 << 3,
	Other   = 1 << 4,
	LinuxDocker = 1 << 5,
	/// <summary>
	/// All is every OS bit above, 1+2+4+8+16+32 = 63.
	/// </summary>
	All		= Windows | Linux | MacOS | BSD | Other | LinuxDocker
}

[Serializable]
[Flags]
public enum SupportedStores {
	None			= 0,
	SteamWorkshop	= 1 << 0,
	CurseForge		= 1 << 1,
	Modrinth		= 1 << 2,
	Spiget			= 1 << 3,
	PaperHangar		= 1 << 4,
	Thunderstore	= 1 << 5
}
