using System.Diagnostics;
using LinqToDB;
using LinqToDB.Data;

namespace QPad;

/// <summary>The base of the generated data contexts: logs each SQL text it executes and stops when the run is cancelled.</summary>
public class ScriptDb : DataConnection
{
    /// <summary>Set by the runner; cancelled when the host sends "cancel".</summary>
    public static CancellationToken CancellationToken { get; set; }

    public ScriptDb(string providerName, string connectionString)
        : base(new DataOptions().UseConnectionString(providerName, connectionString).UseTracing(TraceLevel.Info, Trace))
    {
    }

    static void Trace(TraceInfo info)
    {
        if (info.TraceInfoStep != TraceInfoStep.BeforeExecute) return;
        CancellationToken.ThrowIfCancellationRequested();
        SqlLog.Log(info.SqlText);
    }
}
