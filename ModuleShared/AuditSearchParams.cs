/*
 * Carries optional filter values and a sort choice for an audit search; the nullable timestamps
 * let either end of the range be left open, and sorting defaults to descending.
 */
using System;
namespace ModuleShared;

public class AuditSearchParams {
    public DateTime? StartTimestamp { get; set; }
    public DateTime? EndTimestamp { get; set; }
    public string User { get; set; }
    public string Source { get; set; }
    public string Category { get; set; }
    public string MessageContains { get; set; }
    public string SortField { get; set; }

    public bool SortDescending { get; set; } = true;
}
