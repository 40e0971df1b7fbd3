using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Principal;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Utils;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using App.Resources;

public class AppCommandHandler : CommandBase
{
  public CommandOption CreateCommandWord()
  {
    // Unlike the other two factories, this one also stores the option in CommandWord before
    // returning it.
    this.CommandWord = new CommandOption(StringTable.nU(), StringTable.nu());
    this.CommandWord.SetVisible(false);
    
    return this.CommandWord;
  }

  public CommandOption CreateArgumentsCommandWord()
  {
    CommandOption command = new CommandOption(StringTable.nV(), StringTable.nv(), true);
    command.SetVisible(false);
    return command;
  }

  public CommandOption CreateRestartRmCommandWord()
  {
    CommandOption command = new CommandOption(StringTable.nW(), StringTable.nw(), true);
    command.SetVisible(false);
    return command;
  }

  /// <summary>
  /// Specifies what edition to use
  /// </summary>
  public void ParseArguments(string[] args)
  {
    // The flag is true if either check passes; it picks the description text and decides whether
    // the product-name option is offered at all.
    bool isServerOS = LicenseService<LicenseProduct>.C() || EditionInfo.ad();

    base.GetOutputWriter().SetDescription((isServerOS ? 
      StringTable.nX() + Environment.NewLine + Environment.NewLine + StringTable.nx() + Environment.NewLine : 
      StringTable.nX() + Environment.NewLine + Environment.NewLine + StringTable.nY() + Environment.NewLine));

    AddHelpOption(StringTable.ny());
    CommandOption edition = new CommandOption(StringTable.CachedString397(), StringTable.nZ());
    base.GetOutputWriter().Add(edition);
    CommandOption productOption = null;

    List<string> available = null;
    if(isServerOS){
      IList<ProductItem> alist = LicenseProduct.A().a();
      // The names come from the b() values of the items whose B() is true, and they are joined
      // into the option's help text.
      available = (from o in alist where o.B() select ((LicensedProduct)o).b()).ToList<string>();
      productOption = new CommandOption(StringTable.BJ(), string.Format(StringTable.nz(), String.Join(StringTable.Bh(), available)));
      base.GetOutputWriter().Add(productOption);
    }

    // On a parse failure, pending output is flushed and nothing else runs.
    if (!base.ParseArguments(args))
    {
      FlushOutput();
      return;    
    }

    if (base.HandleArguments(args))
      return;


    if (edition.IsSpecified())
    {
      if (string.IsNullOrWhiteSpace(edition.GetValue()))
      {
        MessageLog.WriteError(StringTable.OA(), new string[0]);
        FlushOutput();
        return;
      }

      var file = edition.GetValue();

      if (!File.Exists(file))
      {
        MessageLog.WriteError(StringTable.CachedString734(), new string[] { file });
        FlushOutput();
        return;    
      }

      // The whole file is read into memory and must match the pattern before LoadConfig is called.
      Regex regex = new Regex(StringTable.Oa());
      var configString = File.ReadAllText(file);
      if (!regex.IsMatch(configString)){
        MessageLog.WriteError(StringTable.OB(), new string[0]);
        FlushOutput();
        return;    
      }

      try
      {
        // The finally block calls LoadConfig(null) after success, a lookup miss or an exception,
        // so no config stays loaded after this method.
        TordaFenBackupConfig.LoadConfig(file);
        IList<ProductItem> alist = LicenseProduct.A().a();
        // The first item whose A() equals the configured Edition wins; when none matches, an error
        // is logged instead.
        var product = ((IEnumerable<ProductItem>)alist).FirstOrDefault<ProductItem>((Func<ProductItem, bool>)(o => o.A() == TordaFenBackupConfig.Edition));
        
        if (product != null)
        {
          LicenseData.Instance.DefaultProductID = ((LicensedProduct)product).A();
          LicenseData.Instance.Save();
          this.WriteFormatted(StringTable.Ob(), new object[] { ((LicensedProduct)product).b() });
        }
        else
        {
          MessageLog.WriteError(StringTable.MW(), new string[] { (TordaFenBackupConfig.Edition).ToString() });
        }
      }
      catch (Exception ex)
      {
        MessageLog.WriteError(StringTable.OC(), new string[] { ex.Message });
        FlushOutput();
      }
      finally
      {
        TordaFenBackupConfig.LoadConfig(null);
      }
      return;
    }

    if (productOption != null && productOption.IsSpecified())
    {
      if (string.IsNullOrWhiteSpace(productOption.GetValue()))
      {
        MessageLog.WriteError(StringTable.Oc(), new string[0]);
        FlushOutput();
        return;    
      }
      // The lookup is exact and case-sensitive: "Pro" does not match "pro".
      if (!available.Contains(productOption.GetValue()))
      {
        MessageLog.WriteError(StringTable.OD(), new string[] { productOption.GetValue() });
        FlushOutput();
        return;    
      }

      var product = ((IEnumerable<ProductItem>)LicenseProduct.A().a()).FirstOrDefault<ProductItem>((Func<ProductItem, bool>)(o =>
      string.Equals(((LicensedProduct)o).b(), productOption.GetValue())));
      if (product != null)
      {
        LicenseData.Instance.DefaultProductID = ((LicensedProduct)product).A();
        LicenseData.Instance.Save();
        // When ad() is true, the default is saved and reported, and activation is skipped.
        if (EditionInfo.ad())
        {
          this.WriteFormatted(StringTable.Od(), new object[] { ((LicensedProduct)product).b() });
          return;
        }

        string activeProdName = null;
        DateTime? expiryTime = null;
        // The outcome decides the message: failure, success with an expiry date, or success
        // without one; the default-product message follows in every case.
        bool proResult = ((ILicenseActivator)LicenseProduct.A()).Activate(((LicenseDetails)LicenseProduct.A()).c(), ((LicensedProduct)product).A(), string.Empty, false, out activeProdName, out expiryTime, string.Empty);
        if (!proResult)
        {
          this.WriteFormatted(StringTable.OE(), new object[] { activeProdName ?? string.Empty });
        }
        else if(expiryTime.HasValue ){
          this.WriteFormatted(StringTable.Oe(), new object[] { activeProdName ?? string.Empty, expiryTime.Value });
        }
        else
        {
          this.WriteFormatted(StringTable.OF(), new object[] { activeProdName ?? string.Empty });
        }

        this.WriteFormatted(StringTable.Ob(), new object[] { ((LicensedProduct)product).b() });
      }
      else
      {
        MessageLog.WriteError(StringTable.MW(), new string[] { (TordaFenBackupConfig.Edition).ToString() });              
      }
    }
  }
  
  public void HandleArguments(string[] args)
  {
    // Does nothing unless ac() returns true.
    if (!EditionInfo.ac())
    {
      return;
    }

    DefaultNames.ApplyInstallationDefaults(EngineSettings.TordaFenFolder);
  }

  public void RestartRmService(string[] args)
  {
    // Both stop calls run before the start, first with a null name and then with RMServiceName.
    DatabaseLock.StopServiceForRestart(false, null);
    DatabaseLock.StopServiceForRestart(false, EngineSettings.RMServiceName);
    DatabaseLock.StartServices(new string[] { StringTable.Of() }, null);
  }
}
