/*
 * A process-wide queue of parsed SyncMsg objects, filled by socket receive threads and drained by
 * one worker, with every access under qLock. Init must run first and replaces any existing queue.
 */
using System;
using System.Collections.Generic;

public class modMQ
{
    static Queue<SyncMsg> q;
    static readonly object qLock = new object();

    public static void Init()
    {
        q = new Queue<SyncMsg>();
    }

    public static void Enqueue(string clientKey, string msg)
    {
        try
        {
            string[] client = clientKey.Split(':');
            SyncMsg mi = new SyncMsg();
            mi.FromXml(msg);
            mi.ClientIp = client[0];
            mi.ClientPort = int.Parse(client[1]);
            lock (qLock) { q.Enqueue(mi); }


        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in modMQ.Enqueue:" + ex.Message);
        }
    }

    public static void Enqueue(SyncMsg mi)
    {
        lock (qLock) { q.Enqueue(mi); }
    }
    public static SyncMsg Dequeue()
    {
        lock (qLock) { return q.Dequeue(); }
    }

    public static int Count()
    {
        lock (qLock) { return q.Count; }
    }

}
