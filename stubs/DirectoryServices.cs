// Stand-in for System.DirectoryServices: LDAP entries are the "directory" of the network file
// named by LSR_NETWORK, keyed by distinguished name.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Stubs;

namespace System.DirectoryServices
{
	// Holds no connection, so Dispose has nothing to release.
	public class DirectoryEntry : IDisposable
	{
		internal readonly string DistinguishedName;

		public DirectoryEntry(string path)
		{
			DistinguishedName = path.Substring("LDAP://".Length);
		}

		public PropertyCollection Properties
		{
			get
			{
				if (!Network.Current.Directory.TryGetValue(DistinguishedName, out Dictionary<string, PropertyValueCollection> attributes))
					throw new COMException("There is no such object on the server.");
				return new PropertyCollection(attributes);
			}
		}

		public void Dispose() { }
	}

	public class PropertyCollection
	{
		readonly Dictionary<string, PropertyValueCollection> attributes;

		internal PropertyCollection(Dictionary<string, PropertyValueCollection> attributes)
		{
			this.attributes = attributes;
		}

		// An attribute the entry lacks has no values.
		public PropertyValueCollection this[string propertyName]
		{
			get { return attributes.TryGetValue(propertyName, out PropertyValueCollection values) ? values : new PropertyValueCollection(); }
		}
	}

	public class PropertyValueCollection : List<object>
	{
		// Null for no value, the value for one, all of them for several.
		public object Value
		{
			get { return Count == 0 ? null : Count == 1 ? this[0] : ToArray(); }
		}
	}

	public class DirectorySearcher : IDisposable
	{
		readonly DirectoryEntry searchRoot;

		public DirectorySearcher(DirectoryEntry searchRoot)
		{
			this.searchRoot = searchRoot;
		}

		// An LDAP filter of the form (attribute=value).
		public string Filter { get; set; }

		// Each entry at or under the search root whose attribute, or whose first RDN, holds the value.
		public SearchResultCollection FindAll()
		{
			string[] condition = Filter.Trim('(', ')').Split('=', 2);
			string attribute = condition[0].Trim(), value = condition[1].Trim();
			string root = searchRoot.DistinguishedName;
			SearchResultCollection results = new SearchResultCollection();

			foreach (KeyValuePair<string, Dictionary<string, PropertyValueCollection>> entry in Network.Current.Directory)
			{
				bool underRoot = entry.Key.Equals(root, StringComparison.OrdinalIgnoreCase) || entry.Key.EndsWith("," + root, StringComparison.OrdinalIgnoreCase);
				bool holdsValue = entry.Key.Split(',')[0].Equals(attribute + "=" + value, StringComparison.OrdinalIgnoreCase)
					|| (entry.Value.TryGetValue(attribute, out PropertyValueCollection values) && values.Exists(v => value.Equals(v?.ToString(), StringComparison.OrdinalIgnoreCase)));
				if (underRoot && holdsValue)
					results.Add(new SearchResult { Path = "LDAP://" + entry.Key });
			}
			return results;
		}

		public void Dispose() { }
	}

	public class SearchResultCollection : List<SearchResult>, IDisposable
	{
		public void Dispose() { }
	}

	public class SearchResult
	{
		public string Path { get; internal set; }
	}
}
