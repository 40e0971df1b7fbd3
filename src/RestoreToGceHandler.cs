using System;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.Plan;

/// <summary>
/// Prints a console summary of a disk-image restore to GCE. RestoreToGce looks up the target
/// connection's description and prints the restore type and zone. When the plan has
/// temporary-instance settings, it does the same for them. Both fields receive the connections
/// found by the lookups and are overwritten on each call.
/// </summary>
public class RestoreToGceHandler
{

    BaseConnection srcConnection;
    BaseConnection gceConnection;

    public void RestoreToGce(RestoreDiskImagePlan restorePlan)
    {
        var gceConnectionName = String.Empty;
        var gceRestoreArgs = ((RestoreDiskImagePlanBase)restorePlan).RestoreToGCE;

        var ctm = new ConnectionLookup();

        // Looks up the description from the connection ID; the connection found goes into
        // srcConnection.
        gceConnectionName = ctm.GetAccountDescription(gceRestoreArgs.GCEConnectionId, out srcConnection);
        switch( gceRestoreArgs.GCERestoreType)
        {
            case RestoreToGCEArgs.GCERestoreTypeEnum.NewDiskNewInstance:
                Console.WriteLine(Resources.strRestoreGCENewDiskNewInstance, gceConnectionName);
                break;
            case RestoreToGCEArgs.GCERestoreTypeEnum.ExistingDiskNewInstance:
                Console.WriteLine(Resources.strRestoreGCEExistingDiskNewInstance, gceConnectionName);
                break;
            case RestoreToGCEArgs.GCERestoreTypeEnum.ExistingDiskExistingInstance:
                Console.WriteLine(Resources.strRestoreGCEExistingInstance, gceConnectionName);
                break;
            default:
                // A restore type outside the three known values throws before anything is printed.
                throw new ArgumentOutOfRangeException();
        }

        LogGceRestoreArgs(gceRestoreArgs, srcConnection);

        var gceTempInstance = ((RestoreDiskImagePlanBase)restorePlan).RestoreToGCETemporaryInstance;

        // Without temporary-instance settings, nothing more is printed.
        if (gceTempInstance == null) return; 

        
        gceConnectionName = ctm.GetAccountDescription(gceTempInstance.GCEConnectionId, out gceConnection);
        // Falls back to the first connection when the second lookup gives null.
        var selectedConnection = gceConnection ?? srcConnection;

        Console.WriteLine(Resources.strRestoreGCETemporaryInstance, gceConnectionName);
        
        LogGceRestoreArgs(gceTempInstance, selectedConnection, true);

    }

    void LogGceRestoreArgs(RestoreToGCEArgs gceRestoreArgs, BaseConnection connection, bool isTemporaryInstance = false)
    {
        Console.WriteLine(Resources.strGceZone, gceRestoreArgs.Zone);

        switch (gceRestoreArgs.GCERestoreType)
        {
            case RestoreToGCEArgs.GCERestoreTypeEnum.NewDiskNewInstance:
                // The OS image family is printed only for a temporary instance of the new-disk,
                // new-instance type; the other known types print just the zone.
                if (!isTemporaryInstance)
                    break;
                Console.WriteLine(Resources.strTemporaryInstanceOsImageFamily, gceRestoreArgs.OsImageFamily);
                break;
            case RestoreToGCEArgs.GCERestoreTypeEnum.ExistingDiskNewInstance:
            case RestoreToGCEArgs.GCERestoreTypeEnum.ExistingDiskExistingInstance:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
