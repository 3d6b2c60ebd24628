/*
 * Declares the plugin's settings tree as a root store that holds two section objects: one for
 * Steam Workshop items and one for SteamCMD download behaviour. Each public field carries a
 * WebSetting attribute with its label, help text and display order, and some also set a field type
 * or a unit suffix. The field initialisers are the defaults. Some fields are also tagged with
 * StoreEncrypted or RequiresFeatures.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;

namespace steamcmdplugin
{
    /// <summary>
    /// Both sections are created in field initialisers, so SteamWorkshop and SteamUpdateSettings
    /// are non-null from construction onward.
    /// </summary>
    public class SteamCMDSettings : SettingStore
    {
        [Description("Updates")]
        [SettingsGroupName("Steam Workshop:share")]
        public class SteamWorkshopSettings : SettingSectionStore
        {
            /// <summary>
            /// Defaults to an empty string and is shown as a password-type field.
            /// </summary>
            [WebSetting("Steam Web API key", "Steam Web API key used by the Steam Workshop store when browsing and resolving Workshop items. You can reqeust an API key from the [Steam Community Page](https://steamcommunity.com/dev/apikey). A functioning domain name is not required to obtain the key.", CustomFieldType: "Password")]
            [StoreEncrypted(true)]
            public string SteamWebApiKey = "";

            /// <summary>
            /// Holds one Workshop ID per entry and starts empty, so no items are listed until some
            /// are configured.
            /// </summary>
            [WebSetting("Steam Workshop Items", "Item IDs for steam workshop items that should be downloaded/updated when the main application is updated. One per line. Do not use punctuation to separate them.", Order: 1)]
            public List<string> WorkshopItemIDs = new List<string>();
        }

        public SteamWorkshopSettings SteamWorkshop = new SteamWorkshopSettings();

        [Description("Updates")]
        [SettingsGroupName("Steam Downloads:download")]
        public class SteamCMDUpdateSettings : SettingSectionStore
        {
            /// <summary>
            /// Defaults to false. AutomaticRetryLimit further down sets how many retries this
            /// allows.
            /// </summary>
            [WebSetting("Automatically Retry On Failure", "Some applications require multiple attempts at an update to actually update correctly (notably those that use App ID 90). If enabled AMP will retry updates on certain error conditions that would normally indicate failure.", Order: 3)]
            public bool AutomaticallyRetryOnFailure;

            /// <summary>
            /// The unit is megabits per second, and the default of 0 is the value the help text
            /// gives for unlimited.
            /// </summary>
            [WebSetting("Throttle Downloads", "Limits downloads to a given speed (In megabits/sec) to avoid disrupting other applications. 0 for unlimited.", Order: 5, Suffix: "MBits/sec")]
            public int ThrottleDownloadSpeed;

            [WebSetting("Keep SteamCMD Scripts", "If enabled, AMP will keep the SteamCMD scripts it uses to update applications. This can be useful for debugging purposes.", Order: 8)]
            public bool KeepSteamCMDScripts;

            /// <summary>
            /// Defaults to 5 attempts. Its help text ties it to AutomaticallyRetryOnFailure being
            /// enabled.
            /// </summary>
            [WebSetting("Automatic Retry Count", "How many times AMP should attempt to automatically retry failed updates if 'Automatically retry on failure' is enabled.", Order: 4, Suffix: "attempts")]
            public int AutomaticRetryLimit = 5;

            /// <summary>
            /// Defaults to ByBuildID, the second member of the enum below.
            /// </summary>
            [WebSetting("Update Check Method", "Which method AMP should use to check for application updates, by either comparing the build timestamps, or by comparing the build ID from the application manifest.", Order: 1)]
            public UpdateCheckMethod UpdateCheckMethod = UpdateCheckMethod.ByBuildID;

            [WebSetting("Beta Password", "The password to be used for participating in betas via SteamCMD if required.", CustomFieldType: "Password")]
            [StoreEncrypted(true)]
            public string SteamCMDBetaPassword = "";

            /// <summary>
            /// Passes false to StoreEncrypted, while the API key and beta password pass true. It
            /// also carries a licence-feature requirement.
            /// </summary>
            [WebSetting("Steam Username", "Pre-supplied username for SteamCMD. Must not have Steam Guard enabled.", CustomFieldType: "Password", Order: 7)]
            [StoreEncrypted(false)]
            [RequiresFeatures(LicenceFeatures.AMPStandard)]
            public string SteamUsername = "";

            [WebSetting("Steam Password", "Pre-supplied password for SteamCMD", CustomFieldType: "Password", Order: 9)]
            [StoreEncrypted(false)]
            [RequiresFeatures(LicenceFeatures.AMPStandard)]
            public string SteamPassword = "";

            [WebSetting("Show Download Speed In Bits", "If enabled, download speeds will be shown in bits per second instead of bytes.", Order: 6)]
            public bool ShowDownloadSpeedInBits = true;

            /// <summary>
            /// Defaults to true. The help text says a change needs an instance restart.
            /// </summary>
            [WebSetting("Validate SteamCMD Downloads", "If enabled, SteamCMD will validate the game files. Disabling can decrease update times and is required for some modded game servers. Requires an instance restart.", Order: 2)]
            public bool SteamCMDValidateDownloads = true;

            /// <summary>
            /// Where the latest build of an app is looked up; the app ID is appended.
            /// </summary>
            public string SteamCMDInfoAPI = "https://api.steamcmd.net/v1/info/";
        }

        /// <summary>
        /// The members have no explicit values, so ByTimestamp is 0 and ByBuildID is 1. Reordering
        /// them changes those numbers.
        /// </summary>
        public enum UpdateCheckMethod
        {
            [EnumDisplayName("By Timestamp")]
            ByTimestamp,
            [EnumDisplayName("By Build ID")]
            ByBuildID
        }

        /// <summary>
        /// Created eagerly like SteamWorkshop, so callers can read it without a null check.
        /// </summary>
        public SteamCMDUpdateSettings SteamUpdateSettings = new SteamCMDUpdateSettings();
    }
}
