/*
 * Removes one backup plan, chosen by name or by ID, from the plans PlanManager returns.
 * InitializeCommand registers the two selector options and CanExecute rejects a call that gives
 * neither. OnExecute finds the first matching plan, deletes it and reports the outcome, and
 * WriteOutput emits the structured result that the Output field collects.
 */
using System;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine.Plan;

/// <summary>
///  Delete backup plan by name or guid.
/// </summary>
public class DeleteBackupPlanCommand : BackupPlanHolder
{
    /// <summary>
    /// Delete by name option.
    /// </summary>
    private CommandOption m_byName;

    /// <summary>
    /// Delete by ID option.
    /// </summary>
    private CommandOption m_byID;

    /// <summary>
    /// Returns the command option.
    /// </summary>
    /// <returns>Command option with its help text.</returns>
    public CommandOption CreateCommandWord()
    {
        var basicHelp = string.Concat(
            Resources.strDeleteBackupPlanCommandHelp,
            Environment.NewLine,
            Environment.NewLine,
            Resources.strDeleteBackupPlanCommandHelp2,
            Environment.NewLine);

        // The help text gets one more newline after the newline basicHelp already ends with, so it
        // ends with a blank line.
        CommandWord = new CommandOption(Resources.strDeleteBackupPlanCommand, basicHelp + Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// Registers command options.
    /// </summary>
    protected override void InitializeCommand()
    {
        m_byName = new CommandOption(Resources.strDeleteBackupPlanBy, Resources.strDeleteBackupPlanBy_Help);
        m_byName.GetAliases().Add(Resources.strName);
        GetOutputWriter().Add(m_byName);

        m_byID = new CommandOption(Resources.strDeleteBackupPlanByID, Resources.strDeleteBackupPlanByID_Help);
        m_byID.GetAliases().Add(Resources.strID);
        GetOutputWriter().Add(m_byID);

        AddDefaultOptions();
        // Neither selector is required on its own here; CanExecute instead demands at least one of
        // them.
        GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    /// <summary>
    /// Validate specified arguments.
    /// </summary>
    /// <returns>True if command can be executed.</returns>
    protected override bool CanExecute()
    {
        // This check runs before the base validation, so a call with no selector fails with this
        // message alone.
        if (!m_byName.IsSpecified() && !m_byID.IsSpecified())
        {
            MessageLog.WriteError(Resources.strDeleteBackupPlanCommand_No_arguments_specified);
            return false;   
        }

        return base.CanExecute();
    }

    /// <summary>
    /// Custom help message.
    /// </summary>
    protected override string GetCommandName()
    {
            return string.Concat(
                Resources.strDeleteBackupPlanCommandHelp,
                Environment.NewLine,
                Environment.NewLine, 
                Resources.strDeleteBackupPlanCommandHelp2,
                Environment.NewLine);
    }

    /// <summary>
    /// Executes plan removal.
    /// </summary>
    protected override void OnExecute()
    {
        BasePlan planToRemove = null;

        foreach (BasePlan plan in PlanManager.GetAllPlans())
        {
            // When a name is given, only the name is compared, case-insensitively; the ID is used
            // only when no name is given and is compared as text against the plan's ID string. The
            // loop stops at the first match, so if two plans share a name, only the earlier one is
            // deleted.
            if ((m_byName.IsSpecified() && plan.Name.Equals(m_byName.GetValue(), StringComparison.InvariantCultureIgnoreCase))
                || (!m_byName.IsSpecified() && (plan.ID.ToString().Equals(m_byID.GetValue(), StringComparison.InvariantCultureIgnoreCase))))
            {
                planToRemove = plan;
                break;
            }
        }

        if (planToRemove == null)
        {
            // The message shows the value that was searched for, chosen by the same name-first
            // rule.
            MessageLog.WriteError(Resources.strDeleteBackupPlanCommand_Plan_not_found, (m_byName.IsSpecified() ? m_byName.GetValue() : m_byID.GetValue()));
            FlushOutput();
            return;
        }

        try
        {
            PlanManager.DeleteBackupPlan(planToRemove);
            WriteFormatted(Resources.strDeleteBackupPlanCommand_Successfully_deleted, m_byName.IsSpecified() ? m_byName.GetValue() : m_byID.GetValue());
            // Structured output is written only on success; the not-found and failure paths flush
            // the log instead.
            WriteOutput();
        }
        catch (Exception ex)
        {
            // A failing delete is reported by its exception message and is not rethrown.
            MessageLog.WriteError(ex.Message);
            FlushOutput();
        }
    }

    public void WriteOutput()
    {
        if (CommandContext.IsStructuredOutput)
        {
            // Result, errors and warnings are gathered into Output, serialized as JSON or the
            // other format depending on IsJsonFormat, and written to standard output. Clearing
            // Output afterwards makes a later call start from an empty object.
            Output.Result = GetResultMessage();
            Output.Errors = CommandContext.ErrorOutput.Errors;
            Output.Warnings = CommandContext.ErrorOutput.Warnings;
            CommandContext.OutputText = OutputFormatter<TorbeRo.Backup.CommandLine.Output.DeleteBackupPlanOutputObject>.GetString(Output, CommandContext.IsJsonFormat);
            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
            TorbeRo.Backup.CommandLine.Output.CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, TorbeRo.Backup.CommandLine.Output.OutputType.StdOut);
            Output.Clear();
        }
    }

    /// <summary>
    /// Console output data object.
    /// </summary>
    public TorbeRo.Backup.CommandLine.Output.DeleteBackupPlanOutputObject Output = new TorbeRo.Backup.CommandLine.Output.DeleteBackupPlanOutputObject();
}
