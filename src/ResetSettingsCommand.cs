/*
 * A hidden command that, when its reset option is given, deletes the settings folders, log folder,
 * database file and located settings files. ParseArguments registers the option, parses the
 * arguments, then gathers paths and deletes them in three separately guarded stages. A failure in
 * one stage is reported, and the next stage works with whatever was gathered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;

/// <summary>
/// Command line command that removes the settings, logs and database of the application.
/// </summary>
public class ResetSettingsCommand : CommandBase
{

    /// <summary>
    /// Returns the command option.
    /// </summary>
    /// <returns>Command option.</returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Resources.strDeleteSettingsCommand, Resources.strDeleteSettingsCommandHelp);
        // The command word is marked not visible.
        CommandWord.SetVisible(false);
        return CommandWord;
    }

    protected override bool UsesMasterPasswordOption()
    {
            return false;
    }

    /// <summary>
    /// Parses arguments and removes the settings.
    /// </summary>
    /// <param name="args">Command line arguments.</param>
    public new void ParseArguments(string[] args)
    {
        base.GetOutputWriter().SetDescription(Resources.strDeleteSettingsCommandUsage);
        var resetOption = new CommandOption(Resources.strDeleteSettingsOption, Resources.strDeleteSettingsOption_Help);
        base.GetOutputWriter().Add(resetOption);

        // A parse failure flushes the log and stops; HandleArguments returning true also ends the
        // command before anything is deleted.
        if (!base.ParseArguments(args))
        {
            FlushOutput();
            return;
        }

        if (HandleArguments(args))
        {
            return;
        }

        // Without the reset option, nothing is deleted.
        if (!resetOption.IsSpecified())
        {
            return;
        }

        // Empty defaults make the IsNullOrEmpty checks below skip any path whose lookup threw;
        // values read before the exception are kept.
        string commonSettingsFolder = string.Empty;
        string defSettingsFolder = string.Empty;
        string logsFolder = string.Empty;
        string dbPath = string.Empty;
        List<string> plans = null;

        try
        {
            commonSettingsFolder = EngineSettings.CommonSettingsFolder + Path.DirectorySeparatorChar;
            defSettingsFolder = EngineSettings.DefaultSettingsFolder;
            logsFolder = EngineSettings.Instance.LogFolder;
            dbPath = EngineSettings.CurrentDatabaseFilePath;

            //Disable events
            EngineSettings.DisableSettingsWatcher();
        }
        catch (Exception ex)
        {
            WriteFormatted(Resources.strDeleteSettings_Unable_to_get_current_parameters, ex);
        }

        try
        {
            //Collect paths of the settings files.
            var settingsLocator = new SettingsLocator();
            var settingsFiles = settingsLocator.GetSettingsFiles();

            // If the locator throws, plans stays null and no settings file is deleted.
            plans = settingsFiles.Select(file => file.GetPath()).ToList();
        }
        catch(Exception ex)
        {
            WriteFormatted(Resources.strDeleteSettings_Unable_to_get_plans_paths, ex);
        }
        
        // Deletion order is the database file, logs, common settings folder, default settings
        // folder, then each settings file. DeleteCommand catches its own errors, so one failed
        // path does not stop the rest.
        try
        {
            //Delete DB and settings files.
            if (!string.IsNullOrEmpty(dbPath)) this.DeleteCommand(dbPath);
            if (!string.IsNullOrEmpty(logsFolder)) this.DeleteCommand(logsFolder);
            if (!string.IsNullOrEmpty(commonSettingsFolder)) this.DeleteCommand(commonSettingsFolder);
            if (!string.IsNullOrEmpty(defSettingsFolder)) this.DeleteCommand(defSettingsFolder);
            if (plans != null) foreach(var plan in plans) this.DeleteCommand(plan);
        }
        catch (Exception ex)
        {
            WriteFormatted(Resources.strDeleteSettings_Unexpected_exception, ex);
        }
    }

    /// <summary>
    /// Removes a file or a directory.
    /// </summary>
    /// <param name="path">Path to a file or a directory.</param>
    private void DeleteCommand(string path)
    {
        try
        {
            // A file is deleted as a file and a directory is deleted recursively with its
            // contents; a path that is neither is ignored.
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path,true);
        }
        catch (Exception ex)
        {
            // The failure is reported with the path and the exception, and is not rethrown.
            WriteFormatted(Resources.strDeleteSettings_Unable_to_remove_path_WithException, path, ex);
        }
    }
}
