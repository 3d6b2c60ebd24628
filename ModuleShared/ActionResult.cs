/*
 * Carries the outcome of an operation as a Status flag plus optional Reason, SupportURL and
 * SupportTitle text, and in the generic form also a typed Result. Factory members build failures
 * from either RawString or FormattableString messages, and both paths end in a constructor that
 * turns the message into a plain string, so the object holds only strings and serializes with
 * Json.NET. Implicit conversions let code return a bool, an Exception, a value of T or the result
 * itself where an ActionResult, ActionResult<T> or a completed Task of either is expected.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ModuleShared;

public class ActionResult
{
    /// <summary>
    /// Gets a successful <see cref="ActionResult"/>
    /// </summary>
    [JsonIgnore] public static ActionResult Success { get; } = new(true);

    /// <summary>
    /// Gets an unspecified failure <see cref="ActionResult"/>
    /// </summary>
    [JsonIgnore] public static ActionResult Failure { get; } = new(false);

    /// <summary>
    /// Gets a failure <see cref="ActionResult"/> with a reason of Access Denied.
    /// </summary>
    [JsonIgnore] public static ActionResult AccessDenied { get; } = new(false, (RawString)"Access Denied. You do not have permission to perform this operation");

    public bool Status { get; set; }

    /// <summary>
    /// Null when no reason was given; ToString treats null and empty alike and then omits the
    /// reason.
    /// </summary>
    public string? Reason { get; set; }
    public string? SupportURL { get; set; }
    public string? SupportTitle { get; set; }

    /// <summary>
    /// Parameterless constructor for Json.NET, which then fills the settable properties; Status
    /// starts false until set.
    /// </summary>
    [JsonConstructor]
    public ActionResult()
    { }

    /// <summary>
    /// Create a simple success/fail <see cref="ActionResult"/>.
    /// </summary>
    /// <param name="Status">true => Success</param>
    public ActionResult(bool Status)
    {
        this.Status = Status;
    }

    public ActionResult(bool Status, RawString? Reason, string? SupportURL = null, RawString? SupportTitle = null)
    {
        this.Status = Status;
        // RawString text is taken through Value, and a null argument leaves the property null.
        this.Reason = Reason?.Value;
        this.SupportURL = SupportURL;
        this.SupportTitle = SupportTitle?.Value;
    }

    public ActionResult(bool Status, FormattableString? Reason, string? SupportURL = null, FormattableString? SupportTitle = null)
    {
        this.Status = Status;
        // The FormattableString is rendered here with the current culture, so the stored Reason is
        // already fixed text.
        this.Reason = Reason?.ToString();
        this.SupportURL = SupportURL;
        this.SupportTitle = SupportTitle?.ToString();
    }

    /// <summary>
    /// Create an explicit "Access Denied" <see cref="ActionResult"/> with a custom message.
    /// </summary>
    public static ActionResult AccessDeniedReason(FormattableString Reason) =>
        new(false, Reason);

    /// <summary>
    /// Create an explicit "Access Denied" <see cref="ActionResult"/> with a custom message.
    /// </summary>
    public static ActionResult AccessDeniedReason(RawString Reason) =>
        new(false, Reason);

    /// <summary>
    /// Create a simple failure <see cref="ActionResult"/> with a <paramref name="Reason"/>.
    /// </summary>
    public static ActionResult FailureReason(RawString Reason, string SupportURL = "", RawString? SupportTitle = null) =>
        new(false, Reason, SupportURL, SupportTitle);

    /// <summary>
    /// Create a simple failure <see cref="ActionResult"/> with a <paramref name="Reason"/>.
    /// </summary>
    public static ActionResult FailureReason(FormattableString Reason, string SupportURL = "", FormattableString? SupportTitle = null) =>
        new(false, Reason, SupportURL, SupportTitle);

    /// <summary>
    /// Returns one of the two shared static instances rather than a new object, so every call with
    /// the same value yields the same reference.
    /// </summary>
    public static ActionResult FromBool(bool value)
    {
        if (!value) return Failure;

        return Success;
    }

    public static implicit operator ActionResult(bool r) => FromBool(r);
    /// <summary>
    /// Lets a method declared to return Task&lt;ActionResult&gt; return an ActionResult directly,
    /// wrapped as an already completed task.
    /// </summary>
    public static implicit operator Task<ActionResult>(ActionResult r) => Task.FromResult(r);

    /// <summary>
    /// Turns a thrown exception into a failure whose Reason is the exception's Message; going
    /// through FailureReason, SupportURL becomes an empty string rather than null.
    /// </summary>
    public static implicit operator ActionResult(Exception ex) => ActionResult.FailureReason(ex.Message);

    public override string ToString()
    {
        // For example Status false with Reason "Disk full" gives "Failure - Disk full", while a
        // null or empty Reason gives just "Failure".
        return (Status ? "Success" : "Failure") + (string.IsNullOrEmpty(Reason) ? "" : (" - " + Reason));
    }
}

/// <summary>
/// Adds a typed Result to the outcome; Result is independent of Status, so a failure can still
/// carry a value and a success may carry default.
/// </summary>
public class ActionResult<T> : ActionResult
{
    public T? Result { get; set; }

    [JsonConstructor]
    public ActionResult()
    { }

    public ActionResult(bool Status, T? Result) : base(Status)
    {
        this.Result = Result;
    }

    /// <summary>
    /// Create a simple success/fail <see cref="ActionResult"/>.
    /// </summary>
    /// <param name="Status">true => Success</param>
    public ActionResult(bool Status, T? Result, RawString? Reason, string? SupportURL = null, RawString? SupportTitle = null) : base(Status, Reason, SupportURL, SupportTitle)
    {
        this.Result = Result;
    }

    public ActionResult(bool Status, T? Result, FormattableString? Reason, string? SupportURL = null, FormattableString? SupportTitle = null) : base(Status, Reason, SupportURL, SupportTitle)
    {
        this.Result = Result;
    }

    /// <summary>
    /// Copies Status, Reason, SupportURL and SupportTitle from an existing result into a new typed
    /// one, which lets every typed factory below reuse the untyped factories.
    /// </summary>
    public static ActionResult<T> FromActionResult(ActionResult original, T? value) =>
        new(original.Status, value, original.Reason, original.SupportURL, original.SupportTitle);

    /// <summary>
    /// Same copy with Result left at default.
    /// </summary>
    public static ActionResult<T> FromActionResult(ActionResult original) =>
        new(original.Status, default!, original.Reason, original.SupportURL, original.SupportTitle);

    public static ActionResult<T> Failure(T value)
    {
        return FromActionResult(ActionResult.Failure, value);
    }

    public static ActionResult<T> Success(T value)
    {
        return FromActionResult(ActionResult.Success, value);
    }

    public static ActionResult<T> FailureReason(RawString Reason) =>
        FromActionResult(ActionResult.FailureReason(Reason), default!);

    public static ActionResult<T> FailureReason(RawString Reason, string SupportURL, RawString? SupportTitle = null) =>
        FromActionResult(ActionResult.FailureReason(Reason, SupportURL, SupportTitle), default!);

    public static ActionResult<T> FailureReason(FormattableString Reason) =>
        FromActionResult(ActionResult.FailureReason(Reason), default!);

    public static ActionResult<T> FailureReason(FormattableString Reason, string SupportURL, FormattableString? SupportTitle = null) =>
        FromActionResult(ActionResult.FailureReason(Reason, SupportURL, SupportTitle), default!);

    public static ActionResult<T> FailureReason(RawString Reason, T value) =>
        FromActionResult(ActionResult.FailureReason(Reason), value);

    public static ActionResult<T> FailureReason(FormattableString Reason, T value) =>
        FromActionResult(ActionResult.FailureReason(Reason), value);

    /// <summary>
    /// Access denied is only a failure with the given reason text; nothing else sets it apart from
    /// other failures.
    /// </summary>
    public static ActionResult<T> AccessDeniedReason(RawString Reason) =>
        FromActionResult(new ActionResult(false, Reason), default!);

    public static ActionResult<T> AccessDeniedReason(FormattableString Reason) =>
        FromActionResult(new ActionResult(false, Reason), default!);

    // Cast from the result to T for convenience
    public static implicit operator T?(ActionResult<T> source) =>
        source.Result;
    
    /// <summary>
    /// A bare value of T becomes a success carrying it, so a method returning ActionResult&lt;T&gt;
    /// can simply return the value; the reverse conversion above yields Result whatever the Status,
    /// so a failure converts to its stored value or default.
    /// </summary>
    public static implicit operator ActionResult<T>(T source) =>
        ActionResult<T>.Success(source);

    public static implicit operator Task<ActionResult<T>>(ActionResult<T> r) => Task.FromResult(r);
}
