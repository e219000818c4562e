using System;

/// <summary>
/// The message service as the host sees it: Worker starts it once and disposes it on stop.
/// </summary>
public interface IImService : IDisposable
{
    bool Start();
}
