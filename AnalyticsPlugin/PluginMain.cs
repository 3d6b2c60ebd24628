using MaxMind.Db;
using ModuleShared;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;

namespace AnalyticsPlugin;

public class PluginMain : AMPPlugin, IUpdateInterval
{
    private const string GeoIPDataFile = "geoip-data.mmdb.gz";

    private readonly Settings _settings;
    private readonly ILogger log;
    private readonly IDataStoreProvider datastore;
    private readonly IRunningTasksManager tasks;
    private readonly IAMPInstanceInfo info;
    private readonly IApplicationWrapper application;

    private Reader? geoIPReader;

    public PluginMain(ILogger log, IConfigSerializer config, IApplicationWrapper application, IDataStoreProvider datastore, IRunningTasksManager tasks, IAMPInstanceInfo info)
    {
        this.log = log;
        this.datastore = datastore;
        this.tasks = tasks;
        this.info = info;
        this.application = application;

        _settings = config.Load<Settings>();
        // Record types are registered before PurgeOldRecords so the tables exist for the delete
        // queries.
        datastore.RegisterRecordType<UserSession>();
        datastore.RegisterRecordType<UserAction>();
        datastore.RegisterRecordType<MetricsHistory>();
        // Purges once at startup; Tick also purges on the hour.
        PurgeOldRecords();
    }

    public override Task<WebMethodsBase?> InitAsync()
    {
        if (application is IHasSimpleUserList userList)
        {
            // With a Pro licence, demo rows are removed before real sessions are recorded; without
            // it, no join or leave handlers are attached.
            if (info.HasFeature(LicenceFeatures.All_Pro))
            {
                DeleteDemoData();
                userList.UserLeaves += UserList_UserLeaves;
                userList.UserJoins += UserList_UserJoins;
            }
            else
            {
                // Called on every start without Pro; generation resumes from the latest stored
                // session date.
                DemoDataGenerator.PopulateDemoData(datastore);
            }
            // Until this finishes, geoIPReader is null and lookups return "XX".
            _ = Task.Run(SetupGeoIP); // Do GeoIP setup concurrently

            return Task.FromResult((WebMethodsBase?)new WebMethods(datastore, _settings, info));
        }

        return Task.FromResult((WebMethodsBase?)null);
    }

    /// <summary>
    /// Try to get a country name form a two-letter ISO3166 Alpha2 two-letter country code
    /// </summary>
    /// <param name="code">String to try to convert</param>
    /// <param name="CountryName">
    /// Will be set to the English name of the country if successful.
    /// Will be set to code if unsuccessful.
    /// Will be set various special cases for special cases.
    /// </param>
    /// <returns>
    ///     True if successfully translated into a country name.
    ///     False if not (see <c>CountryName</c> for details)
    /// </returns>
    private static bool TryGetCountryNameFromCode(string code, out string CountryName)
    {
        try
        {
            // These pseudo-codes come from GetCountryFromIP and count as known, so they pass the
            // unknown-country check.
            switch (code)
            {
                case "XN":
                    CountryName = "Local Network";
                    return true;
                case "XL":
                    CountryName = "Localhost";
                    return true;
                case "XX":
                    CountryName = "Unknown";
                    return true;
                default:
                    // RegionInfo throws for codes it does not know, and the catch then reports
                    // failure.
                    CountryName = new System.Globalization.RegionInfo(code).EnglishName;
                    return true;
            }
        }
        catch
        {
            // On failure the raw code is also used as the name in the kick message.
            CountryName = code;
            return false; // Code couldn't be converted to a country name.
        }
    }

    private void UserList_UserJoins(object? sender, UserEventArgs e)
    {
        if (!_settings.GeoFiltering.EnableGeoFiltering)
        {
            // Filtering runs only on join, and only when the application has a writeable console
            // to send the kick command to.
            return; // Geo-filtering is must be enabled for any filtering to work.
        }

        if (application is not IHasWriteableConsole console)
            return;

        string countryCode = GetCountryFromIP(e.User.RemoteEndpoint?.Address);

        bool nameTransformSuccess = TryGetCountryNameFromCode(countryCode, out string countryName);

        // A code counts as unknown only when it cannot be turned into a name, so "XX" is checked
        // against the block and allow lists, not BlockUnknownCountries.
        if ((nameTransformSuccess && _settings.GeoFiltering.IsCountryBlocked(countryCode)) ||
            (!nameTransformSuccess && _settings.GeoFiltering.BlockUnknownCountries))
        {
            // We have either a match against the Country blocker or are blocking unknown countries _and_ the IP lookup failed.
            string reason = _settings.GeoFiltering.KickMessage
                .Replace("{CountryCode}", countryCode)
                .Replace("{CountryName}", countryName);
            // Control characters are removed so player-supplied names and ids cannot add extra
            // lines to the console command.
            string cmd = _settings.GeoFiltering.KickCommand
                .Replace("{PlayerName}", RemoveControlCharacters(e.User.Name))
                .Replace("{PlayerId}", RemoveControlCharacters(e.User.Id))
                .Replace("{Reason}", RemoveControlCharacters(reason));
            console.WriteLine(cmd); // Kick offending player.
        }
    }

    private static string RemoveControlCharacters(string? value)
    {
        // A null value becomes empty, so a missing name or id yields an empty placeholder.
        return value is null ? string.Empty : new string(value.Where(c => !char.IsControl(c)).ToArray());
    }

    private async Task SetupGeoIP()
    {
        // Compares a local last-write time against UtcNow; the 30-day limit can therefore be off
        // by the UTC offset.
        if (File.Exists(GeoIPDataFile))
        {
            // Delete the GeoIP database file if it is older than 30 days.
            if (File.GetLastWriteTime(GeoIPDataFile) < DateTime.UtcNow.AddDays(-30))
            {
                File.Delete(GeoIPDataFile);
            }
        }

        if (!File.Exists(GeoIPDataFile))
        {
            log.Info("GeoIP database not found, downloading...");

            // Begin a Running Task so AMP shows a status update in the task bar
            DateTime now = DateTime.UtcNow;
            // Example: in March the file requested is the one for February; in January the year
            // rolls back to the previous December.
            DateTime lastMonth = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1); // GeoIP data url seems to be based on last month
            var task = tasks.CreateTask("Downloading GeoIP database", "Analyics will be available shortly", false, true);
            // Download the DB... This _does_ take some time
            try
            {
                var downloaded = await Utilities.DownloadFileWithProgressAsync($"https://download.db-ip.com/free/dbip-country-lite-{lastMonth.Year}-{lastMonth.Month:00}.mmdb.gz", GeoIPDataFile, null);
                task.End(downloaded ? TaskState.Finished : TaskState.Failed);
            }
            catch (Exception ex)
            {
                task.End(TaskState.Failed, ex.Message);
            }
        }

        // The reader is built from the decompressed stream, and the stream is disposed once it is
        // read. A missing or unreadable database is logged and lookups stay unknown.
        try
        {
            await using var stream = new GZipStream(File.OpenRead(GeoIPDataFile), CompressionMode.Decompress);
            geoIPReader = new Reader(stream);
        }
        catch (Exception ex)
        {
            log.Error($"Unable to load the GeoIP database: {ex.Message}");
        }
    }

    private string GetCountryFromIP(IPAddress? address)
    {
        if (address is null)
            return "XX"; // No IP, return unknown country.

        try
        {
            // Private and loopback checks come first so local players never depend on the GeoIP
            // database.
            if (address.IsPrivateNetwork())
            {
                return "XN"; // Local Area Network
            }
            else if (IPAddress.IsLoopback(address))
            {
                return "XL"; // Localhost
            }
            else if (geoIPReader is null)
            {
                return "XX"; // GeoIP Lookup Wasn't Ready...
            }

#nullable disable
            // Lookup GeoIP for code.
            return geoIPReader.Find<Dictionary<string, Dictionary<string, object>>>(address)["country"]["iso_code"].ToString();
#nullable restore
        }
        catch
        {
            // Any lookup failure, including an address missing from the database, becomes "XX".
            return "XX";
        }
    }

    private void PurgeOldRecords()
    {
        // A retention period of 0 sets the cutoff to now, so every stored record older than the
        // current moment is deleted.
        var oldest = DateTime.UtcNow.AddDays(-_settings.Privacy.DataRetentionPeriod);
        datastore.DeleteRange<UserSession>(d => d.Started < oldest);
        datastore.DeleteRange<UserAction>(d => d.Timestamp < oldest);
        datastore.DeleteRange<MetricsHistory>(d => d.Timestamp < oldest);
    }

    private void UserList_UserLeaves(object? sender, UserEventArgs e)
    {
        if (!_settings.Privacy.EnableAnalytics)
        {
            return;
        }

        // Sessions below the minimum are dropped without any record.
        if (e.User.TimeLoggedIn < TimeSpan.FromSeconds(_settings.Privacy.MinimumSessionTimeForRetention))
        {
            // Session too short to be retained.
            return;
        }

        // The check matches on UserId; with user-specific data disabled, stored ids are null, so
        // every user counts as new.
        bool newUser = !datastore.Table<UserSession>().Any(s => s.UserId == e.User.Id);
        string countryCode = GetCountryFromIP(e.User.RemoteEndpoint?.Address);

        // Create a new user session record from the event
        UserSession session = new UserSession
        {
            Started = e.User.JoinTime,
            Ended = DateTime.UtcNow,
            Length = e.User.TimeLoggedIn,
            UserId = _settings.Privacy.UserSpecificData ? e.User.Id : null,
            Username = _settings.Privacy.UserSpecificData ? e.User.Name : null,
            FirstSession = newUser,
            Country = countryCode
        };

        datastore.Add(session);
    }

    public void SmartRestart()
    {

    }

    public void DeleteDemoData()
    {
        // Only UserSession rows are tagged as demo data, so this is the only table cleared.
        datastore.DeleteRange<UserSession>(d => d.META == "DEMO DATA");
    }

    /// <summary>
    /// Times are truncated to the minute so the hourly purge and the 15-minute snapshot run only
    /// when the minute is exactly 0 or a multiple of 15.
    /// </summary>
    public void Tick(object? sender, EventArgs e)
    {
        // Update persistent metrics

        var time = DateTime.UtcNow;

        // Round down to the nearest minute
        time = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0, DateTimeKind.Utc);

        if (time.Minute == 0)
        {
            // Once an hour try to purge old records
            PurgeOldRecords();
        }

        if (time.Minute % 15 != 0)
        {
            // Only snapshot metrics every 15 minutes
            return;
        }

        var lastHistory = datastore.Table<MetricsHistory>()
            .OrderByDescending(d => d.Timestamp)
            .FirstOrDefault();

        var currentHistory = new MetricsHistory
        {
            Timestamp = time,
            CPUUsagePercent = application.GetCPUUsage(),
            MemoryUsageMB = application.GetRAMUsage(),
            State = application.State
        };

        // Only add to the database if there's a change to report
        if (lastHistory is null || lastHistory.IsDifferentFrom(currentHistory))
        {
            datastore.Add(currentHistory);
        }
    }

    public override bool HasFrontendContent => true;

    public override IEnumerable<SettingStore> SettingStores => [_settings];
}
