/*
 * Runs one stored plan for the backupPlan command word. InitializeCommand registers the plan
 * option, CanExecute refuses to go on without it, and OnExecute looks the plan up, runs it and
 * reports how its run ended. Lookup failures and run errors go to the error log and are flushed at
 * once.
 */
using TorbeRo.Backup.Engine.Plan;

/// <summary>
/// Runs a stored backup plan, chosen by name or ID, and waits until its run ends.
/// </summary>
public class BackupPlanCommand : CommandBase
{
	private CommandOption planOption;

	public CommandOption CreateCommandWord()
	{
		CommandWord = new CommandOption( "backupPlan", "Runs a backup plan now and waits until it ends." );
		return CommandWord;
	}

	protected override void InitializeCommand()
	{
		planOption = new CommandOption( "plan", "The name or ID of the backup plan.", "name|id" );
		base.GetOutputWriter().Add( planOption );
		AddDefaultOptions();
		base.InitializeCommand();
	}

	protected override bool CanExecute()
	{
		if ( !planOption.IsSpecified() )
		{
			MessageLog.WriteError( "No plan given: -plan <name|id>." );
			return false;
		}
		return base.CanExecute();
	}

	protected override void OnExecute()
	{
		BasePlan plan = PlanManager.FindPlan( planOption.GetValue() );
		// A null result also fails this type test, so a missing plan and a plan of another kind
		// both stop here; the ternary below only picks which message to print.
		if ( !( plan is BaseBackupPlan ) )
		{
			MessageLog.WriteError( plan == null ? "Plan not found: {0}" : "Not a backup plan: {0}", planOption.GetValue() );
			FlushOutput();
			return;
		}
		// The true argument makes the call wait, so the Status read on the next lines already
		// describes the ended run.
		PlanManager.RunJob( plan, true );
		WriteFormatted( "The run of backup plan {0} has ended: {1}", plan.Name, plan.Status?.Description );
		if ( plan.Status?.Error != null )
		{
			MessageLog.WriteError( "The run of backup plan {0} failed: {1}", plan.Name, plan.Status.Error.Message );
			FlushOutput();
		}
	}
}
