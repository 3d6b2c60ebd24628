/*
 * Manages Linux accounts by running the useradd, userdel and chage tools through RunUtilityAsync,
 * and reads /etc/passwd and /etc/group with CsvHelper as colon-separated records. Each method that
 * changes an account first checks the username against a strict pattern, then builds an argument
 * string, and treats a nonzero exit code as failure. Create and remove then re-read /etc/passwd
 * and check the result against the refreshed Users list, so Users matches the file after those
 * calls. Groups is filled only when RefreshGroups is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CsvHelper.Configuration;
using static ModuleShared.Utilities;
using CsvHelper;
using System.Globalization;
using System.Text.RegularExpressions;
using ModuleShared;

namespace SystemUserManagerPlugin
{
    public class LinuxUserManager : IUserManager
    {
        private const string passwdfile = "/etc/passwd";
        private const string groupfile = "/etc/group";

        public string UserHomeBase { get; set; }
        public IEnumerable<SystemUser> Users { get; set; }
        public IEnumerable<LinuxGroup> Groups { get; set; }

        /// <summary>
        /// Fails at once when /etc/passwd is missing, unless the initial read is skipped. One
        /// trailing separator is trimmed, so "/home/" becomes "/home" before it is passed to
        /// useradd -b.
        /// </summary>
        internal LinuxUserManager(string UserHomeBase = "", bool SkipInitialRead = false)
        {
            if (!SkipInitialRead && !File.Exists(passwdfile))
            {
                throw new FileNotFoundException("Couldn't find system passwd file.", passwdfile);
            }

            if (UserHomeBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                UserHomeBase = UserHomeBase[0..^1];
            }

            this.UserHomeBase = UserHomeBase;

            if (!SkipInitialRead)
            {
                RefreshUsers();
            }
        }

        public async Task<bool> CreateUser(SystemUser User)
        {
            if (!IsSafeUsername(User.Username))
            {
                return false;
            }

            // -m creates the home directory, /bin/false as the shell blocks interactive login, and
            // -c sets the comment field from FullName. "--" ends option parsing, so the username
            // is never read as an option.
            var arguments = "-m -s /bin/false -c \"" + EscapeArgument(User.FullName) + "\" -- " + User.Username;
            if (!string.IsNullOrEmpty(UserHomeBase))
            {
                // The base directory is added only when it is set; otherwise useradd falls back to
                // its own default base.
                arguments = "-b \"" + EscapeArgument(UserHomeBase) + "\" " + arguments;
            }

            if (await RunUtilityAsync("useradd", arguments) != 0)
            {
                return false;
            }

            // Success is judged by re-reading /etc/passwd, not by the exit code alone. If that
            // read fails, Users is empty and this returns false.
            RefreshUsers();

            return Users.Any(u => u.Username == User.Username);
        }

        public async Task<bool> RemoveUser(SystemUser User, bool DeleteFiles = false)
        {
            if (!IsSafeUsername(User.Username))
            {
                return false;
            }

            // -r also removes the user's home directory and mail spool.
            var arguments = (DeleteFiles ? "-r " : "") + "-- " + User.Username;
            if (await RunUtilityAsync("userdel", arguments) != 0)
            {
                return false;
            }

            RefreshUsers();

            // This is the reverse of CreateUser's check: the user must be absent from the
            // refreshed list.
            return !Users.Any(u => u.Username == User.Username);
        }

        public async Task<bool> DisableUser(SystemUser User)
        {
            if (!IsSafeUsername(User.Username))
            {
                return false;
            }

            // Expiry day 0, counted from the epoch, marks the account as expired and so blocks
            // login. Unlike create and remove, this does not refresh Users.
            var arguments = "-E 0 -- " + User.Username;
            if (await RunUtilityAsync("chage", arguments) != 0)
            {
                return false;
            }

            return true;
        }

        public async Task<bool> EnableUser(SystemUser User)
        {
            if (!IsSafeUsername(User.Username))
            {
                return false;
            }

            // -1 clears the expiry date that DisableUser set.
            var arguments = "-E -1 -- " + User.Username;
            if (await RunUtilityAsync("chage", arguments) != 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// All records are read into a list while the file is still open, so lazy enumeration can't
        /// outlive the reader. Any failure, including a missing file, is rethrown as a
        /// FormatException that wraps the cause.
        /// </summary>
        internal static IEnumerable<TRecord> ReadCSV<TRecord, TClassMap>(string Filename, string Delimiter = ",")
            where TClassMap : ClassMap<TRecord>
        {
            IEnumerable<TRecord> records;
            try
            {
                // There is no header row, so fields are matched by position through TClassMap.
                CsvConfiguration csvconfig = new(System.Globalization.CultureInfo.InvariantCulture)
                {
                    Delimiter = Delimiter,
                    MissingFieldFound = null, // Avoid throwing errors on missing fields
                    HasHeaderRecord = false,
                    Mode = CsvMode.NoEscape // passwd and group fields are never quoted; a '"' is plain text
                };

                using (var reader = new StreamReader(Filename))
                using (var csv = new CsvReader(reader, csvconfig, false))
                {
                    csv.Context.RegisterClassMap<TClassMap>();

                    records = csv.GetRecords<TRecord>().ToList();
                }
            }
            catch (Exception e)
            {
                throw new FormatException("Failed to parse csv file.", e);
            }

            return records;
        }

        /// <summary>
        /// Updates the local user list
        /// </summary>
        public void RefreshUsers()
        {
            // A read failure leaves an empty list and logs the error instead of throwing, so
            // callers see no users rather than an exception.
            try
            {
                Users = ReadCSV<LinuxUser, LinuxUserClassMap>(passwdfile, ":");
            }
            catch (Exception e)
            {
                Users = Enumerable.Empty<LinuxUser>();
                DefaultLogger.Warning($"Unable to read user list from {passwdfile}");
                DefaultLogger.WriteException(e);
            }
        }

        /// <summary>
        /// Updates the local user group list
        /// </summary>
        public void RefreshGroups()
        {
            // Unlike RefreshUsers, errors reach the caller here as a FormatException, and Groups
            // keeps its previous value.
            Groups = ReadCSV<LinuxGroup, LinuxGroupClassMap>(groupfile, ":");
        }

        /// <summary>
        /// Matching is exact and case-sensitive, and the result is null when nothing matches. Users
        /// must already be loaded; the constructor loads it unless the initial read was skipped.
        /// </summary>
        public SystemUser GetUser(string Name)
        {
            return Users
                .FirstOrDefault(u => u.Username.Equals(Name, StringComparison.InvariantCulture));
        }

        private static bool IsSafeUsername(string Username)
        {
            // Letters, digits, '_' and '.' are allowed anywhere, '-' is allowed after the first
            // character, and one trailing '$' is optional. \z rejects a trailing newline. For
            // example, "svc-1" passes, while "-r" and "a b" fail.
            return !string.IsNullOrEmpty(Username) && Regex.IsMatch(Username, @"^[A-Za-z0-9_.][A-Za-z0-9_.-]*\$?\z");
        }

        private static string EscapeArgument(string Value)
        {
            // Backslashes before a quote are doubled and the quote is escaped. Trailing
            // backslashes are then doubled so the caller's closing quote stays unescaped. For
            // example, a\"b becomes a\\\"b, C:\ becomes C:\\, and null becomes an empty string.
            var escaped = Regex.Replace(Value ?? "", @"(\\*)""", @"$1$1\""");
            return Regex.Replace(escaped, @"(\\+)\z", "$1$1");
        }

        /// <summary>
        /// Maps passwd fields by position: 0 is the name, 2 the UID, 4 the comment, 5 the home
        /// directory and 6 the shell. The password and GID fields are skipped, and Optional leaves
        /// a property unset on short lines.
        /// </summary>
        internal sealed class LinuxUserClassMap : ClassMap<LinuxUser>
        {
            public LinuxUserClassMap()
            {
                Map(m => m.Username).Index(0).Optional();
                Map(m => m.UserID).Index(2).Optional();
                Map(m => m.FullName).Index(4).Optional();
                Map(m => m.HomeDirectory).Index(5).Optional();
                Map(m => m.Shell).Index(6).Optional();
            }
        }
        /// <summary>
        /// Maps group fields: 0 is the name, 2 the GID, and 3 the member list, kept as one
        /// comma-separated string.
        /// </summary>
        internal sealed class LinuxGroupClassMap : ClassMap<LinuxGroup>
        {
            public LinuxGroupClassMap()
            {
                Map(m => m.Name).Index(0).Optional();
                Map(m => m.GroupId).Index(2).Optional();
                Map(m => m.Members).Index(3).Optional();
            }
        }
    }
}
