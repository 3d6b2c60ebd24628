/*
 * Holds settings for fetching a list of options from a remote source. The defaults are a JSON
 * response, a one-hour cache, refreshing at startup, and a placeholder value for when nothing is
 * found.
 */
namespace ModuleShared;

public class RemoteOptionSourceSpec
{
    public string Url { get; set; }
    public string ResultPath { get; set; }
    public string ResponseFormat { get; set; } = "json";
    public string ValueField { get; set; }
    public string LabelField { get; set; }
    public string RegexPattern { get; set; }
    public string SortOrder { get; set; }
    public int CacheSeconds { get; set; } = 3600;
    public bool RefreshOnStartup { get; set; } = true;
    public string NotFoundValue { get; set; } = "Not Available";
    public Dictionary<string, string> PrependItems { get; set; }
    public Dictionary<string, string> Headers { get; set; }
    public string UserAgent { get; set; }
}
