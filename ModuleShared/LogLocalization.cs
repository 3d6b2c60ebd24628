/*
 * Loads per-locale translation tables from JSON files in WebRoot/Locale once, then translates log
 * text for the current session's preferred locale. If the session has no preference it uses the
 * server default, and then "en". English, or a locale with no loaded table, returns the text
 * unchanged. A known locale that lacks the key yields a MISSING TRANSLATION marker. Formattable
 * strings are looked up by their format template and re-filled with the original arguments.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ModuleShared
{
	public static class LogLocalization
	{
		public static string DefaultServerLocale { get; set; } = null;

		public static async Task InitAsync(string defaultLocale = "en")
		{
			// The flag is set before loading, so a failed or empty load is never retried in the
			// same process.
			if (initComplete == true)
				return;
			initComplete = true;
			DefaultServerLocale = defaultLocale;


			// The relative path resolves against the process's working directory.
			var infoDir = new DirectoryInfo("WebRoot/Locale");
			if (!infoDir.Exists)
			{
				Utilities.DefaultLogger.Info($"No locale data exists (Missing WebRoot/Locale directory). Translations will not be available.");
				return;
			}
			var infos = infoDir.EnumerateFiles("*.json");

			if (!infos.Any())
			{
				Utilities.DefaultLogger.Info($"No locale data exists (WebRoot/Locale contains no json files). Translations will not be available.");
				return;
			}

			foreach (var finfo in infos)
			{
				try
				{
					var file = await File.ReadAllTextAsync(finfo.FullName);


					var data = Newtonsoft.Json.JsonConvert.DeserializeObject<LocaleDataInfo>(file);
					// The first file declaring a locale name wins, and later files with the same
					// name are skipped.
					if (localeData.ContainsKey(data.LocaleName))
					{
						Utilities.DefaultLogger.Warning($"Duplicate locale data found for {data.LocaleName} from {finfo.Name}. This will be ignored.");
						continue;
					}

					Utilities.DefaultLogger.Debug($"Loading locale data for {data.LocaleName} from {finfo.Name}...");
					localeData[data.LocaleName] = new SortedDictionary<string, string>(data.Strings);
				}
				catch (Exception ex)
				{
					// A malformed file is logged and skipped, so one bad file does not stop the
					// others from loading.
					Utilities.DefaultLogger.Error($"Error loading locale data for {finfo.FullName}...");
					Utilities.DefaultLogger.WriteExceptionDebug(ex);
				}
			}
		}


		public static IEnumerable<string> AvailableLocales
		{
			get
			{
				return localeData.Keys;
			}
		}

		public static string LocaliseFormattable(FormattableString data)
		{
			//Get Current Locale
			var locale = AmpSession.Current?.PreferredLocale ?? DefaultServerLocale ?? "en";
			if (locale == "en")
				return data.ToString();

			if (!localeData.TryGetValue(locale, out var localeStrings))
				return data.ToString();

			// The key is the template: $"Saved {n} files" has the Format "Saved {0} files", and
			// the translation must use the same numbered placeholders.
			if (!localeStrings.TryGetValue(data.Format, out var namedString))
				return $"MISSING TRANSLATION ({locale}) - {data} : {data.Format}";

			try
			{
				// A translation with more placeholders than arguments throws FormatException,
				// which is reported as BAD TRANSLATION DATA.
				return String.Format(namedString, data.GetArguments());
			}
			catch
			{
				return $"BAD TRANSLATION DATA ({locale}) - {data}";
			}
		}

		private static SortedDictionary<string, SortedDictionary<string, string>> localeData = new SortedDictionary<string, SortedDictionary<string, string>>();
		static bool initComplete = false;


		public static string LocaliseString(string data)
		{
			// Null passes straight through, so callers never get a MISSING TRANSLATION for absent
			// text.
			if (data == null)
				return null;

			var locale = AmpSession.Current?.PreferredLocale ?? DefaultServerLocale ?? "en";

			if (locale == "en")
				return data.ToString();

			if (!localeData.TryGetValue(locale, out var localeStrings))
				return data.ToString();

			if (!localeStrings.TryGetValue(data, out var namedString))
				return $"MISSING TRANSLATION ({locale}) - {data}";

			return namedString;

		}

		private sealed class LocaleDataInfo
		{
			public string LocaleName { get; set; }
			public Dictionary<string, string> Strings { get; set; }
		}

	}
}
