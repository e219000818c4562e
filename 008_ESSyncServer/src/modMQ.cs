using System;
using System.Collections.Generic;

public class modMQ
{
    static Queue<SyncMsg> q;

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
            q.Enqueue(mi);


        }
        catch (Exception ex)
        {
            modLogFile.WriteLog_("Error in modMQ.Enqueue:" + ex.Message);
        }
    }

    public static void Enqueue(SyncMsg mi)
    {
        q.Enqueue(mi);
    }
    public static SyncMsg Dequeue()
    {
        return q.Dequeue();
    }

    public static int Count()
    {
        return q.Count;
    }

}
