/*
 * Prints a text summary of where a disk-image restore to EC2 will go: the account, the kind of
 * restore, the region and the target details for that kind, then the same for an optional
 * temporary instance. RestoreDiskImage resolves each account's connection and hands it to
 * WriteTargetDetails, which uses GetRegionDisplayName to turn a region name into a display string.
 * The server list behind that lookup is stored in the servers field the first time a non-null
 * connection is used. Later lookups reuse it, whichever connection they are given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;

public class Ec2RestoreWriter
{
    private BaseConnection restoreConnection;
    private Dictionary<ServerKey, ServerEntry>.ValueCollection servers;
    private BaseConnection temporaryConnection;

    public void RestoreDiskImage(RestoreDiskImagePlan plan)
    {
        string connectionName = string.Empty;
        ConnectionLookup lookup = new ConnectionLookup();

        RestoreToEC2Args restoreArgs = plan.RestoreToEC2;
        // Besides returning the account description, the lookup stores the resolved connection in
        // the restoreConnection field. That field is reused below as a fallback for the temporary
        // instance.
        connectionName = lookup.GetAccountDescription(restoreArgs.EC2ConnectionId, out restoreConnection);

        switch (restoreArgs.EC2RestoreType)
        {
            case RestoreToEC2Args.EC2RestoreTypeEnum.Instance:
                Console.WriteLine(StringTable.RestoreAsInstanceFormat(), connectionName);
                break;
            case RestoreToEC2Args.EC2RestoreTypeEnum.AMI:
                Console.WriteLine(StringTable.RestoreAsAmiFormat(), connectionName);
                break;
            case RestoreToEC2Args.EC2RestoreTypeEnum.Volume:
                Console.WriteLine(StringTable.RestoreAsVolumeFormat(), connectionName);
                break;
            default:
                // An unknown restore type throws before any target details are written.
                throw new ArgumentOutOfRangeException();
        }

        WriteTargetDetails(restoreArgs, restoreArgs.EC2RestoreType, restoreConnection);

        RestoreToEC2Args temporaryArgs = plan.RestoreToEC2TemporaryInstance;
        if (temporaryArgs != null)
        {
            connectionName = lookup.GetAccountDescription(temporaryArgs.EC2ConnectionId, out temporaryConnection);
            // If the temporary instance's account resolves to no connection, its region is looked
            // up through the main restore connection instead.
            BaseConnection connection = temporaryConnection ?? restoreConnection;

            Console.WriteLine(StringTable.TemporaryInstanceFormat(), connectionName);
            // The temporary target is always printed as an instance, so it gets the instance type,
            // subnet, security group and role lines whatever the main restore type is.
            WriteTargetDetails(temporaryArgs, RestoreToEC2Args.EC2RestoreTypeEnum.Instance, connection);
        }
    }

    private void WriteTargetDetails(RestoreToEC2Args args, RestoreToEC2Args.EC2RestoreTypeEnum restoreType, BaseConnection connection)
    {
        string region = GetRegionDisplayName(args.RegionName, connection);
        Console.WriteLine(StringTable.RegionFormat(), region);

        // AMI has no case here, so an AMI restore prints only its region.
        switch (restoreType)
        {
            case RestoreToEC2Args.EC2RestoreTypeEnum.Instance:
                // The enum name is shown with underscores turned into dots, for example "t2_micro"
                // becomes "t2.micro".
                Console.WriteLine(StringTable.InstanceTypeFormat(), args.InstanceType.ToString().Replace('_', '.'));
                Console.WriteLine(StringTable.SubnetFormat(), args.SubnetId);
                Console.WriteLine(StringTable.SecurityGroupFormat(), args.SecurityGroupName);
                if (!string.IsNullOrEmpty(args.AIMRoleName))
                    Console.WriteLine(StringTable.RoleNameFormat(), args.AIMRoleName);
                break;
            case RestoreToEC2Args.EC2RestoreTypeEnum.Volume:
                Console.WriteLine(StringTable.AvailabilityZoneFormat(), args.AvailabilityZone);
                break;
        }
    }

    private string GetRegionDisplayName(string regionName, BaseConnection connection)
    {
        string result = string.Empty;
        try
        {
            if (connection != null)
            {
                if (servers == null)
                    servers = ((ServerRegistry)connection.GetServer()).GetServers().Values;

                // SingleOrDefault throws when more than one entry has this region name. The catch
                // below reports that, and the result then falls back to the unknown-region text.
                ServerEntry server = servers.SingleOrDefault(entry => entry.GetRegionName() == regionName);
                if (server != null)
                    result = server.ToString();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine(StringTable.RegionLookupErrorFormat(), ex.Message);
            Log.Error(StringTable.RegionLookupError(), ex);
        }
        finally
        {
            // This runs after a null connection, no match or an exception alike, so the caller
            // always gets a non-empty string naming at least the raw region.
            if (string.IsNullOrEmpty(result))
                result = string.Format(StringTable.UnknownRegionFormat(), regionName);
        }

        return result;
    }
}
