using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using InstanceManagerPlugin;
using ModuleShared;

namespace InstanceManagerCLI;

/// <summary>
/// Core's fields that its commands share.
/// </summary>
public partial class Core : IDisposable
{
    private readonly IPlatformInfo platform = new MiniPlatformInfo();

    private string ExternalIP = "";
    private string ExternalHost = "";

    /// <summary>
    /// User words (lower case) that stand for a command's method name.
    /// </summary>
    private readonly Dictionary<string, string> NameSubstitutions = new();

    private bool ShowInstanceURL = true;

    private readonly Func<int, TimeSpan, Task<bool>> WaitForProcessExit = DefaultWaitForProcessExit;

    // Licence grade identifiers; they are only compared with a grade the licence server returns,
    // and the licence server refuses every key in this build.
    private static readonly Guid MCMAProGrade;
    private static readonly Guid MCMAEnterpriseGrade;
    private static readonly Guid AMPEnterpriseGrade;

    public void Dispose()
    {
        disposed = true;
        GC.SuppressFinalize(this);
    }
}
