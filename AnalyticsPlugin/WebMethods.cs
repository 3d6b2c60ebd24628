/*
 * Serves two permission-gated JSON queries over stored user sessions: one user's lifetime totals
 * and averages, and a period summary. The summary compares the current window with the one before
 * it, splits the window into time slices with a count of distinct users per slice, and ranks
 * countries and players. Both queries read the UserSession table from the data store given to the
 * constructor. Without the analytics licence feature, both keep only rows whose META marks them as
 * demo data. Time figures are minutes, and the two GetDisplayValue overloads turn them into
 * readable strings, choosing a format from the metric's property name.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace AnalyticsPlugin
{
    /// <summary>
    /// Holds the two JSON queries together with the formatting and counting helpers they share; the
    /// three services passed to the constructor are kept for the life of the instance.
    /// </summary>
    internal class WebMethods : WebMethodsBase
    {
        /// <summary>
        /// Source of the UserSession rows; both queries load every matching row into memory with
        /// ToList before computing anything.
        /// </summary>
        private readonly IDataStoreProvider datastore;
        /// <summary>
        /// Read only for Privacy.UserBounceSessionTime, which is compared against session length in
        /// seconds.
        /// </summary>
        private readonly Settings settings;
        /// <summary>
        /// Checked on every request for the analytics licence feature; without it only demo rows
        /// are used, and the summary reports Demo as true.
        /// </summary>
        private readonly IAMPInstanceInfo info;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebMethods"/> class.
        /// </summary>
        public WebMethods(IDataStoreProvider datastore, Settings settings, IAMPInstanceInfo info)
        {
            this.datastore = datastore;
            this.settings = settings;
            this.info = info;
        }


        /// <summary>
        /// Gets the user details for a specific username.
        /// </summary>
        /// <param name="Username">The username to retrieve details for.</param>
        [JSONMethod, RequiresPermissions(AnalyticsPermissions.AccessUserDetails)]
        public object GetUserDetails(string Username)
        {
            // Null, empty or whitespace-only names throw an ArgumentException before the store is
            // queried.
            ArgumentException.ThrowIfNullOrWhiteSpace(Username);

            var sessions = datastore.Table<UserSession>().Where(s => s.Username == Username).ToList();

            // if this server doesn't have a paid for licence, use the demo data
            if (!info.HasFeature(LicenceFeatures.Analytics))
                sessions = sessions.Where(s => s.META == "DEMO DATA").ToList();

            // Returning here also keeps Min, Max and Average below from throwing on an empty
            // sequence.
            if (sessions.Count == 0)
                return null;

            // All time figures are minutes rounded to two places, and DaysActive counts distinct
            // calendar dates on which sessions started. Each Display string goes through
            // GetDisplayValue, which picks its format from the name passed; AverageSessionTime
            // ends in Time, so 150 becomes "2h 30m".
            var user = new UserMetricInfo()
            {
                Username = Username,
                FirstSession = sessions.Min(s => s.Started),
                LastSession = sessions.Max(s => s.Ended),
                SessionCount = sessions.Count,
                TotalSessionTime = Math.Round(sessions.Sum(s => s.Length.TotalMinutes), 2),
                DisplayTotalSessionTime = GetDisplayValue(nameof(UserMetricInfo.TotalSessionTime), Math.Round(sessions.Sum(s => s.Length.TotalMinutes), 2)).ToString(),
                AverageSessionTime = Math.Round(sessions.Average(s => s.Length.TotalMinutes), 2),
                DisplayAverageSessionTime = GetDisplayValue(nameof(UserMetricInfo.AverageSessionTime), Math.Round(sessions.Average(s => s.Length.TotalMinutes), 2)).ToString(),
                LongestSession = Math.Round(sessions.Max(s => s.Length.TotalMinutes), 2),
                DisplayLongestSession = GetDisplayValue(nameof(UserMetricInfo.LongestSession), Math.Round(sessions.Max(s => s.Length.TotalMinutes), 2)).ToString(),
                DaysActive = sessions.Select(s => s.Started.Date).Distinct().Count()
            };

            // Whole days from the first session's date to today in UTC; a first session today
            // gives 0, and each divisor below then falls back to 1. Example: 280 total minutes
            // with a first session 14 days ago gives 20 per day and, over 2 weeks, 140 per week.
            var days = (DateTime.UtcNow.Date - user.FirstSession.Date).TotalDays;
            var weeks = days / 7;
            var months = days / 30.44;

            user.AverageTimePerDay = Math.Round(user.TotalSessionTime / (days > 0 ? days : 1), 2);
            user.AverageTimePerWeek = Math.Round(user.TotalSessionTime / (weeks > 0 ? weeks : 1), 2);
            user.AverageTimePerMonth = Math.Round(user.TotalSessionTime / (months > 0 ? months: 1), 2);

            // The ten newest sessions, keyed by start time and shown as short durations;
            // ToDictionary throws if two of them share the same start time.
            user.RecentSessions = sessions.OrderByDescending(s => s.Started).Take(10).ToDictionary(s => s.Started, s => GetDisplayValue(s.Length));

            return user;
        }


        /// <summary>
        /// Gets the analytics summary for a specific period.
        /// </summary>
        /// <param name="PeriodDays">The number of days to include in the period analysis (0 = 24 hours, 1-365).</param>
        /// <param name="StartDate">The start date to get the next period length. If not specified, defaults to today.</param>
        /// <param name="Filters">Additional filters to apply to the fields. Key is the facet name, value is the facet value</param>
        /// <param name="PlayerCount">The number of active players to return.</param>
        [JSONMethod, RequiresPermissions(AnalyticsPermissions.AccessAnalytics)]
        public object GetAnalyticsSummary(int PeriodDays = 7, DateTime? StartDate = default(DateTime?), Dictionary<string, string> Filters = null, int PlayerCount = 10)
        {
            // Only the default is truncated to midnight UTC; a supplied StartDate keeps its time
            // of day, which then shifts every boundary below.
            StartDate ??= DateTime.UtcNow.Date;

            // Clamped to 0 to 365; 0 selects the 24 hour view.
            PeriodDays = Math.Max(0, Math.Min(365, PeriodDays));

            // The current period runs from PeriodDays before StartDate up to StartDate, like the
            // previous one; the 24 hour view runs up to now.
            var startTime = PeriodDays == 0 ? DateTime.UtcNow.Date : StartDate.Value.AddDays(-PeriodDays);
            // Example: StartDate D with 7 days gives the current window [D-7, D) and the previous
            // one [D-14, D-7). With 0 days, the current window is today from midnight with no
            // upper bound, and the previous one is yesterday.
            var endTime = PeriodDays == 0 ? DateTime.MaxValue : StartDate.Value;
            var previousPeriodStartTime = PeriodDays == 0 ? startTime.AddDays(-1) : StartDate.Value.AddDays(-PeriodDays * 2);

            // grab a chunk of all time for quick filtering
            var periodData = datastore.Table<UserSession>().Where(s => s.Started >= startTime && s.Started < endTime).ToList();
            var previousPeriodData = datastore.Table<UserSession>().Where(s => s.Started >= previousPeriodStartTime && s.Started < startTime).ToList();

            // if this server doesn't have a paid for licence, use the demo data
            if (!info.HasFeature(LicenceFeatures.Analytics))
            {
                periodData = periodData.Where(s => s.META == "DEMO DATA").ToList();
                previousPeriodData = previousPeriodData.Where(s => s.META == "DEMO DATA").ToList();
            }

            // Filters apply only to the current period, so the previous-period figures and the
            // change percentages are worked out on unfiltered data. Each key is read as a property
            // name of UserSession by reflection; an unknown name or a null value matches nothing.
            if(Filters?.Any() ?? false)
                periodData = periodData.Where(s => Filters.All(f => s.GetType().GetProperty(f.Key)?.GetValue(s)?.ToString() == f.Value)).ToList();

            // the period to split the data into (per hour for day, per day for week, per week for month/year)
            PeriodDays = Math.Max(1, Math.Min(365, PeriodDays));

            // PeriodDays was raised to at least 1 just above, so the 24 hour view still yields one
            // day. Each value is a slice boundary at midnight, counted from startTime's date.
            var dateRecords = Enumerable.Range(0, PeriodDays).Select(s => startTime.AddDays(s).Date);

            // Up to 7 days the boundaries are hourly, so 7 days gives 168 of them, and 8 to 90
            // days stay daily. Above 90 days only Mondays are kept, so slices run Monday to Monday
            // and days before the first Monday fall in no slice.
            if(PeriodDays < 8) // break up smaller ranges
                dateRecords = dateRecords.SelectMany(s => Enumerable.Range(0, 24).Select(h => s.AddHours(h))); 
            else if(PeriodDays > 90) // break up longer ranges
                dateRecords = dateRecords.Where(s => s.DayOfWeek == DayOfWeek.Monday);

            // Pairs each boundary with the next, so n boundaries make n-1 slices; the 24 hour view
            // gives 23 hourly slices, the last starting at 22:00. This is a deferred query, so
            // CalculateUniquePresence runs again on every enumeration: the two orderings below and
            // each later pass over the returned TimeSplits.
            var timeSplits = dateRecords.Zip(dateRecords.Skip(1), (current, next) => new { current, next, Count = CalculateUniquePresence(periodData, current, next) }); // since the distribution is 7|8, the last date is never included.

            // basic summary information
            var currentPeriod = new PeriodMetricInfo()
            {
                TotalSessions = periodData.Count,
                UniqueUsers = periodData.Count == 0 ? 0 : periodData.Select(s => s.UserId).Distinct().Count(),
                NewUsers = periodData.Count(s => s.FirstSession),
                TotalSessionTime = periodData.Count == 0 ? 0 : Math.Round(periodData.Sum(s => s.Length.TotalMinutes), 2),
                BounceRate = periodData.Count == 0 ? 0 : Math.Round(periodData.Count(s => s.Length.TotalSeconds < settings.Privacy.UserBounceSessionTime) / (double)periodData.Count, 2) * 100, // bounce sessions are all sessions where the user left within the bounce time limit
                AverageSessionDuration = periodData.Count == 0 ? 0 : Math.Round(periodData.Average(s => s.Length.TotalMinutes), 2),
                AverageSessionsPerUser = periodData.Count == 0 ? 0 : periodData.Count / (double)periodData.Select(s => s.UserId).Distinct().Count(),
                LongestSession = periodData.Count == 0 ? 0 : Math.Round(periodData.Max(s => s.Length.TotalMinutes), 2)
            };

            // Built the same way as the current figures; each aggregate is guarded by Count == 0
            // because Average and Max throw on an empty list. Bounce rate is the rounded share of
            // sessions shorter than the bounce limit, scaled afterwards, so 1 of 4 sessions gives
            // 0.25 and then 25. AverageSessionsPerUser divides sessions by distinct user IDs, so
            // 12 sessions by 4 users gives 3.
            var previousPeriod = new PeriodMetricInfo()
            {
                TotalSessions = previousPeriodData.Count,
                UniqueUsers = previousPeriodData.Count == 0 ? 0 : previousPeriodData.Select(s => s.UserId).Distinct().Count(),
                NewUsers = previousPeriodData.Count(s => s.FirstSession),
                TotalSessionTime = previousPeriodData.Count == 0 ? 0 : Math.Round(previousPeriodData.Sum(s => s.Length.TotalMinutes), 2),
                BounceRate = previousPeriodData.Count == 0 ? 0 : Math.Round(previousPeriodData.Count(s => s.Length.TotalSeconds < settings.Privacy.UserBounceSessionTime) / (double)previousPeriodData.Count, 2) * 100, // bounce sessions are all sessions where the user left within the bounce time limit
                AverageSessionDuration = previousPeriodData.Count == 0 ? 0 : Math.Round(previousPeriodData.Average(s => s.Length.TotalMinutes), 2),
                AverageSessionsPerUser = previousPeriodData.Count == 0 ? 0 : previousPeriodData.Count / (double)previousPeriodData.Select(s => s.UserId).Distinct().Count(),
                LongestSession = previousPeriodData.Count == 0 ? 0 : Math.Round(previousPeriodData.Max(s => s.Length.TotalMinutes), 2)
            };

            // Percent change from the previous period, or 0 when the two can't be compared: the
            // counts need both sides non-zero, and the double metrics need a previous value of at
            // least 1. Example: 40 sessions against 50 before gives -20. Every member name must
            // match a PeriodMetricInfo property, because entries looks each one up by that name
            // and a missing one leaves GetProperty null.
            var differencePercentages = new
            {
                TotalSessions = currentPeriod.TotalSessions == 0 || previousPeriod.TotalSessions == 0 ? 0 : Math.Round((currentPeriod.TotalSessions - previousPeriod.TotalSessions) / (double)previousPeriod.TotalSessions * 100, 2),
                UniqueUsers = currentPeriod.UniqueUsers == 0 || previousPeriod.UniqueUsers == 0 ? 0 : Math.Round((currentPeriod.UniqueUsers - previousPeriod.UniqueUsers) / (double)previousPeriod.UniqueUsers * 100, 2),
                NewUsers = currentPeriod.NewUsers == 0 || previousPeriod.NewUsers == 0 ? 0 : Math.Round((currentPeriod.NewUsers - previousPeriod.NewUsers) / (double)previousPeriod.NewUsers * 100, 2),
                TotalSessionTime = previousPeriod.TotalSessionTime < 1 ? 0 : Math.Round((currentPeriod.TotalSessionTime - previousPeriod.TotalSessionTime) / previousPeriod.TotalSessionTime * 100, 2),
                BounceRate = previousPeriod.BounceRate < 1 ? 0 : Math.Round((currentPeriod.BounceRate - previousPeriod.BounceRate) / previousPeriod.BounceRate * 100, 2),
                AverageSessionDuration = previousPeriod.AverageSessionDuration < 1 ? 0 : Math.Round((currentPeriod.AverageSessionDuration - previousPeriod.AverageSessionDuration) / previousPeriod.AverageSessionDuration * 100, 2),
                AverageSessionsPerUser = previousPeriod.AverageSessionsPerUser < 1 ? 0 : Math.Round((currentPeriod.AverageSessionsPerUser - previousPeriod.AverageSessionsPerUser) / previousPeriod.AverageSessionsPerUser * 100, 2),
                LongestSession = previousPeriod.LongestSession < 1 ? 0 : Math.Round((currentPeriod.LongestSession - previousPeriod.LongestSession) / previousPeriod.LongestSession * 100, 2)
            };

            // Builds one entry per PeriodMetricInfo property, found by reflection, so adding a
            // property there adds a row here. The label drops the word Average, and
            // GetDisplayValue chooses the format from the property name.
            var entries = currentPeriod.GetType().GetProperties()
                .Select(s => new
                {
                    Key = s.Name,
                    DisplayName = s.Name.Replace("Average", "").DeCamelCase(),
                    DisplayValue = GetDisplayValue(s.Name, s.GetValue(currentPeriod)),
                    Value = s.GetValue(currentPeriod),
                    PreviousValue = s.GetValue(previousPeriod),
                    Change = differencePercentages.GetType().GetProperty(s.Name).GetValue(differencePercentages),
                    Description = s.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty
                }).ToList();

            // Country shares are floored whole percentages of the current totals, so together they
            // may come to less than 100. Rows come only from existing groups, so the session-count
            // division never sees a zero total.
            var countries = periodData.GroupBy(s => s.Country).Select(s => new
            {
                Country = s.Key,
                SessionCount = s.Count(),
                PercentageOfSessions = Math.Floor(s.Count() / (double)currentPeriod.TotalSessions * 100),
                TotalSessionTime = s.Sum(d => d.Length.TotalMinutes),
                DisplayTotalSessionTime = GetDisplayValue(nameof(currentPeriod.TotalSessionTime), s.Sum(f => f.Length.TotalMinutes)),
                PercentageOfSessionTime = Math.Floor(s.Sum(h => h.Length.TotalMinutes) / currentPeriod.TotalSessionTime * 100),
                UniqueUsers = s.Select(v => v.UserId).Distinct().Count(),
                PercentageOfUniqueUsers = Math.Floor(s.Select(v => v.UserId).Distinct().Count() / (double)currentPeriod.UniqueUsers * 100) 
            }).OrderByDescending(s => s.SessionCount).ToList();

            // Players are ranked by total minutes in the current window, and between 1 and 1000 of
            // them are kept whatever PlayerCount asks for. The TotalSessionTime name is passed
            // only to get the duration format.
            var players = periodData.GroupBy(s => s.Username).Select(s => new
            {
                Username = s.Key,
                TotalSessionTime = s.Sum(d => d.Length.TotalMinutes),
                DisplayTotalSessionTime = GetDisplayValue(nameof(currentPeriod.TotalSessionTime), s.Sum(f => f.Length.TotalMinutes)),
                PercentageOfSessionTime = Math.Floor(s.Sum(h => h.Length.TotalMinutes) / currentPeriod.TotalSessionTime * 100)
            }).OrderByDescending(s => s.TotalSessionTime).Take(Math.Clamp(PlayerCount, 1, 1000)).ToList();

            // OrderBy and OrderByDescending are stable, so on tied counts both pick the earliest
            // slice.
            var fewestUsers = timeSplits.OrderBy(s => s.Count).FirstOrDefault();
            var mostUsers = timeSplits.OrderByDescending(s => s.Count).FirstOrDefault();

            return new
            {
                CurrentPeriod = entries,
                TimeSplits = timeSplits,
                Countries = countries,
                Players = players,
                FewestUsersTime = fewestUsers,
                MostUsersTime = mostUsers,
                Demo = !info.HasFeature(LicenceFeatures.Analytics)
            };
        }


        /// <summary>
        /// Formats a duration from the largest unit that reaches 1: seconds under a minute, minutes
        /// and seconds under an hour, hours and minutes under a day, otherwise days and hours.
        /// Example: 3725 seconds is just over 62 minutes, so it shows "1h 2m".
        /// </summary>
        private static string GetDisplayValue(TimeSpan ts)
        {
            if (ts.TotalSeconds < 60) return $"{Math.Floor(ts.TotalSeconds)}s";
            if (ts.TotalMinutes < 60) return $"{Math.Floor(ts.TotalMinutes)}m {ts.Seconds}s";
            if (ts.TotalHours < 24) return $"{Math.Floor(ts.TotalHours)}h {ts.Minutes}m";
            return $"{Math.Floor(ts.TotalDays)}d {ts.Hours}h";
        }


        /// <summary>
        /// Formats a metric by its property name. Names ending in Duration or Time, or starting
        /// with Longest, are read as minutes, and v must then be a boxed double because the cast
        /// throws for any other type. Names ending in Rate become a percentage. Anything else, such
        /// as the integer counts or AverageSessionsPerUser, is returned unchanged.
        /// </summary>
        private static object GetDisplayValue(string name, object v)
        {
            if (name.EndsWith("Duration") || name.EndsWith("Time") || name.StartsWith("Longest"))
            {
                double val = (double)v;
                // Below an hour, 45.7 gives "45 mins". Above 48 hours the format switches to days
                // and hours, so 3000 gives "2d 2h". From 60 to 2880 inclusive it shows hours and
                // minutes, so 150 gives "2h 30m" and 2880 gives "48h 0m".
                if (val < 60) return $"{Math.Floor(val)} mins";
                if (val > (60 * 48))
                {
                    var days = Math.Floor(val / 1440);
                    var hours = Math.Floor((val % 1440) / 60);

                    return $"{days}d {hours}h";
                }
                else
                {
                    var hours = Math.Floor(val / 60);
                    var mins = Math.Floor(val % 60);

                    return $"{hours}h {mins}m";
                }
            }
            else if (name.EndsWith("Rate"))
            {
                var val = (double)v;
                // Shows up to two decimals with trailing zeros dropped: 25 gives "25%" and 12.5
                // gives "12.5%".
                return $"{val:0.##}%";
            }

            return v;
        }

        /// <summary>
        /// Counts the distinct users with a session overlapping the given time range.
        /// </summary>
        internal static int CalculateUniquePresence(IEnumerable<UserSession> sessions, DateTime startTime, DateTime endTime)
        {
            // Overlap test with strict bounds: a session from 09:30 to 10:30 counts in both the
            // 09:00 and 10:00 hourly slices, while one starting exactly at 10:00 counts only from
            // the 10:00 slice onward. Users are told apart by Username here, whereas the period
            // totals count distinct UserId values.
            return sessions.Where(s => s.Started < endTime && s.Ended > startTime).Select(s => s.Username).Distinct().Count();
        }


        /// <summary>
        /// Named in the RequiresPermissions attributes of the two queries: AccessAnalytics for the
        /// summary, AccessUserDetails for one user's details.
        /// </summary>
        public enum AnalyticsPermissions
        {
            AccessAnalytics,
            AccessUserDetails
        }

        /// <summary>
        /// Properties are enumerated by reflection to build the summary rows, so each name sets its
        /// row's label and display format and needs a same-named member in differencePercentages. A
        /// Description attribute supplies the row's description text, which is empty when the
        /// attribute is absent.
        /// </summary>
        private sealed class PeriodMetricInfo
        {
            public int TotalSessions { get; set; }

            public int UniqueUsers { get; set; }

            public int NewUsers { get; set; }

            public double TotalSessionTime { get; set; }

            [Description("Sessions where the user joined, and then quickly left again.")]
            public double BounceRate { get; set; }

            public double AverageSessionDuration { get; set; }

            public double AverageSessionsPerUser { get; set; }

            public double LongestSession { get; set; }
        }

        /// <summary>
        /// One user's figures as returned by GetUserDetails; the time values are in minutes, and
        /// each Display string is the formatted form of the value beside it.
        /// </summary>
        private sealed class UserMetricInfo
        {
            public string Username { get; set; }
            public DateTime FirstSession { get; set; }
            public DateTime LastSession { get; set; }
            public int SessionCount { get; set; }
            public double TotalSessionTime { get; set; }
            public string DisplayTotalSessionTime { get; set; }
            public double AverageSessionTime { get; set; }
            public string DisplayAverageSessionTime { get; set; }
            public double LongestSession { get; set; }
            public string DisplayLongestSession { get; set; }
            public int DaysActive { get; set; }
            public double AverageTimePerDay { get; set; }
            public double AverageTimePerWeek { get; set; }
            public double AverageTimePerMonth { get; set; }
            public Dictionary<DateTime, string> RecentSessions {  get; set; }
        }
    }
}
