// Stand-in for the Amazon EC2 API's list of regions (the servers an AWS account can reach): the
// regions are a fixed table, as the AWS SDK has them built in.
using System;
using System.Collections.Generic;
using System.Linq;
using TorbeRo.Base.StreamImpl;

namespace TorbeRo.Backup.Engine.Cloud.Connection
{
	/// <summary>
	/// The servers (regions) of an AWS account, as its GetServer gives them; the account's storage
	/// goes through it to the storage server it was made with.
	/// </summary>
	public class ServerRegistry : IStorageServer
	{
		private static readonly string[] Regions =
		{
			"us-east-1", "US East (N. Virginia)", "us-east-2", "US East (Ohio)", "us-west-1", "US West (N. California)",
			"us-west-2", "US West (Oregon)", "ca-central-1", "Canada (Central)", "sa-east-1", "South America (Sao Paulo)",
			"eu-west-1", "EU (Ireland)", "eu-west-2", "EU (London)", "eu-west-3", "EU (Paris)", "eu-central-1", "EU (Frankfurt)",
			"eu-north-1", "EU (Stockholm)", "ap-south-1", "Asia Pacific (Mumbai)", "ap-northeast-1", "Asia Pacific (Tokyo)",
			"ap-northeast-2", "Asia Pacific (Seoul)", "ap-southeast-1", "Asia Pacific (Singapore)", "ap-southeast-2", "Asia Pacific (Sydney)"
		};

		private readonly Func<IStorageServer> storage;

		public ServerRegistry( Func<IStorageServer> storage )
		{
			this.storage = storage;
		}

		public Dictionary<ServerKey, ServerEntry> GetServers()
		{
			return Enumerable.Range( 0, Regions.Length / 2 ).ToDictionary( i => new ServerKey( Regions[ 2 * i ] ), i => new ServerEntry( Regions[ 2 * i ], Regions[ 2 * i + 1 ] ) );
		}

		public StorageFeatures GetFeatures()
		{
			return storage().GetFeatures();
		}

		public FileSource GetFile( string path, bool create )
		{
			return storage().GetFile( path, create );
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
