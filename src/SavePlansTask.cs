/*
 * Writes one restore script covering every stored plan to a file. CanExecute rejects a script path
 * that is given but blank. When a path is given, OnExecute checks that it is well formed, that no
 * file exists there and that its folder exists. Otherwise it falls back to the tail plan's default
 * folder and file name. It then adds all plans from PlanManager to a
 * Sql2008RestoreDatabaseTailPlan, saves it and prints the full path, logging any error instead of
 * throwing.
 */
using System;
using System.IO;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;

public class SavePlansTask : CommandBase
{
    private CommandOption scriptPathOption;
    private CommandOption closeConnectionOption;

    /// <summary>
    /// Creates the account option.
    /// </summary>
    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.Pf(), StringTable.PG());
        return CommandWord;
    }
    /// <summary>
    /// Gets the description of the plan.
    /// </summary>
    /// <returns>The description of the plan.</returns>
    protected override string GetCommandName()
    {
        return StringTable.Pg() + Environment.NewLine +
                Environment.NewLine +
                StringTable.PH()+ Environment.NewLine;
    }
    /// <summary>
    /// Add options
    /// </summary>
    protected override void InitializeCommand()
    {
        // The close connection option is read later only by whether it is present.
        scriptPathOption = new CommandOption(StringTable.CachedString397(), StringTable.Ph());
        base.GetOutputWriter().Add(scriptPathOption);
        closeConnectionOption = new CommandOption(StringTable.PI(), StringTable.Pi());
        base.GetOutputWriter().Add(closeConnectionOption);
        base.InitializeCommand();  //common options
    }
    /// <summary>
    /// Checks arguments
    /// </summary>
    protected override bool CanExecute()
    {
        // Only a path that is given but blank fails here; an omitted path falls back to the
        // default in OnExecute.
        if (scriptPathOption.IsSpecified() && string.IsNullOrWhiteSpace(scriptPathOption.GetValue()))
        {
            MessageLog.WriteError(StringTable.CachedString732(), new string[0]);
            return false;
        }

        return base.CanExecute();
    }
    /// <summary>
    /// Fill data in plan
    /// </summary>
    protected override void OnExecute()
    {
        string scriptPath;
        Sql2008RestoreDatabaseTailPlan tailPlan;

        if (scriptPathOption.IsSpecified())
        {
            try
            {
                // Called only to see whether it throws on a malformed path; the returned root is
                // discarded.
                Path.GetPathRoot(scriptPathOption.GetValue());
            }
            catch
            {
                MessageLog.WriteError(StringTable.CachedString733(), new string[0]);
                CommandBase.FlushOutput();
                return;
            }

            scriptPath = scriptPathOption.GetValue();

            // check that file name not exists
            if (File.Exists(scriptPath))
            {
                // An existing file is never overwritten; the command stops and names the path.
                MessageLog.WriteError(StringTable.PJ(), new[] { scriptPath });
                CommandBase.FlushOutput();
                return;
            }

            // check that path exists
            string folder = Path.GetDirectoryName(scriptPath);
            // A bare file name has no directory part and is rejected:
            // Path.GetDirectoryName("plans.sql") returns an empty string.
            if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
            {
                MessageLog.WriteError(StringTable.Pj(), new[] { folder });
                CommandBase.FlushOutput();
                return;
            }
        }
        else
        {
            scriptPath = PathCombiner.Combine(Sql2008RestoreDatabaseTailPlan.GetDefaultFolder(), Sql2008RestoreDatabaseTailPlan.GetDefaultFileName());
        }
        try
        {
            tailPlan = new Sql2008RestoreDatabaseTailPlan();
            // Presence alone switches close connections on; any value given with the option is
            // ignored.
            tailPlan.SetCloseConnections(closeConnectionOption.IsSpecified());
            foreach (BasePlan plan in PlanManager.GetAllPlans())
            {
                tailPlan.GetPlans().Add(plan);
            }
            tailPlan.Save(scriptPath);
            // The full path is printed so a relative path shows where the file actually went.
            WriteFormatted(StringTable.PK(), new object[] { Path.GetFullPath(scriptPath) });

        }
        catch (Exception ex)
        {
            // Any failure while building or saving is logged with its message and flushed, and
            // nothing is rethrown.
            MessageLog.WriteError(StringTable.OC(), new[] { ex.Message });
            CommandBase.FlushOutput();
        }
    }
}
