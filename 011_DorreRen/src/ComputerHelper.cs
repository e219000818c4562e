/*
 * Answers questions about this machine's network identity: its host name, IP addresses and active
 * Ethernet MAC addresses, and whether a server string points back to this machine. It also checks
 * whether an IP falls inside an allow-list of patterns. Depending on the method, local addresses
 * come either from NetworkInterface unicast addresses or from a DNS lookup of the host name.
 * CheckIpValid splits a '|' list and hands each entry to CheckIpPattern, which accepts an exact
 * match, a '*' last part or a "low-high" range on the last part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;


public static class ComputerHelper
{
    /// <summary>
    /// 获取本机IP地址
    /// </summary>
    public static List<string> GetLocalIp()
    {
        // The fixed aliases come first, so they lead the returned list ahead of the interface
        // addresses.
        string[] arrLocalIp = { "127.0.0.1", "localhost", "." };

        var listLocalIp = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address.ToString());

        // Union drops duplicates and keeps first occurrences in order.
        return arrLocalIp.Union(listLocalIp).Distinct().ToList();
    }

    /// <summary>
    /// 验证服务器是否为本机服务器
    /// </summary>
    public static bool IsLocalHost(string server)
    {
        if (string.IsNullOrEmpty(server)) return false;
        // The aliases are accepted before any lookup; "localhost" is compared ignoring case, the
        // other two exactly.
        if (server == "." || server == "127.0.0.1" || server.ToLower() == "localhost") return true;
        IPAddress target;
        // Only IP literals are checked against interface addresses; any other host name, including
        // this machine's own name, returns false here.
        if (IPAddress.TryParse(server, out target))
        {
            var iplist = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Select(ua => ua.Address)
                .ToList();

            // Equals compares address values, not their text form.
            return iplist.Any(a => a.Equals(target));
        }
        return false;
    }
    /// <summary>
    /// Fills computerName with the DNS host name and ips with its addresses joined by commas, then
    /// decides locality; both outputs are set even when the result is false.
    /// </summary>
    public static  bool IsLocalHost( string server, ref string computerName, ref string ips)
    {
        computerName = "";
        ips = "";
        string name = Dns.GetHostName();
        IPAddress[] hosts = Dns.GetHostAddresses(name);

        // Returns false only when the name is empty and DNS gives no addresses; otherwise the
        // outputs are filled.
        if (string.IsNullOrEmpty(name) && hosts.Length == 0)
        {
            return false;
        }
        else
        {
            computerName = name;
            StringBuilder sb = new StringBuilder();
            string[] ipFormItem = new String[hosts.Length];
            for (int i = 0; i < hosts.Length; i++)
            {
                ipFormItem[i] = hosts[i].ToString();
                if (i > 0) sb.Append(",");
                sb.Append(ipFormItem[i]);
            }
            ips = sb.ToString();
            if (server == "." || server == "127.0.0.1" || server.ToLower() == "localhost") return true;

            string sCheck = server;
            // Everything from the first backslash on is dropped, so "HOST\INSTANCE" is checked as
            // "HOST".
            int iSlash = server.IndexOf("\\");
            if (iSlash >= 0)
            {
                sCheck = server.Substring(0, iSlash);
            }
            // The host name is compared ignoring case, and the stripped part is also tested
            // against the fixed aliases.
            if (sCheck.ToLower() == name.ToLower() || sCheck.ToLower() == "." || sCheck == "127.0.0.1" || sCheck.ToLower() == "localhost")
            {
                return true;
            }
            for (int i = 0; i < ipFormItem.Length; i++)
            {
                // An exact text match against each DNS address string.
                if (sCheck == ipFormItem[i]) return true;
            }
            return false;
        }
    }
    /// <summary>
    /// 获取计算机名
    /// </summary>
    public static string GetComputerName()
    {
        return Dns.GetHostName();
    }

    /// <summary>
    /// 获取当前系统中所有的IP地址
    /// </summary>
    public static string GetIps()
    {
        // Uses a DNS lookup of the host name, not the interface list that GetLocalIp reads.
        IPAddress[] hosts = Dns.GetHostAddresses(GetComputerName());

        List<string> ipList = new List<string>();
        for (int i = 0; i < hosts.Length; i++)
        {
            // IPv6 link-local addresses are left out; every other address DNS returns is kept.
            if (!hosts[i].IsIPv6LinkLocal)
            {
                ipList.Add(hosts[i].ToString());
            }
        }
        // Joined with '|'; the result is an empty string when no address remains.
        return string.Join("|", ipList.ToArray());
    }

    /// <summary>
    /// 获取当前系统中的所有活动网卡的MAC地址
    /// </summary>
    public static string GetMacAddr()
    {
        List<string> listMacAddr = new List<string>();
        var nicArr = NetworkInterface.GetAllNetworkInterfaces();

        foreach (NetworkInterface ni in nicArr)
        {
            // Only Ethernet interfaces that are Up count; wireless, loopback and down adapters are
            // skipped.
            if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet || ni.OperationalStatus != OperationalStatus.Up)
            {
                continue;
            }
            // Each byte becomes two uppercase hex digits joined by ':', and the adapters are then
            // joined with '|'.
            listMacAddr.Add(string.Join(":", ni.GetPhysicalAddress().GetAddressBytes().Select(t => t.ToString("X2"))));
        }

        return string.Join("|", listMacAddr);
    }

    public static bool CheckIpValid(string ip, string patternList)
    {
        // Returns on the first pattern that matches; an empty entry from a doubled or trailing '|'
        // only matches an ip that is empty once spaces are removed.
        string[] split = patternList.Split('|');
        for (int i = 0, len = split.Length; i < len; i++)
        {
            string pattern = split[i];
            if (CheckIpPattern(ip, pattern))
            {
                return true;
            }
        }
        return false;
    }
    private static bool CheckIpPattern(string ip, string pattern)
    {

        // Spaces are removed from both sides before any comparison.
        string newip = ip.Replace(" ", "");
        string newpattern = pattern.Replace(" ", "");
        if (newip == newpattern)
        {
            return true;
        }
        bool blnValid = false;

        // The ip and the pattern are each split at their last dot, and the leading parts must be
        // equal text.
        int pos = newip.LastIndexOf(".");
        if (pos < 0)
        {
            return false;
        }
        string ip1 = newip.Substring(0, pos);
        string ip2 = newip.Substring(pos + 1);

        pos = newpattern.LastIndexOf(".");
        if (pos < 0)
        {
            return false;
        }
        string pt1 = newpattern.Substring(0, pos);
        string pt2 = newpattern.Substring(pos + 1);
        if (ip1 != pt1)
        {
            return false;
        }
        // Example: ip "a.b.c.15" with pattern "a.b.c.10-20" gives the prefix "a.b.c" on both sides
        // and 10 <= 15 <= 20, so the result is true; "a.b.c.*" accepts any last part.
        if (pt2 == "*")
        {
            blnValid = true;
        }
        else
        {
            pos = pt2.IndexOf('-');
            // A last part that is neither '*' nor a range is rejected here; an equal single number
            // was already accepted by the exact match above.
            if (pos < 0)
            {
                return false;
            }
            string pt21 = pt2.Substring(0, pos);
            string pt22 = pt2.Substring(pos + 1);
            // Both bounds are inclusive and are compared as numbers through Pubfunc.ToInt.
            if (Pubfunc.ToInt(ip2) >= Pubfunc.ToInt(pt21) && Pubfunc.ToInt(ip2) <= Pubfunc.ToInt(pt22))
            {
                blnValid = true;
            }
        }
        return blnValid;
    }

}
