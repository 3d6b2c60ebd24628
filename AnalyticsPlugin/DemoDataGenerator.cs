namespace AnalyticsPlugin;

using ModuleShared;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Generates realistic demo analytics data for demonstration purposes
/// </summary>
internal class DemoDataGenerator
{
    private static readonly string[] Usernames = new string[] {
        "NeoTron", "LaraCraft", "SkyWalker", "RipleyS8", "NeoMatrix", "DukeNukem", "SamusAran", "MasterChief",
        "SolidSnake", "Agent47", "ShepardN7", "KratosGod", "AltairAssassin", "EzioAuditore", "CommanderKeen",
        "MarcusFenix", "GordonFreeman", "MaxPayne", "NathanDrake", "GeraltRivia", "AloyHuntress", "LinkHero",
        "DanteSparda", "LaraTomb", "SonicSpeed", "MarioJumpman", "SamFisher", "LeonKennedy", "CloudStrife",
        "SephirothSword", "TifaLockhart"
    };

    private static readonly string[] Countries = new string[] {
        "US", "GB", "FR", "DE", "IT", "ES", "NL", "SE", "NO", "DK"
    };

    private static readonly Dictionary<string, string> UserCountryMapping = new();
    private static readonly Random Random = new();

    /// <summary>
    /// Gets a random country code with realistic distribution.
    /// </summary>
    /// <returns>A country code</returns>
    private static string GetRandomCountry()
    {
        // Value is 0 to 99, so each threshold below is a cumulative percentage: 40, 70, 85 and 95.
        int rand = Random.Next(100);

        if (rand < 40) return "US";  // 40%
        if (rand < 70) return "GB";  // 30%
        if (rand < 85) return "FR";  // 15%
        if (rand < 95) return "DE";  // 10%
        // Picks uniformly from "IT" to "DK" (indices 4 to 9), never from the four countries
        // handled above.
        return Countries[Random.Next(4, Countries.Length)]; // 5%
    }

    /// <summary>
    /// Gets a country code for a user, assigning one if they don't have one yet.
    /// </summary>
    /// <param name="username">Username to get country for</param>
    /// <returns>A country code</returns>
    private static string GetCountryForUser(string username)
    {
        // Caches the country per username for the process lifetime, so repeated sessions of one
        // demo user keep one country.
        if (!UserCountryMapping.TryGetValue(username, out var country))
        {
            country = GetRandomCountry();
            UserCountryMapping[username] = country;
        }
        return country;
    }

    /// <summary>
    /// Gets the local time for a given country based on our global time.
    /// </summary>
    /// <param name="startDate">Global datetime</param>
    /// <param name="country">Target country code</param>
    /// <returns>DateTime in the local time for the specified country</returns>
    private static DateTime GetLocalTime(DateTime startDate, string country)
    {
        // Fixed offsets with no daylight saving; these must stay in step with GetTimeZoneOffset or
        // the UTC conversion will not undo the local shift.
        return country switch
        {
            "US" => startDate.AddHours(-5),
            "GB" => startDate,
            "FR" or "DE" => startDate.AddHours(1),
            _ => startDate,
        };
    }

    /// <summary>
    /// Gets a fixed timezone offset for a country.
    /// </summary>
    /// <param name="country">Country code</param>
    /// <returns>Timezone offset</returns>
    private static TimeSpan GetTimeZoneOffset(string country)
    {
        // Must match the offsets in GetLocalTime for the same country.
        return country switch
        {
            "US" => TimeSpan.FromHours(-5),
            "GB" => TimeSpan.Zero,
            "FR" or "DE" => TimeSpan.FromHours(1),
            _ => TimeSpan.Zero,
        };
    }

    /// <summary>
    /// Generates realistic session times including timezone-aware start times, session length and end time.
    /// </summary>
    /// <param name="country">Country code</param>
    /// <param name="startDate">Session start date (assumed in UTC)</param>
    /// <param name="isWeekend">Whether this is a weekend session</param>
    /// <returns>Start time, length and end time structure</returns>
    private static SessionTime GenerateSessionTimes(string country, DateTime startDate, bool isWeekend)
    {
        // Get timezone info
        TimeSpan offset = GetTimeZoneOffset(country);
        // Only the date part of this shifted time is used below, so the shift matters only when it
        // moves the date across midnight.
        DateTime localTime = GetLocalTime(startDate, country);

        // Session start and end times currently in local time.
        // These are defined so that evening gaming peaks on weekdays,
        // and daytime play at weekends.
        int localStartHour, localEndHour;

        // Evening - Weekday
        if (country is "US" or "GB" && !isWeekend)
        {
            // Random.Next has an exclusive upper bound: start is 18 to 22 and the added span is 1
            // to 3 hours.
            localStartHour = Random.Next(18, 23);
            localEndHour = localStartHour + Random.Next(1, 4);
        }
        // Evening - Weekend
        else if (country is "US" or "GB" && isWeekend)
        {
            localStartHour = Random.Next(9, 22);
            localEndHour = localStartHour + Random.Next(2, 8);
        }
        // Late Evening - Weekday
        else if (country is "FR" or "DE" && !isWeekend)
        {
            localStartHour = Random.Next(17, 22);
            // A 1-hour span gives Random.Next(30, 60), so length is 30 to 59 minutes.
            localEndHour = localStartHour + Random.Next(1, 3);
        }
        // Late Evening - Weekend
        else if (country is "FR" or "DE" && isWeekend)
        {
            localStartHour = Random.Next(10, 23);
            localEndHour = localStartHour + Random.Next(2, 7);
        }
        // Default - Weekday
        else if (!isWeekend)
        {
            // Start can be 23, so the end hour can pass midnight; the session then runs into the
            // next day.
            localStartHour = Random.Next(19, 24);
            localEndHour = localStartHour + Random.Next(1, 4);
        }
        // Default - Weekend
        else
        {
            // The span is at least 2 hours here, which keeps the session-length upper bound above
            // its minimum of 30 minutes.
            localStartHour = Random.Next(8, 21);
            localEndHour = localStartHour + Random.Next(2, 6);
        }

        // Create local start time
        DateTime localStart = localTime.Date.AddHours(localStartHour).AddMinutes(Random.Next(0, 60));

        // Convert to UTC, as this is how we record session times
        DateTime utcStart = localStart.Subtract(offset);

        // Session length
        TimeSpan sessionLength = TimeSpan.FromMinutes(Random.Next(30, (localEndHour - localStartHour) * 60));

        // Example: UK weekday, start 20:15 local, span 2 hours gives utcStart 20:15 and a length
        // of 30 to 119 minutes.
        return new SessionTime(utcStart, sessionLength);
    }

    /// <summary>
    /// Generates realistic demo analytics data. Demo data is deleted once a Pro licence is active.
    /// </summary>
    /// <param name="datastore">Datastore to populate with demo data</param>
    public static void PopulateDemoData(IDataStoreProvider datastore)
    {
        // Kept in memory so FirstSession can be worked out before anything is written.
        var sessions = new List<UserSession>();

        // Find latest session date or start 90 days ago
        DateTime startDate = datastore.Table<UserSession>()
            .OrderByDescending(s => s.Started)
            .FirstOrDefault()?.Started ?? DateTime.Today.AddDays(-90);

        // Calculate days of data to generate
        int daysSpan = (int)(DateTime.Today - (startDate)).TotalDays;

        // Generate sessions for the entire period
        int totalSessions = daysSpan * 22; // Average 22 sessions per day

        // Example: 90 days of history gives 1980 generated sessions; if the latest stored session
        // is today, daysSpan is 0 and nothing is generated.
        for (int i = 0; i < totalSessions; i++)
        {
            // Random selection of user.
            string username = Usernames[Random.Next(0, Usernames.Length)];
            string countryCode = GetCountryForUser(username);

            // Generate global date within the period, 2/7 sessions on a weekend.
            bool isWeekend = (Random.Next(7) < 2);
            // Random.Next(1, daysSpan) needs daysSpan of at least 1; it returns 1 when daysSpan is
            // 1, so offsets run from 1 to daysSpan - 1 days.
            DateTime globalDate = startDate.AddDays(Random.Next(1, daysSpan));

            // Generate session times based off date and weekend status, adjusted for country.
            var sessionTimes = GenerateSessionTimes(countryCode, globalDate, isWeekend);

            // FirstSession only checks this batch, not sessions already in the store.
            var session = new UserSession
            {
                Started = sessionTimes.started,
                Ended = sessionTimes.ended,
                Length = sessionTimes.length,

                // Most analytics are now user-specific, so include username and userId.
                UserId = username,
                Username = username,

                FirstSession = !sessions.Exists(d => d.Username == username),

                Country = countryCode,

                META = "DEMO DATA" // Important to recognise and delete later.
            };

            // Sessions are written in a single AddRange call after the loop.
            sessions.Add(session);
        }

        // Add all sessions to the database
        datastore.AddRange(sessions);
    }

    /// <summary>
    /// Internal structure to hold session timing information.
    /// </summary>
    private struct SessionTime
    {
        /// <summary>
        /// Fields are set together in the constructor; assigning started or length later does not
        /// recompute _ended.
        /// </summary>
        private DateTime _started;
        private TimeSpan _length;
        private DateTime _ended;

        /// <summary>
        /// Constructor to calculate ended time. Requires start time and session length.
        /// </summary>
        public SessionTime(DateTime started, TimeSpan length)
        {
            _started = started;
            _length = length;
            _ended = started.Add(length);
        }

        /// <summary>
        /// Start date (in UTC).
        /// </summary>
        public DateTime started
        {
            readonly get => _started;
            set => _started = value;
        }

        /// <summary>
        /// Session length.
        /// </summary>
        public TimeSpan length
        {
            readonly get => _length;
            set => _length = value;
        }

        /// <summary>
        /// End date (in UTC). This is calculated in the constructor from the start time and length.
        /// </summary>
        public DateTime ended
        {
            readonly get => _ended;
            set => _ended = value;
        }
    }
}
