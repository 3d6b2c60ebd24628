using System;
using System.Collections.Generic;
using System.Net.Http;

namespace ModuleShared;

/// <summary>
/// Mirror repository used in place of a GitHub repository for git clone.
/// </summary>
public class RepoMirror(string gitUrl, string zipUrl, string defaultBranch)
{
    public string GitUrl { get; } = gitUrl;
    public string ZipUrl { get; } = zipUrl;
    public string DefaultBranch { get; } = defaultBranch;
}

/// <summary>
/// Keys are matched as "owner/repo" regardless of case.
/// </summary>
public static class RepoMirrors
{
    private const string CdnBase = "https://cdn-repo.example";

    private static readonly Dictionary<string, RepoMirror> mirrors = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CaldaNix/AMPTemplates"] = new RepoMirror(CdnBase + "/AMPTemplates.git", null, "main"),
        ["CaldaNix/AMPThemes"] = new RepoMirror(CdnBase + "/AMPThemes.git", null, "main")
    };

    /// <summary>
    /// Returns null when no mirror is registered for the pair.
    /// </summary>
    public static RepoMirror Get(string ownerName, string repoName)
    {
        string key = $"{ownerName}/{repoName}";
        return mirrors.TryGetValue(key, out RepoMirror mirror) ? mirror : null;
    }

    /// <summary>Clone URL for instance templates — the mirror if one exists, otherwise https://github.com/{owner}/{repo}.git.</summary>
    public static string GetCloneUrl(string ownerName, string repoName)
    {
        return Get(ownerName, repoName)?.GitUrl
               ?? $"https://github.com/{ownerName}/{repoName}.git";
    }
}
