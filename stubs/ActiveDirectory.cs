// Stand-in for System.DirectoryServices.ActiveDirectory: the forest, its domains and their domain
// controllers come from the "forest" of the network file named by LSR_NETWORK.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Stubs;

namespace System.DirectoryServices.ActiveDirectory
{
	public class ActiveDirectoryOperationException : Exception
	{
		public ActiveDirectoryOperationException(string message) : base(message) { }
	}

	public class Forest
	{
		public List<Domain> Domains { get; } = new List<Domain>();

		/// <summary>
		/// Builds the forest from the network file on each call instead of querying a domain; with
		/// no forest it throws as .NET does.
		/// </summary>
		public static Forest GetCurrentForest()
		{
			JsonElement? forestElement = Network.Current.Forest;
			if (forestElement == null)
				throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");

			Forest forest = new Forest();
			foreach (JsonElement domainElement in forestElement.Value.GetProperty("domains").EnumerateArray())
			{
				Domain domain = new Domain();
				foreach (JsonElement name in domainElement.GetProperty("domainControllers").EnumerateArray())
					domain.DomainControllers.Add(new DomainController { Name = name.GetString() });
				forest.Domains.Add(domain);
			}
			return forest;
		}
	}

	public class Domain
	{
		public List<DomainController> DomainControllers { get; } = new List<DomainController>();
	}

	public class DomainController
	{
		public string Name { get; internal set; }
	}
}
