using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using InstanceManagerPlugin;
using Newtonsoft.Json;

namespace CaldaNix.AMP.CLI
{
    /// <summary>
    /// The release manifest for a platform: per release stream, the versions on offer with their
    /// latest build. Only a copy already cached in the data directory is read; nothing is fetched.
    /// </summary>
    public class VersionManifest
    {
        public Dictionary<string, Stream> Streams { get; set; }

        public class Stream
        {
            public IEnumerable<Release> Versions { get; set; }
        }

        public class Release
        {
            public Version Version { get; set; }
            public string LatestBuild { get; set; }
        }

        /// <summary>
        /// The cached manifest (manifest-&lt;platform&gt;.json in the cache), or null when there is none.
        /// </summary>
        public static async Task<VersionManifest> GetCachedPlatformManifest(string platform, bool waitForCompletion)
        {
            var path = Path.Combine(LocalInstanceManager.DataDirectory, "cache", $"manifest-{platform}.json");
            return File.Exists(path) ? JsonConvert.DeserializeObject<VersionManifest>(await File.ReadAllTextAsync(path)) : null;
        }
    }
}
