/*
 * Fetches public Steam community profiles as XML through one shared HttpClient, mapping them
 * either to a SteamProfile or to just the profile name. Both lookups swallow every exception,
 * including network, XML parsing and missing-element errors, and return null instead. Callers
 * therefore cannot tell a missing profile from a failed request.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;

namespace steamcmdplugin
{
    /// <summary>
    /// Holds each profile field as the raw XML text, so flags such as VacBanned stay strings rather
    /// than booleans.
    /// </summary>
    public class SteamProfile
    {
        public string SteamID64 { get; set; }
        public string SteamID { get; set; }
        public string OnlineState { get; set; }
        public string PrivacyState { get; set; }
        public string VisibilityState { get; set; }
        public string AvatarIcon { get; set; }
        public string AvatarMedium { get; set; }
        public string AvatarFull { get; set; }
        public string VacBanned { get; set; }
        public string TradeBanState { get; set; }
        public string IsLimitedAccount { get; set; }
        public string MemberSince { get; set; }
        public string Location { get; set; }
    }

    public static class SteamApi
    {
        /// <summary>
        /// A single static client is reused by both methods.
        /// </summary>
        private static readonly HttpClient httpClient = new HttpClient();
        public static async Task<SteamProfile> GetSteamProfileAsync(string steamIdOrName)
        {
            // Any text that parses as a long, e.g. 76561198000000000, goes to /profiles/, and
            // anything else, e.g. a custom name, goes to /id/.
            var IsSteamId = long.TryParse(steamIdOrName, out _);
            var uri = $"https://steamcommunity.com/{(IsSteamId ? "profiles" : "id")}/{steamIdOrName}/?xml=1";

            try
            {
                var o = await httpClient.GetAsync(uri);
                var xml = await o.Content.ReadAsStringAsync();
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xml);
                var profile = xmlDocument["profile"];
                // A response without a profile root element yields null. A profile missing any
                // child read below throws on InnerText, and the catch also returns null.
                if (profile is null)
                    return null;
                return new SteamProfile
                {
                    SteamID64 = profile["steamID64"].InnerText,
                    SteamID = profile["steamID"].InnerText,
                    OnlineState = profile["onlineState"].InnerText,
                    PrivacyState = profile["privacyState"].InnerText,
                    VisibilityState = profile["visibilityState"].InnerText,
                    AvatarIcon = profile["avatarIcon"].InnerText,
                    AvatarMedium = profile["avatarMedium"].InnerText,
                    AvatarFull = profile["avatarFull"].InnerText,
                    VacBanned = profile["vacBanned"].InnerText,
                    TradeBanState = profile["tradeBanState"].InnerText,
                    IsLimitedAccount = profile["isLimitedAccount"].InnerText,
                    MemberSince = profile["memberSince"].InnerText,
                    Location = profile["location"].InnerText
                };
            }
            catch
            {
                return null;
            }
        }

        public static async Task<string> GetUsernameFromSteam64(string steam64)
        {
            // This always uses /profiles/, so only a numeric 64-bit ID resolves here.
            var steamUri = "https://steamcommunity.com/profiles/" + steam64 + "/?xml=1";

            try
            {
                var steam = await httpClient.GetAsync(steamUri);
                var xml = await steam.Content.ReadAsStringAsync();
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xml);

                // A missing profile or steamID element throws NullReferenceException, which the
                // catch turns into null.
                return xmlDocument["profile"]["steamID"].InnerText;
            }
            catch
            {
                return null;
            }
        }
    }
}
