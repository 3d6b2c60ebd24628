/*
 * Provides an ILogger that discards every message and answers every prompt with an empty string,
 * for code that needs a logger but wants no output. Default holds one shared instance to pass
 * around instead of creating new ones.
 */
using System;

namespace ModuleShared;

/// <summary>
/// Implementation of a null logger. Swallows all messages.
/// </summary>
public class NullLogger : ILogger
{
    public static ILogger Default { get; } = new NullLogger();

    /// <summary>
    /// Declared to satisfy ILogger; nothing in this class raises it, so subscribers receive
    /// nothing.
    /// </summary>
    public event EventHandler<LogEventArgs>? MessageLogged;

    public void Activity(RawString message) { 
        
    }

    public void Chat(string who, RawString message) { 

    }

    public void Debug(RawString message) { 
        
    }

    public void Developer(RawString message) { 
        
    }

    public void Error(RawString message) { 
        
    }

    public void Info(RawString message) { 
        
    }

    public void Notice(RawString message) { 
        
    }

    public void Warning(RawString message) { 
        
    }

    public void Fatal(RawString message) { 
        
    }

    public void ConsoleOutput(RawString message) { 
        
    }

    /// <summary>
    /// Each FormattableString overload converts the message to RawString and forwards to the
    /// matching RawString overload, which is empty, so the message is at most formatted and then
    /// dropped.
    /// </summary>
    public void Activity(FormattableString message) {
        Activity((RawString)message);
    }

    public void Chat(string who, FormattableString message) {
        Chat(who, (RawString)message.ToString());
    }

    public void Debug(FormattableString message) {
        Debug((RawString)message);
    }

    public void Developer(FormattableString message) {
        Developer((RawString)message.ToString());
    }

    public void Error(FormattableString message) {
        Error((RawString)message);
    }

    public void Info(FormattableString message) {
        Info((RawString)message);
    }

    public void Notice(FormattableString message) {
        Notice((RawString)message);
    }

    public void Warning(FormattableString message) {
        Warning((RawString)message);
    }

    public void Fatal(FormattableString message) {
        Fatal((RawString)message);
    }

    public void ConsoleOutput(FormattableString message) {
        ConsoleOutput((RawString)message.ToString());
    }

    /// <summary>
    /// Always returns an empty string, so callers get "" rather than their DefaultValue.
    /// </summary>
    public string Query(string Prompt, string DefaultValue = "", bool Hidden = false) {
        return "";
    }

    public void SetContext(string Name)
    {
    }
}
