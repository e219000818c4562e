using System;

/// <summary>
/// The sync engine as the host sees it: Worker starts it once and disposes it on stop.
/// </summary>
public interface ISyncService : IDisposable
{
    bool Start();
}
