// Stand-in for the LdapForNet library (LDAP client), which NuGet does not serve here.
// Written from its callers (005 ESHome.GetUsersFromLDSNew, 006 Extensions.GetAttr): only the members
// they use. The work is done by System.DirectoryServices.Protocols (served); its LdapException is
// what the callers catch.
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;

namespace LdapForNet.Native
{
    public static class Native
    {
        public enum LdapVersion
        {
            LDAP_VERSION2 = 2,
            LDAP_VERSION3 = 3,
        }

        public enum LdapSearchScope
        {
            LDAP_SCOPE_BASE = 0,
            LDAP_SCOPE_ONELEVEL = 1,
            LDAP_SCOPE_SUBTREE = 2,
        }
    }
}

namespace LdapForNet
{
    /// <summary>A found entry: its DN and its attributes, each with its string values.</summary>
    public class LdapEntry
    {
        public string Dn { get; set; }
        public Dictionary<string, List<string>> Attributes { get; set; } = new Dictionary<string, List<string>>();
    }

    public class LdapConnection : IDisposable
    {
        System.DirectoryServices.Protocols.LdapConnection _conn;

        /// <summary>url: LDAP://host:port.</summary>
        public void Connect(string url, Native.Native.LdapVersion version = Native.Native.LdapVersion.LDAP_VERSION3)
        {
            var uri = new Uri(url.Replace("LDAP://", "ldap://", StringComparison.OrdinalIgnoreCase));
            _conn = new System.DirectoryServices.Protocols.LdapConnection(new LdapDirectoryIdentifier(uri.Host, uri.Port));
            _conn.SessionOptions.ProtocolVersion = (int)version;
        }

        /// <summary>mechanism "SIMPLE": a simple bind with the DN and password.</summary>
        public void Bind(string mechanism, string userDn, string password)
        {
            _conn.AuthType = AuthType.Basic;
            _conn.Bind(new NetworkCredential(userDn, password));
        }

        public IList<LdapEntry> Search(string baseDn, string filter, string[] attributes = null, Native.Native.LdapSearchScope scope = Native.Native.LdapSearchScope.LDAP_SCOPE_SUBTREE)
        {
            var resp = (SearchResponse)_conn.SendRequest(new SearchRequest(baseDn, filter, (SearchScope)(int)scope, attributes));
            var list = new List<LdapEntry>();
            foreach (SearchResultEntry e in resp.Entries)
            {
                var entry = new LdapEntry { Dn = e.DistinguishedName };
                foreach (string name in e.Attributes.AttributeNames)
                {
                    entry.Attributes[name] = e.Attributes[name].GetValues(typeof(string)).Cast<string>().ToList();
                }
                list.Add(entry);
            }
            return list;
        }

        public void Dispose()
        {
            _conn?.Dispose();
        }
    }
}

namespace LdapForNet.Utils
{
    // The web controllers name this namespace in a using line and call nothing in it; the class
    // only makes the namespace exist for them.
    internal static class LdapUtils
    {
    }
}
