/*
 * Opens ports by creating UPnP mappings on a gateway through Open.Nat rather than changing a local
 * firewall. The constructor starts device discovery in the background; on success the device is
 * stored, DiscoveryComplete is raised and the wait handle is set. Each operation first waits on
 * that handle and fails, or yields nothing, when no device turned up, so calls made during
 * discovery wait instead of failing. Ranges become one mapping per port, since port ranges are not
 * native here.
 */
using InstanceManagerPlugin;
using ModuleShared;
using Open.Nat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FirewallManagerPlugin
{
	public class PortForwardingFW : IFirewallManager
	{
		public string Name => "UPnP Port Forwarding";

		public bool SupportsBothProtocolsInSingleRule => false;

		public bool SupportsNativePortRanges => false;

		public event EventHandler<EventArgs> DiscoveryComplete;

		/// <summary>
		/// Each instance has its own handle, set when its own discovery found a device. Being
		/// manual-reset, it stays set once set.
		/// </summary>
		readonly EventWaitHandle Wait = new(false, EventResetMode.ManualReset);

		/// <summary>
		/// Milliseconds, used both to cancel discovery and as the wait limit of every operation.
		/// </summary>
		private readonly int discoveryTimeout = 3000;

		private NatDevice Device;

		private const string TimedoutMsg = "Firewall operation timed out due to lack of available UPnP device.";

		public PortForwardingFW()
		{
			// Not awaited, so the constructor returns before discovery finishes.
			Task.Run(Setup);
		}

		private async Task Setup()
		{
			var nat = new NatDiscoverer();
			var strSource = new CancellationTokenSource(discoveryTimeout);

			try
			{
				// Other exceptions are swallowed by the bare catch below; the handle then stays
				// unset and every later call waits the full timeout.
				Device = await nat.DiscoverDeviceAsync(PortMapper.Upnp, strSource);
				DiscoveryComplete?.Invoke(this, EventArgs.Empty);
				Wait.Set();
			}
			catch (NatDeviceNotFoundException)
			{
				Utilities.DefaultLogger.Warning("No PMP device responded.");
			}
			catch { }
		}

		/// <returns>Whether the firewall type is available</returns>
		public bool Test() => WaitForAvailibility();

		private bool WaitForAvailibility()
			=> Wait.WaitOne(discoveryTimeout);

		public Task<ActionResult> AddRule(FirewallRule rule)
			=> AddRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

		public Task<ActionResult> AddRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			if (!WaitForAvailibility())
				return Task.FromResult(ActionResult.FailureReason(TimedoutMsg));

			int range = Range < 1 ? 1 : Range;
			for (var i = 0; i < range; i++)
			{
				int port = Port + i;
				// Public and private port are equal; success is judged by reading the mapping
				// back, and the loop stops at the first port with no mapping, leaving earlier
				// ports mapped.
				Device.CreatePortMapAsync(new Mapping(Protocol, port, port, 0, Comment)).UnwrapTask();
				var result = Device.GetSpecificMappingAsync(Protocol, port).UnwrapTask();
				if (result == null)
					return Task.FromResult(ActionResult.Failure);
			}

			return Task.FromResult(ActionResult.Success);
		}

		public async Task<ActionResult> DeleteRule(FirewallRule rule)
			=> await DeleteRule(rule.Protocol, rule.Port, rule.Comment, rule.Range);

		public async Task<ActionResult> DeleteRule(PortProtocol Protocol, int Port, string Comment = "", int Range = 1)
		{
			if (!WaitForAvailibility())
				return ActionResult.FailureReason(TimedoutMsg);

			int range = Range < 1 ? 1 : Range;
			for (var i = 0; i < range; i++)
			{
				int port = Port + i;
				await Device.DeletePortMapAsync(new Mapping(Protocol, port, port, Comment));
			}

			return ActionResult.Success;
		}

		public IEnumerable<FirewallRule> GetFirewallRules()
		{
			if (!WaitForAvailibility())
				yield break;

			// Expired mappings are skipped; each remaining mapping is reported as a single port
			// with range 1.
			var mappings = Device.GetAllMappingsAsync().UnwrapTask().Where(r => !r.IsExpired());

			foreach (var rule in mappings)
			{
				yield return new()
				{
					Comment = rule.Description,
					Protocol = rule.Protocol,
					Ipprotocol = NetProtocol.Auto,
					Port = rule.PublicPort,
					Range = 1
				};
			}
		}
	}
}
