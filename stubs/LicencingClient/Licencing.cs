// Stand-in for the licensing client and its licence server, which cannot be had here. It always
// refuses: every key is reported as not existing, so nothing that needs a licence goes ahead.
using System.Net;
using System.Threading.Tasks;
using ModuleShared;

namespace CubeCoders.LicencingClient
{
    public class Licencing
    {
        public static string ServerUri { get; set; }

        public Licencing(ILogger log = null, IPAddress externalIP = null)
        {
        }

        /// <summary>
        /// Always null: the licence server refuses every key.
        /// </summary>
        public Task<LicenceInfo> GetLicenceInfo(string key) => Task.FromResult<LicenceInfo>(null);

        public class LicenceInfo
        {
            public string ProductName { get; set; }
            public string GradeName { get; set; }
            public System.Guid Grade { get; set; }
            public int Usage { get; set; }
        }
    }
}
