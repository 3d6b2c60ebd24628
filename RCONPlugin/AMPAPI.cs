/*
 * Wraps the panel's JSON web API: every call posts its parameters as one JSON object to
 * API/{Module}/{Method} under BaseURI and returns the reply parsed as a JObject. The nested
 * API_Core keeps a reference to its AMPAPI and maps Login and SendConsoleMessage onto such calls,
 * using anonymous parameter objects. The HttpClient and JsonSerializer are static, so all
 * instances share them and their default headers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModuleShared;

namespace RCONPlugin;

public class AMPAPI
{
    public AMPAPI(Uri RemoteUri)
    {
        BaseURI = RemoteUri;
        Core = new(this);
        // Clearing first stops the shared client from collecting duplicate headers when several
        // instances are built.
        ampWCL.DefaultRequestHeaders.Clear();
        ampWCL.DefaultRequestHeaders.Add("Accept", "application/json");
        ampWCL.DefaultRequestHeaders.Add("User-Agent", "BRIVIVIA/AMPAPI");
    }

    private static readonly HttpClient ampWCL = new();
    private static readonly JsonSerializer json = new();
    public Uri BaseURI { get; private set; }
    public string LoginToken { get; set; }

    public API_Core Core { get; private set; }

    private async Task<JObject> GetResponseDynamic(string Module, string Method, object Parameters = null)
    {
        Uri APIAddress = new(BaseURI, $"API/{Module}/{Method}");
        JObject callParams = Parameters is null ? new() : JObject.FromObject(Parameters);
        // The session ID comes from the current AmpSession, not from LoginToken, and falls back to
        // an empty string; Add throws if Parameters already has a SESSIONID property.
        callParams.Add("SESSIONID", JToken.FromObject(AmpSession.Current?.RemoteAuthToken?.ToString() ?? string.Empty));
        try
        {
            using HttpResponseMessage response = await ampWCL.PostAsync(APIAddress, new StringContent(callParams.ToString())).ConfigureAwait(false);
            await using Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using StreamReader streamReader = new(stream);
            using JsonTextReader jsonTextReader = new(streamReader);
            return (JObject)json.Deserialize(jsonTextReader);
        }
        catch (HttpRequestException ex)
        {
            Utilities.DefaultLogger.Error($"Failure communicating with {BaseURI} - check that the host is available and reachable.");
            Utilities.DefaultLogger.WriteExceptionDebug(ex);
            // Both handlers log and then rethrow, so callers still receive the original exception.
            throw;
        }
        catch (Exception ex)
        {
            Utilities.DefaultLogger.Error($"Failure parsing API response for {Module}.{Method}");
            Utilities.DefaultLogger.WriteException(ex);
            throw;
        }
    }

    public class API_Core
    {
        private readonly AMPAPI remote;

        internal API_Core(AMPAPI remote)
        {
            this.remote = remote;
        }

        public async Task<JToken> Login(string username, string password, string token, bool rememberMe) =>
            await remote.GetResponseDynamic("Core", "Login", new { username, password, token, rememberMe });
        public async Task<JToken> SendConsoleMessage(string message) =>
            await remote.GetResponseDynamic("Core", "SendConsoleMessage", new { message });
    }
}
