// Stand-in for LdapForNet (an LDAP client that NuGet does not serve here), written from its
// callers: connect, simple bind and search, done through System.DirectoryServices.Protocols.
using System;
using System.Collections.Generic;
using System.Net;
using Protocols = System.DirectoryServices.Protocols;

namespace LdapForNet.Native
{
    public static class Native
    {
        public enum LdapVersion { LDAP_VERSION3 = 3 }
        public enum LdapSearchScope { LDAP_SCOPE_BASE = 0, LDAP_SCOPE_ONELEVEL = 1, LDAP_SCOPE_SUBTREE = 2 }
    }
}

namespace LdapForNet
{
    using LdapForNet.Native;

    /// <summary>One entry found by a search: its DN and its attributes with their values.</summary>
    public class LdapEntry
    {
        public string Dn { get; set; }
        public Dictionary<string, List<string>> Attributes { get; set; } = new Dictionary<string, List<string>>();
    }

    public class LdapConnection : IDisposable
    {
        private Protocols.LdapConnection m_oConn;

        /// <summary>Opens a connection to "LDAP://host:port".</summary>
        public void Connect(string url, Native.Native.LdapVersion version = Native.Native.LdapVersion.LDAP_VERSION3)
        {
            Uri uri = new Uri(url);
            m_oConn = new Protocols.LdapConnection(new Protocols.LdapDirectoryIdentifier(uri.Host, uri.Port == -1 ? 389 : uri.Port));
            m_oConn.SessionOptions.ProtocolVersion = (int)version;
        }

        /// <summary>Binds with a DN and password (the SIMPLE mechanism).</summary>
        public void Bind(string mechanism, string userDn, string password)
        {
            m_oConn.AuthType = Protocols.AuthType.Basic;
            m_oConn.Bind(new NetworkCredential(userDn, password));
        }

        public IList<LdapEntry> Search(string baseDn, string filter, string[] attributes = null,
            Native.Native.LdapSearchScope scope = Native.Native.LdapSearchScope.LDAP_SCOPE_SUBTREE)
        {
            var request = new Protocols.SearchRequest(baseDn, filter, (Protocols.SearchScope)scope, attributes);
            var response = (Protocols.SearchResponse)m_oConn.SendRequest(request);
            var entries = new List<LdapEntry>();
            foreach (Protocols.SearchResultEntry e in response.Entries)
            {
                var entry = new LdapEntry { Dn = e.DistinguishedName };
                foreach (string name in e.Attributes.AttributeNames)
                {
                    var values = new List<string>();
                    foreach (object v in e.Attributes[name].GetValues(typeof(string)))
                        values.Add((string)v);
                    entry.Attributes[name] = values;
                }
                entries.Add(entry);
            }
            return entries;
        }

        public void Dispose()
        {
            m_oConn?.Dispose();
        }
    }
}
