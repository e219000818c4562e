using System;
using System.IO;
using GaldeNix;
using Xunit;

[Collection("NFS")]
public class NfsTests
{
    [Fact]
    public void FileIsUploadedListedAndDownloaded()
    {
        string tmp = Path.Combine(Path.GetTempPath(), "nfs-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        Environment.SetEnvironmentVariable("ES_NFS_ROOT", Path.Combine(tmp, "root"));
        string local = Path.Combine(tmp, "a.txt");
        File.WriteAllText(local, "hello nfs");
        using var nfs = new NFS_Cmd();
        nfs.LogIn("127.0.0.1", 8888, "", "s1", "", "");
        int index = 0;
        Assert.True(nfs.Mk("127.0.0.1", 8888, "", "", "/docs/in", true));
        Assert.True(nfs.Upload("127.0.0.1", 8888, "", "", local, "/docs/in/b.txt", false, ref index));
        var state = nfs.GetLoadState(index);
        Assert.Equal(100, state.percent);
        Assert.Equal(9, state.complete_size);
        Assert.Contains("name=\"b.txt\" path=\"/docs/in/b.txt\"", nfs.ListFile("127.0.0.1", 8888, "", "", "/docs/in"));
        Assert.Contains("name=\"in\"", nfs.Dir("127.0.0.1", 8888, "", "", "/docs"));
        Assert.True(nfs.Download("127.0.0.1", 8888, "", "", "/docs/in/b.txt", Path.Combine(tmp, "out"), "c.txt", false, ref index));
        Assert.Equal("hello nfs", File.ReadAllText(Path.Combine(tmp, "out", "c.txt")));
        Assert.False(nfs.DelFile("127.0.0.1", 8888, "", "", "/docs/in/none.txt"));
        Assert.NotEqual(0, nfs.ErrNumber);
        Directory.Delete(tmp, true);
    }
}
