/*
 * Lets authentication code ask whether an instance is suspended or a registered target, and get a
 * websocket address from an instance id and token.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;

namespace ModuleShared.Authentication;

public interface IInstanceAuthInfoProvider
{
    public bool InstanceIsSuspended(Guid instanceId, out Guid targetId);
    public bool InstanceIsRegisteredADSTarget(Guid? instanceId);

    public Uri InstanceWebsocketUrl(Guid instanceId, string token);
}
