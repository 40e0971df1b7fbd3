/*
 * Prints a console summary of where an Azure restore will land, and checks each named resource
 * against what the Azure account reports. ReportDiskImageRestore prints a header and passes the
 * restore arguments to ResolveRestoreResources. That method first calls VerifyAccount, which
 * builds the shared client and settings through GetAzureVMConnectionById on first use and caches
 * the tenant and subscription lists. If verification fails, only the stored names are printed.
 * Otherwise VM sizes, networks and storage accounts are listed, with sizes cached per location and
 * networks per resource group for later calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Resources;
using TorbeRo.AzureClient.AzureVM.JsonSyntax;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.DiskImage.AzureVM.UIItems;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Client.Options;

/// <summary>
/// One instance keeps a single client, its settings and the lookup caches, so every call on it
/// shares one account connection.
/// </summary>
internal class AzureRestoreService
{
    /// <summary>
    /// The header depends on the restore type: VirtualMachine and OSDisk each get their own text,
    /// and any other value throws ArgumentOutOfRangeException before any resource is resolved.
    /// </summary>
    public void ReportDiskImageRestore(RestoreDiskImagePlan diskImagePlan)
    {
        var restoreArgs = diskImagePlan.RestoreToAzure;
        switch (restoreArgs.AzureRestoreType)
        {
            case RestoreToAzureArgs.AzureRestoreTypeEnum.VirtualMachine:
                Console.WriteLine(Localization.StringTable.CachedString624(), restoreArgs.InstanceName);
                break;
            case RestoreToAzureArgs.AzureRestoreTypeEnum.OSDisk:
                Console.WriteLine(Localization.StringTable.CachedString625(), restoreArgs.InstanceName);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        ResolveRestoreResources(restoreArgs);

            
        // This reads the same RestoreToAzure object again, so resolution below runs a second time
        // over the same arguments. Size, network, tenant and subscription lookups then come from
        // the caches, while storage accounts are listed again.
        var azurePlan = diskImagePlan.RestoreToAzure;
        if (azurePlan != null)
        {
            Console.WriteLine();
            if (restoreArgs.AzureRestoreType != RestoreToAzureArgs.AzureRestoreTypeEnum.OSDisk)
            {
                Console.WriteLine(Localization.StringTable.CachedString626(), azurePlan.InstanceName);
            }
            else
            {
                Console.WriteLine(Localization.StringTable.CachedString627());
            }
            ResolveRestoreResources(azurePlan);
        }
    }

    /// <summary>
    /// The created cloud instance is cast to AzureConnectionInstance, so any other instance type
    /// throws InvalidCastException. Its settings are kept in azureVMConnect for the tenant and
    /// subscription matching in VerifyAccount. When they are null, a message is printed and null is
    /// returned, which VerifyAccount treats as not logged in.
    /// </summary>
    private AzureVmClient GetAzureVMConnectionById(BaseConnection conn)
    {
        AzureConnectionInstance connection = (AzureConnectionInstance)conn.CreateCloudInstance();
        azureVMConnect = (AzureVMSettings)connection.GetSettings();

        if (null == azureVMConnect)
        {
            Console.WriteLine(Localization.StringTable.CachedString628());
            return null;
        }

        AzureVmClient azureVM = new AzureVmClient(connection);
        return azureVM;
    }

    /// <summary>
    /// Location and resource group are always printed first. Without a verified login, the stored
    /// names are printed as given and the method returns. With one, each name is looked up through
    /// the shared client and printed either as the found resource or with a not-found message.
    /// </summary>
    public void ResolveRestoreResources(RestoreToAzureArgs restoreArgs)
    {
        // SingleOrDefault throws if two stored accounts share the ID; no match gives null.
        BaseConnection accountSettings = EngineSettings.Instance.Accounts.SingleOrDefault(c => c.ID == restoreArgs.AzureVMConnectionID);

        // An account that is no longer stored takes the offline path.
        bool isLoggedIn = accountSettings != null && VerifyAccount(accountSettings);

        Console.WriteLine(Localization.StringTable.CachedString629(), restoreArgs.Location);
        Console.WriteLine(Localization.StringTable.CachedString630(), restoreArgs.ResourceGroupName);

        if (!isLoggedIn)
        {
            // Offline path: VirtualMachine prints the size, network, subnet and storage names,
            // while OSDisk prints only the storage name.
            switch (restoreArgs.AzureRestoreType)
            {
                case RestoreToAzureArgs.AzureRestoreTypeEnum.VirtualMachine:
                    Console.WriteLine(Localization.StringTable.CachedString631(), restoreArgs.VMSize);
                    Console.WriteLine(Localization.StringTable.CachedString632(), restoreArgs.NetworkName);
                    Console.WriteLine(Localization.StringTable.CachedString633(), restoreArgs.SubnetName);
                    Console.WriteLine(Localization.StringTable.CachedString634(), restoreArgs.StorageName);
                    return;
                case RestoreToAzureArgs.AzureRestoreTypeEnum.OSDisk:
                    Console.WriteLine(Localization.StringTable.CachedString634(), restoreArgs.StorageName);
                    return;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
        // Size and network only apply to a whole virtual machine, so an OSDisk restore goes
        // straight to the storage lookup.
        switch (restoreArgs.AzureRestoreType)
        {
            case RestoreToAzureArgs.AzureRestoreTypeEnum.VirtualMachine:
                ShowVMSize(restoreArgs);
                ShowNetworkParams(restoreArgs);
                break;
            case RestoreToAzureArgs.AzureRestoreTypeEnum.OSDisk:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        AzureVMStorage storage = null;
        AzureVMStorage storageDiag = null;
        IEnumerable<AzureVMStorage> storages = null;
        try
        {
            // A failed listing is logged and printed, leaving storage null, so the not-found
            // message follows instead of an exception.
            storages = azureVM.ListStorage(restoreArgs.ResourceGroupName, null).value;
            if (storages != null)
            {
                // The list is materialized once so the two name lookups do not enumerate the
                // source twice. SingleOrDefault throws when two accounts share a name, and the
                // catch handles that like a failed listing.
                storages = storages.ToList();
                storage = storages.SingleOrDefault(s => s.Name == restoreArgs.StorageName);
                storageDiag = storages.SingleOrDefault(s => s.Name == restoreArgs.BootDiagnosticStorageName);
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception);
            Console.WriteLine(exception.Message);
        }
        if (storage == null)
        {
            Console.WriteLine(Localization.StringTable.CachedString635(), restoreArgs.StorageName);
        }
        else
        {
            Console.WriteLine(Localization.StringTable.CachedString636(), new AzureVMStorageWrapper(storage));
        }
        Console.WriteLine(Localization.StringTable.CachedString637(), restoreArgs.BucketName);
        // Boot diagnostics storage is reported only for VirtualMachine; other types were already
        // rejected by the switch above, so only these two cases reach here.
        switch (restoreArgs.AzureRestoreType)
        {
            case RestoreToAzureArgs.AzureRestoreTypeEnum.VirtualMachine:
                if (storageDiag == null)
                {
                    Console.WriteLine(Localization.StringTable.CachedString638(), restoreArgs.BootDiagnosticStorageName);
                }
                else
                {
                    Console.WriteLine(Localization.StringTable.CachedString639(), new AzureVMStorageWrapper(storageDiag));
                }
                break;
            case RestoreToAzureArgs.AzureRestoreTypeEnum.OSDisk:
                break;
        }
    }
    /// <summary>
    /// Networks are cached per resource group, but only when the listing returned a list, so a null
    /// result is fetched again on the next call.
    /// </summary>
    private void ShowNetworkParams(RestoreToAzureArgs restoreArgs)
    {
        AzureVMVirtualNetwork vmNetwork = null;
        IEnumerable<AzureVMVirtualNetwork> vmNetworks = null;
        try
        {
            if (!virtualNetworksDict.ContainsKey(restoreArgs.ResourceGroupName))
            {
                vmNetworks = azureVM.ListVirtualNetworks(restoreArgs.ResourceGroupName, null).value;
                if (vmNetworks != null)
                {
                    virtualNetworksDict.Add(restoreArgs.ResourceGroupName, vmNetworks.ToList());
                }
            }
            else
            {
                vmNetworks = virtualNetworksDict[restoreArgs.ResourceGroupName];
            }
            if (vmNetworks != null)
            {
                vmNetwork = vmNetworks.SingleOrDefault(x => x.Name == restoreArgs.NetworkName);
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception);
            Console.WriteLine(exception.Message);
        }
        // When the network is missing, its subnet cannot be checked either, so both names are
        // printed as stored.
        if (vmNetwork == null)
        {
            Console.WriteLine(Localization.StringTable.CachedString640());

            Console.WriteLine(Localization.StringTable.CachedString641(), restoreArgs.NetworkName);
            Console.WriteLine(Localization.StringTable.CachedString642(), restoreArgs.SubnetName);
        }
        else
        {
            Console.WriteLine(Localization.StringTable.CachedString643(), new AzureVMVirtualNetworkWrapper(vmNetwork));
            // The subnet is matched by exact name among the found network's subnets.
            AzureVMSubNet azureVMSubNet = vmNetwork.Properties.Subnets.SingleOrDefault(x => x.Name == restoreArgs.SubnetName);

            if (azureVMSubNet == null)
            {
                Console.WriteLine(Localization.StringTable.CachedString644(), restoreArgs.SubnetName);
            }
            else
            {
                Console.WriteLine(Localization.StringTable.CachedString642(), new AzureVMSubnetWrapper(azureVMSubNet));
            }
        }
    }

    /// <summary>
    /// Uses the same caching scheme as the network lookup, keyed by location. For example, two
    /// restores in the same location list VM sizes from Azure only once per instance.
    /// </summary>
    private void ShowVMSize(RestoreToAzureArgs restoreArgs)
    {
        AzureVMSize azureVMSize = null;
        IEnumerable<AzureVMSize> vmSizes = null;
        try
        {
            if (!vmSizesDict.ContainsKey(restoreArgs.Location))
            {
                vmSizes = azureVM.ListVMSizes(restoreArgs.Location, null).value;
                if (vmSizes != null)
                {
                    vmSizesDict.Add(restoreArgs.Location, vmSizes.ToList());
                }
            }
            else
            {
                vmSizes = vmSizesDict[restoreArgs.Location];
            }
            if (vmSizes != null)
            {
                azureVMSize = vmSizes.SingleOrDefault(v => v.Name == restoreArgs.VMSize);
            }
        }
        catch (Exception exception)
        {
            Log.Error(exception);
            Console.WriteLine(exception.Message);
        }

        // A failed listing, an unknown size name or a duplicated name all end here, with the
        // stored size printed.
        if (azureVMSize == null)
        {
            Console.WriteLine(Localization.StringTable.CachedString645());
            Console.WriteLine(Localization.StringTable.CachedString646(), restoreArgs.VMSize);
        }
        else
        {
            Console.WriteLine(Localization.StringTable.CachedString647(), new VMSizeWrapper(azureVMSize));
        }
    }

    /// <summary>
    /// Keyed by location and filled by ShowVMSize; entries are never removed, so they last as long
    /// as this instance.
    /// </summary>
    private Dictionary<string, List<AzureVMSize>> vmSizesDict = new Dictionary<string, List<AzureVMSize>>();
    /// <summary>
    /// Keyed by resource group name and filled by ShowNetworkParams.
    /// </summary>
    private Dictionary<string, List<AzureVMVirtualNetwork>> virtualNetworksDict = new Dictionary<string, List<AzureVMVirtualNetwork>>();
    /// <summary>
    /// Created by the first VerifyAccount call and then kept; later calls reuse it whatever account
    /// they pass.
    /// </summary>
    private AzureVmClient azureVM;
    /// <summary>
    /// Holds the settings of the connection the client was built from; read by the tenant and
    /// subscription predicates and the messages in VerifyAccount.
    /// </summary>
    private AzureVMSettings azureVMConnect;
    /// <summary>
    /// Checks if an account with the passed settings is connected to Windows Azure.
    /// </summary>
    /// <param name="accountSettings"> Windows Azure account settings to check. </param>
    /// <returns> True if the account is already connected, otherwise false. </returns>
    public bool VerifyAccount(BaseConnection accountSettings)
    {
        // The client is built only once; later calls skip straight to the checks.
        if (null == azureVM)
        {
            azureVM = GetAzureVMConnectionById(accountSettings);
        }
        Console.WriteLine(Localization.StringTable.CachedString648(), accountSettings.DisplayName);
        Console.WriteLine(Localization.StringTable.CachedString649(), accountSettings.DisplayName);
        Console.WriteLine(Localization.StringTable.CachedString650(), accountSettings.DisplayName);


        // Null here means the connection had no settings.
        if (null == azureVM)
        {
            return false;
        }
        bool isLoggedIn = false;
        try
        {
            // Listed once per instance. SingleOrDefault then throws if the tenant ID appears
            // twice, and the catch reports that like a failed listing.
            if (listTenants == null)
            {
                listTenants = azureVM.ListTenants(null).value.ToList();
            }
            var tenant = listTenants.SingleOrDefault(ExistsTanent);
            // A missing tenant is only reported; the result depends solely on the subscription
            // match below.
            if (tenant != null)
            {
                Console.Write(Localization.StringTable.CachedString651(), tenant.TenantId);
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine(Localization.StringTable.CachedString652());
                Console.WriteLine(Localization.StringTable.CachedString653(), azureVMConnect.TenantId, azureVMConnect.SubscriptionId);
            }
            if (listSubscription == null)
            {
                listSubscription = azureVM.ListSubscriptions(null).value.ToList();
            }
            var subscription = listSubscription.SingleOrDefault(ExistsSubscription);
            // Only a matching subscription sets the result to true.
            if (subscription != null)
            {
                Console.WriteLine(Localization.StringTable.CachedString654(), subscription.DisplayName, subscription.State);
                isLoggedIn = true;
            }
            else
            {
                Console.WriteLine();
                Console.WriteLine(Localization.StringTable.CachedString655(), azureVMConnect.SubscriptionId);
            }
        }
        catch (Exception)
        {
            // Any failure while listing or matching prints the configured tenant and subscription
            // IDs and leaves the result false.
            Console.WriteLine(Localization.StringTable.CachedString656(), azureVMConnect.TenantId, azureVMConnect.SubscriptionId);
        }
        return isLoggedIn;
    }

    /// <summary>
    /// Cached tenant and subscription lists, null until the first successful listing.
    /// </summary>
    private List<AzureVMListTenantItem> listTenants;
    private List<AzureVMListSubscriptionItem> listSubscription;
    /// <summary>
    /// Compares against the tenant ID in azureVMConnect, so GetAzureVMConnectionById must have set
    /// that field first.
    /// </summary>
    private bool ExistsTanent(AzureVMListTenantItem x)
    {
        return x.TenantId == azureVMConnect.TenantId;
    }

    private bool ExistsSubscription(AzureVMListSubscriptionItem x)
    {
        return x.SubscriptionId == azureVMConnect.SubscriptionId;
    }
}
