// Stand-in for the part of System.DirectoryServices that LDAPClient uses, built in place of the
// framework's assembly where it is not built on Windows: Mono's own assembly throws
// NotImplementedException from DirectorySearcher.Sort. It holds only the members that LDAPClient
// calls and searches through Mono's Novell.Directory.Ldap: a simple bind with Username and
// Password, a subtree search for the loaded attributes, the results ordered by the sort attribute.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        Secure = 1
    }

    public enum SortDirection
    {
        Ascending = 0
    }

    // As in the framework, the entry and the searcher are components that their callers dispose;
    // the stand-in opens and closes its connection inside FindAll, so they hold nothing more.
    public class DirectoryEntry : ComponentModel.Component
    {
        /// <summary>LDAP://host[:port]/base DN</summary>
        public string Path { get; set; }
        /// <summary>Kept, but the stand-in always binds simply with Username and Password.</summary>
        public AuthenticationTypes AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class SortOption
    {
        public SortOption(string propertyName, SortDirection direction)
        {
            PropertyName = propertyName;
            Direction = direction;
        }

        public string PropertyName { get; }
        public SortDirection Direction { get; }
    }

    public class DirectorySearcher : ComponentModel.Component
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }
        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public SortOption Sort { get; set; }
        /// <summary>Kept; the stand-in reads every result in one search.</summary>
        public int PageSize { get; set; }

        public SearchResultCollection FindAll()
        {
            string address = searchRoot.Path.Substring("LDAP://".Length);
            int slash = address.IndexOf('/');
            string[] server = (slash < 0 ? address : address.Substring(0, slash)).Split(':');
            string baseDn = slash < 0 ? "" : Uri.UnescapeDataString(address.Substring(slash + 1));
            string[] attributes = PropertiesToLoad.Count == 0 ? null
                : PropertiesToLoad.Cast<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            var results = new List<SearchResult>();
            var connection = new LdapConnection();
            try
            {
                connection.Connect(server[0], server.Length > 1 ? int.Parse(server[1]) : 389);
                connection.Bind(searchRoot.Username, searchRoot.Password);
                LdapSearchResults found = connection.Search(baseDn, LdapConnection.SCOPE_SUB, Filter, attributes, false);
                while (found.hasMore())
                {
                    results.Add(new SearchResult(found.next()));
                }
            }
            finally
            {
                Disconnect(connection);
            }
            if (Sort != null)
            {
                results = results.OrderBy(r => r.Properties[Sort.PropertyName].Count > 0 ? r.Properties[Sort.PropertyName][0].ToString() : "",
                    StringComparer.OrdinalIgnoreCase).ToList();
            }
            return new SearchResultCollection(results);
        }

        /// <summary>
        /// Novell's Disconnect sends an unbind and closes the socket before it aborts its reader
        /// thread, which then races with that thread's own exit (a NullReferenceException, or a
        /// Mono assertion). Binding anonymously first makes Disconnect skip the unbind, so the
        /// reader is aborted while it still waits on the open socket.
        /// </summary>
        private static void Disconnect(LdapConnection connection)
        {
            if (!connection.Connected)
                return;
            try
            {
                connection.Bind(null, null);
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count => results.Count;

        public IEnumerator GetEnumerator() => results.GetEnumerator();

        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        internal SearchResult(LdapEntry entry)
        {
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                Properties.Add(attribute.Name, attribute.StringValueArray);
            }
        }

        public ResultPropertyCollection Properties { get; } = new ResultPropertyCollection();
    }

    /// <summary>The attributes of one result; names are looked up ignoring case.</summary>
    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, ResultPropertyValueCollection> properties =
            new Dictionary<string, ResultPropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The attribute's values; empty when the result lacks it.</summary>
        public ResultPropertyValueCollection this[string name] =>
            properties.TryGetValue(name, out var values) ? values : new ResultPropertyValueCollection(new object[0]);

        internal void Add(string name, object[] values)
        {
            properties[name] = new ResultPropertyValueCollection(values);
        }
    }

    public class ResultPropertyValueCollection : ReadOnlyCollectionBase
    {
        internal ResultPropertyValueCollection(object[] values)
        {
            InnerList.AddRange(values);
        }

        public object this[int index] => InnerList[index];
    }
}
