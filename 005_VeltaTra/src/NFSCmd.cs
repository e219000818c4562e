using GaldeNix;

// The one
// file-server client of the process, logged in with the session of the connection that asks for
// it first. It stays null while the login fails, which the callers check.

/// <summary>
/// 文件服务器客户端
/// </summary>
public static class NFSCmd
{
    public static NFS_Cmd g_oNFSCmd;

    public static void GetNFSCmd(CESTypeConnState st)
    {
        if (g_oNFSCmd != null)
            return;
        NFS_Cmd cmd = new NFS_Cmd();
        if (cmd.LogIn(st.server, st.port, st.getProxyInfo(), st.loginInfo.sesId, "", ""))
            g_oNFSCmd = cmd;
    }
}
