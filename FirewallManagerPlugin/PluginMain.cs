/*
 * Registers a single platform firewall manager as a feature during initialisation and returns no
 * web methods. The manager is chosen in order: Windows first, then ufw unless its status reports
 * inactive, then firewalld, then iptables, and NullFirewall when none of these tools is found.
 */
using ModuleShared;
using System;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
	public class PluginMain : AMPPlugin
	{
		readonly IFeatureManager features;

		public PluginMain(IFeatureManager features)
		{
			this.features = features;
		}

		public override bool HasFrontendContent => false;

		public override Task<WebMethodsBase> InitAsync()
		{
			var firewall = GetPlatformFirewallManager();
			features.RegisterFeature(firewall);
			return Task.FromResult<WebMethodsBase>(null);
		}

		public static IFirewallManager GetPlatformFirewallManager()
		{
			if (OperatingSystem.IsWindows())
				return new WindowsFirewall();

			// Any "status" output containing "inactive" skips ufw even when it is installed,
			// letting firewalld or iptables be chosen instead.
			if (Utilities.GetEnvPathContaining("ufw") is var ufwPath
					&& !string.IsNullOrWhiteSpace(ufwPath)
					&& !Utilities.GetUtilityOutput(ufwPath, "status").Trim().Contains("inactive"))
			{
				return new UfwFirewall();
			}

			if (!string.IsNullOrWhiteSpace(Utilities.GetEnvPathContaining("firewall-cmd")))
				return new FirewallDFirewall();

			if (!string.IsNullOrWhiteSpace(Utilities.GetEnvPathContaining("iptables")))
				return new IptablesFirewall();

			return new NullFirewall();
		}
	}
}
