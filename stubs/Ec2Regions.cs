// Stand-in for the Amazon EC2 API's list of regions (the servers an AWS account can reach).
// Calls are not made yet.
using System;
using System.Collections.Generic;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The servers (regions) of an AWS account, as its GetServer gives them.
	/// </summary>
	public class ServerRegistry
	{
		public Dictionary<ServerKey, ServerEntry> GetServers()
		{
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// Identifies one region in the registry.
	/// </summary>
	public struct ServerKey
	{
		public ServerKey( string regionName )
		{
			RegionName = regionName;
		}

		public string RegionName { get; }
	}

	/// <summary>
	/// One region: its API name and its display name.
	/// </summary>
	public class ServerEntry
	{
		public ServerEntry( string regionName, string displayName )
		{
			RegionName = regionName;
			DisplayName = displayName;
		}

		public string RegionName { get; }

		public string DisplayName { get; }

		public string GetRegionName()
		{
			return RegionName;
		}

		public override string ToString()
		{
			return DisplayName;
		}
	}
}
