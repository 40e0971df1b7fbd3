/*
 * Checks and optionally rewrites each account's BackupPath in a settings file so it matches the
 * current machine name. CanExecute requires the config path option to be given, non-blank,
 * accepted by Path.GetPathRoot and an existing file before OnExecute loads settings from it.
 * OnExecute collects the display names of accounts whose BackupPath differs from the machine name.
 * With the rename option it sets those paths to the machine name and saves, and otherwise it only
 * lists them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using App.Resources;
using TorbeRo.Backup.Engine;

public class  MachineNameMigrationJob : CommandBase
	{
	/// <summary>
	/// Path of the settings file to load.
	/// </summary>
	private CommandOption _confPathUi;
	/// <summary>
	/// Only whether this option is present is checked; its value is never read.
	/// </summary>
	private CommandOption _renameMachineQuestion;

    public CommandOption CreateCommandWord()
    {
      this.CommandWord = new CommandOption(StringTable.CachedString723(), StringTable.CachedString724() + Environment.NewLine);
      return this.CommandWord;
    }

    protected override string GetCommandName()
    {
      return StringTable.CachedString725() + Environment.NewLine + Environment.NewLine + StringTable.CachedString726() + Environment.NewLine + Environment.NewLine + StringTable.CachedString727() + Environment.NewLine;
    }

    protected override void InitializeCommand()
    {
      this._confPathUi = new CommandOption(StringTable.CachedString397(), StringTable.CachedString728());
      base.GetOutputWriter().Add(this._confPathUi);
      this._renameMachineQuestion = new CommandOption(StringTable.CachedString729(), StringTable.CachedString730());
      base.GetOutputWriter().Add(this._renameMachineQuestion);
      base.InitializeCommand();
    }

    protected override bool CanExecute()
    {
      // Base validation runs first, so its failure skips the config-path checks.
      if (!base.CanExecute())
        return false;
      if (!this._confPathUi.IsSpecified())
      {
        MessageLog.WriteError(StringTable.CachedString731(), new string[0]);
        return false;
      }
      if (string.IsNullOrWhiteSpace(this._confPathUi.GetValue()))
      {
        MessageLog.WriteError(StringTable.CachedString732(), new string[0]);
        return false;
      }
      try
      {
        // The result is discarded; the call only rejects a value on which Path.GetPathRoot throws.
        Path.GetPathRoot(this._confPathUi.GetValue());
      }
      catch
      {
        MessageLog.WriteError(StringTable.CachedString733(), new string[0]);
        return false;
      }
      if (!File.Exists(this._confPathUi.GetValue()))
      {
        MessageLog.WriteError(StringTable.CachedString734(), new string[1]
               {
                 this._confPathUi.GetValue()
               });
        return false;
      }
      return true;
    }

    protected override void OnExecute()
    {
      try
      {
        EngineSettings.LoadUserEngineSettings(this._confPathUi.GetValue());
        List<string> stringList = new List<string>();
        foreach (TorbeRo.Backup.Engine.Cloud.Connection.BaseConnection account in EngineSettings.Instance.Accounts)
        {
          // The comparison is ordinal and ignores case, so "PC01" against a machine name of "pc01"
          // is a match and that account is left out.
          if (string.Compare(account.BackupPath, Environment.MachineName, StringComparison.OrdinalIgnoreCase) != 0)
          {
            stringList.Add(account.DisplayName);
            // The change is made in memory only and reaches disk through the Save call below.
            if (this._renameMachineQuestion.IsSpecified())
              account.BackupPath = Environment.MachineName;
          }
        }
        if (this._renameMachineQuestion.IsSpecified())
        {
          // Save runs only when at least one account changed, so a file that already matches is
          // not rewritten.
          if (stringList.Count > 0)
          {
            EngineSettings.Save(false);
            this.WriteFormatted(StringTable.CachedString735(), new object[2]
                   {
                     Environment.MachineName,
                     string.Join(StringTable.Bh(), stringList)
                   });
          }
        }
        else if (stringList.Count > 0)
        {
          // In this branch no BackupPath was changed, so the file is left as it was.
          this.WriteFormatted(StringTable.CachedString736(), new object[1]
                 {
                   string.Join(StringTable.Bh(), stringList)
                 });
        }
        // Written on every path that completes without an exception.
        this.WriteMessage(StringTable.CachedString737());
      }
      catch (Exception ex)
      {
        // Any exception from loading, the loop or Save ends up here; renames made in memory before
        // an exception in Save or earlier are not written to the file.
        MessageLog.WriteError(StringTable.CachedString738(), new string[1]{ ex.Message });
        CommandBase.FlushOutput();
      }
    }
	}
