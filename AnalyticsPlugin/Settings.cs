/*
 * Stores the plugin's saved configuration in two sections, privacy and analytics options and
 * geo-filtering options. Each option carries web UI metadata, value bounds and a Pro licence
 * requirement. The plugin reads these fields when it purges old records, when users leave, and
 * when a joining player is checked against the country lists.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;

namespace AnalyticsPlugin;

public class Settings : SettingStore
{
    [Serializable]
    [SettingsGroupName("Server Analytics:analytics"), Description("Security and Privacy")]
    public class PrivacySettings : SettingSectionStore
    {
        [WebSetting("Enable Analytics", "Collect data about users who join the server (where available)", false, "", "", "", true)]
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        public bool EnableAnalytics;

        /// <summary>
        /// When false, leaving users are still recorded, but with a null Username and UserId.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting(
            "Store user-specific data",
            "If enabled, you will be able to see which users spend the most time on the server and other data related to specific users. " +
            "However this requires that you disclose the use of analytics to all players who join the server.",
            false, "", "", "", true
        )]
        public bool UserSpecificData;

        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Bounce Period", "Sessions shorter than this many seconds will be considered 'bounced' sessions.", Suffix: "seconds")]
        [MinValue(0)]
        [MaxValue(6000)]
        public int UserBounceSessionTime = 60;

        /// <summary>
        /// The number of days is subtracted from the current UTC time to get the purge cutoff. With
        /// the default 730, any records older than 730 days are deleted. A value of 0 makes the
        /// cutoff the present moment.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Analytics data storage period", "How many days to retain Analytics data for.", Suffix: "days")]
        [MinValue(0)]
        [MaxValue(3650)]
        public int DataRetentionPeriod = 730;

        /// <summary>
        /// The check is a strict less-than in seconds. With the default 2, a 1.5 second session is
        /// dropped and a 2 second session is kept.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Minimum Session Time for Retention", "The minimum session time in seconds for a session to be retained in the analytics data. This can be used to filter out very short sessions that may not be meaningful for analysis.", Suffix: "seconds")]
        [MinValue(0)]
        [MaxValue(6000)]
        public int MinimumSessionTimeForRetention = 2;
    }
    public PrivacySettings Privacy = new();

    [Serializable]
    [SettingsGroupName("Geo Filtering:public_off"), Description("Security and Privacy")]
    public class GeoFilteringSettings : SettingSectionStore
    {
        [WebSetting("Enable Geo-Filtering", "Block connections from certain countries.")]
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        public bool EnableGeoFiltering;

        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Blocked Countries", "A list of countries to block connections from as [ISO 3166-1 alpha-2 country codes](https://en.wikipedia.org/wiki/ISO_3166-1_alpha-2).")]
        public List<string> BlockedCountries = new();

        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Allowed Countries", "A list of countries to allow connections from as [ISO 3166-1 alpha-2 country codes](https://en.wikipedia.org/wiki/ISO_3166-1_alpha-2). An empty list implies that all countries are allowed except those in the block list.")]
        public List<string> AllowedCountries = new();

        /// <summary>
        /// This applies only when RegionInfo rejects the code. The special codes XX, XN and XL get
        /// names, so they go through IsCountryBlocked instead.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        public bool BlockUnknownCountries;

        public bool IsCountryBlocked(string countryCode)
        {
            // The block list always wins. A non-empty allow list blocks every other code, so with
            // Allowed = [GB] the codes "US" and "XN" (local network) are both blocked.
            // List.Contains is case-sensitive, so "gb" does not match "GB".
            return BlockedCountries.Contains(countryCode) ||
                   (AllowedCountries.Count > 0 && !AllowedCountries.Contains(countryCode));
        }

        /// <summary>
        /// {CountryCode} and {CountryName} are filled in here, and the result then becomes {Reason}
        /// in KickCommand.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Filtering Message", "The message to display to users who are kicked due to Geo-Filtering.")]
        public string KickMessage = "Sorry, players from {CountryCode} are not allowed to join this server.";

        /// <summary>
        /// Control characters are stripped from the name, the ID and the reason before they are
        /// substituted. The finished string is written straight to the console.
        /// </summary>
        [RequiresFeatures(LicenceFeatures.All_Pro)]
        [WebSetting("Kick Command", "The command to use to kick players due to Geo-Filtering. {PlayerName}, {PlayerId} and {Reason} will be replaced with the player's name and the reason respectively.")]
        public string KickCommand = "kick \"{PlayerName}\" \"{Reason}\"";
    }
    public GeoFilteringSettings GeoFiltering = new();
}
