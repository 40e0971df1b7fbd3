/*
 * Exports block-level disk image backup versions from every configured account into a local folder
 * tree rooted at the path given by a command option. OnExecute walks each account and each of its
 * backup paths. For each disk image file it keeps the versions that are block-level and not
 * broken, and hands each one to ExportVersion, which opens the stored or downloaded stream and
 * writes it under a per-date folder. The decryption password lives in the shared app settings, and
 * an InvalidKeyException prompts for a new one through ReadPasswordFromConsole. InitializeCommand
 * creates _input, which CanExecute and OnExecute both dereference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Backup.Engine.BackupBrowser;
using TorbeRo.Backup.Engine.BackupBrowser.DiskImage;
using TorbeRo.Backup.Engine.DiskImage;
using TorbeRo.Base.Encryption;

class  DiskImageBackupJob : BackupPlanHolder
	{

	/// <summary>
	/// Root output folder option; it stays null until InitializeCommand runs.
	/// </summary>
	private CommandOption _input;

    public CommandOption CreateCommandWord()
    {
      this.CommandWord = new CommandOption(StringTable.CachedString676(), StringTable.CachedString677());
      this.CommandWord.SetVisible(false);
      return this.CommandWord;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' so an account name or prefix can serve as
    /// one folder name; for example, "a:b" becomes "a_b" when ':' is in the invalid set. The
    /// Contains check only skips needless Replace calls and does not change the result.
    /// </summary>
    public string SanitizeFileName(string directoryName)
    {
      foreach (char ch in PathCombiner.GetInvalidFileNameChars())
        directoryName = directoryName.Contains(ch.ToString()) ? directoryName.Replace(ch, '_') : directoryName;
      return directoryName;
    }

    protected override bool CanExecute()
    {
      // Without an output root there is nowhere to write, so the command fails before the base
      // checks run.
      if (!this._input.IsSpecified())
      {
        MessageLog.WriteError(StringTable.CachedString679(), new string[0]);
        return false;
      }
      return base.CanExecute();
    }

    /// <summary>
    /// skipEncrypted becomes true once the user enters an empty password at the prompt; after that,
    /// encrypted versions are skipped without another attempt.
    /// </summary>
    protected override void OnExecute()
    {
      bool skipEncrypted = false;
      string pwd = StringTable.m();
      // The password reaches decryption through the shared settings object rather than as an
      // argument, so every later change must be written back here as well.
      AppSettingsProvider.GetInstance().GetSettings().AdvancedOptions.DecryptionPassword = pwd;
      // Post-increment numbers the accounts from 0 in the printed list.
      int num = 0;
      foreach (BaseConnection account in EngineSettings.Instance.Accounts)
      {
        this.WriteFormatted(StringTable.CachedString680(), new object[2]
                {
                  (object) num++,
                  (object) account.DisplayName
                });
        string[] backupPaths = account.GetAllBackupPaths();
        foreach (string path in backupPaths)
        {
          this.WriteFormatted(StringTable.CachedString681(), new object[1]{ (object) path });
          // Mutating BackupPath points the session and browser created next at this path; the
          // account keeps the last path after the loop.
          account.BackupPath = path;
          BackupSession engine = new BackupSession(account, true, false);
          // Distinct drops repeated file entries, using DiskImageFile's equality, so a history
          // path listed by several backups is exported once.
          foreach (DiskImageFile diskImageFile in BackupBrowserFactory.CreateForExport(account, true, false).GetDiskImageBackups().Select(j => j.Data()).SelectMany(itemData => itemData.Files).Distinct().ToList())
          {
            List<BackupVersion> list = (from j in engine.FindFile(diskImageFile.HistoryPath).GetVersions()
                      where j.IsBlockLevel && !j.IsBroken
                      select j).ToList();
            // Export happens only when at least one version is not a full version, with a null
            // flag counting as not full. For example, versions [full, incremental] give a count of
            // 1 and both are exported, while [full] alone skips the file and creates no folder.
            if (list.Where(j => !j.IsBlockLevelFullVersion.GetValueOrDefault(false)).Count() != 0)
            {
              this.WriteFormatted(StringTable.CachedString682(), new object[1]{ (object) diskImageFile.HistoryPath });
              // The layout is root/account name/prefix/history path; only the first two segments
              // pass through SanitizeFileName.
              string targetFolder = PathCombiner.Combine(this._input.GetValue(), this.SanitizeFileName(account.DisplayName), this.SanitizeFileName(account.BackupPrefix), diskImageFile.HistoryPath);
              DirectoryHelper.Create(targetFolder, false);
              foreach (BackupVersion backup in list)
              {
                // A null IsEncrypted counts as unencrypted, so such versions are still attempted
                // after the user gives up on the password.
                if (!skipEncrypted || !backup.IsEncrypted.GetValueOrDefault())
                {
                  bool retry = false;
                  // The same version is retried only while retry is true. That happens when a
                  // newly entered password differs from the previous value; otherwise the loop
                  // exits after a single failed attempt.
                  do
                  {
                    try
                    {
                      this.ExportVersion(backup, engine, account, targetFolder);
                      break;
                    }
                    catch (InvalidKeyException ex)
                    {
                      if (!skipEncrypted)
                      {
                        this.WriteMessage(StringTable.m());
                        this.WriteMessage(backup.HistoryPath);
                        this.WriteMessage(StringTable.CachedString683());
                        string previousPwd = pwd;
                        pwd = this.ReadPasswordFromConsole();
                        AppSettingsProvider.GetInstance().GetSettings().AdvancedOptions.DecryptionPassword = pwd;
                        // Example: previous "a", typed "" gives retry true and skipEncrypted true.
                        // One more attempt runs with the empty password, and if it fails again the
                        // else branch stops the loop.
                        retry = pwd != previousPwd;
                        skipEncrypted = string.IsNullOrEmpty(pwd);
                      }
                      else
                        retry = false;
                    }
                    catch (Exception ex)
                    {
                      // Any other failure is logged and reported, then the loop moves on to the
                      // next version without retrying.
                      Log.Error((object)StringTable.CachedString684(), ex);
                      MessageLog.WriteError(string.Format(StringTable.CachedString685(), (object) ex.GetType(), (object) ex.Message), new string[0]);
                      retry = false;
                    }
                  }
                  while (retry);
                }
              }
            }
          }
        }
      }
    }

    protected override void InitializeCommand()
    {
      this._input = new CommandOption(StringTable.Bg(), StringTable.CachedString686());
      this._input.GetAliases().Add(StringTable.CachedString687());
      GetOutputWriter().Add(this._input);
      base.InitializeCommand();
    }

    /// <summary>
    /// Reads keys without echoing them until Enter is pressed. Backspace removes the last character
    /// only when one exists, and every other key's KeyChar is appended, including control keys.
    /// Each change writes a feedback string in place of the typed character.
    /// </summary>
    public string ReadPasswordFromConsole()
    {
      StringBuilder stringBuilder = new StringBuilder();
      while (true)
      {
        ConsoleKeyInfo consoleKeyInfo = Console.ReadKey(true);
        if (consoleKeyInfo.Key != ConsoleKey.Enter)
        {
          if (consoleKeyInfo.Key == ConsoleKey.Backspace)
          {
            if (stringBuilder.Length > 0)
            {
              stringBuilder = stringBuilder.Remove(stringBuilder.Length - 1, 1);
              this.WriteOutput(StringTable.CachedString688());
            }
          }
          else
          {
            stringBuilder.Append(consoleKeyInfo.KeyChar);
            this.WriteOutput(StringTable.CachedString689());
          }
        }
        else
          break;
      }
      return stringBuilder.ToString();
    }

    protected override string GetCommandName()
    {
      return StringTable.CachedString678();
    }

    /// <summary>
    /// Tries the local storage copy by its history record id first and downloads the version only
    /// when that returns null. It then writes a revision marker file named from BlockLevelRevision
    /// and a data file whose name depends on whether the version is full. FileMode.Create
    /// overwrites an existing data file.
    /// </summary>
    private void ExportVersion(BackupVersion item, BackupSession engine, BaseConnection account, string basePath)
    {
      this.WriteFormatted(StringTable.CachedString690(), new object[1]{ (object) item.ModifyDateUTC });
      VersionWrapper backupInfo = (VersionWrapper) item;
      Stream fileStream = ((BackupTarget) engine).GetStorage().OpenVersion(backupInfo.GetHistoryRecord().DBId);
      if (fileStream == null)
      {
        this.WriteMessage(StringTable.CachedString691());
        fileStream = VersionDownloader.OpenVersion((TorbeRo.Backup.Engine.PlanHistory.IBackupVersion) backupInfo, account, (DownloadProgress) null, true);
      }
      // One subfolder per version, named from its modification date.
      string versionFolder = PathCombiner.Combine(basePath, FilterFormatter.FormatFolderDate(((BackupVersion) backupInfo).ModifyDateUTC));
      DirectoryHelper.Create(versionFolder, false);
      string revisionFile = PathCombiner.Combine(versionFolder, string.Format(StringTable.CachedString692(), (object) ((BackupVersion) backupInfo).BlockLevelRevision));
      File.WriteAllText(revisionFile, StringTable.CachedString693());
      string dataFile = PathCombiner.Combine(versionFolder, ((BackupVersion) backupInfo).IsBlockLevelFullVersion.GetValueOrDefault(false) ? StringTable.CachedString695() : StringTable.CachedString694());
      this.WriteFormatted(StringTable.CachedString696(), new object[1]{ (object) dataFile });
      // Both usings dispose their streams even when CopyTo throws.
      using (fileStream)
      using (FileHandle local = new FileHandle(dataFile, FileMode.Create))
        fileStream.CopyTo((Stream) local);
    }
	}
