/*
 * Looks up one account from a name option or an ID option, opens a session on it and lists the
 * backup paths its bucket list reports, marking the one that equals the session's current
 * BackupPath. Each path is written as a text line. In structured output mode each path is also
 * added to PrefixesOutput, which AddDefaultOptions serializes to stdout and then clears. A failed
 * lookup, check or listing flushes output and returns before anything is serialized.
 */
using System;
using App.Resources;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Base.CommandLine;

public class BackupPrefixesCommand : CommandBase
{
	/// <summary>
	/// Fills up during one execution and is cleared after it is written, so a later run does not
	/// repeat old entries.
	/// </summary>
	public PrefixesInfo PrefixesOutput = new PrefixesInfo();

	public CommandOption CreateCommandWord()
	{
		CommandWord = new CommandOption(StringTable.No(), StringTable.NP());
		return CommandWord;
	}

	protected override void InitializeCommand()
	{
		PlanFactory factory = new PlanFactory();
		// Two templates from one factory: the Verify template serves as the account-name option
		// and the Cleanup template as the account-ID option.
		AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
		base.GetOutputWriter().Add(AccountNameOption);
		AccountIdOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Cleanup);
		base.GetOutputWriter().Add(AccountIdOption);
		base.AddDefaultOptions();
		base.InitializeCommand();
	}

	protected override string GetCommandName()
	{
		return StringTable.Np();
	}

	protected override void OnExecute()
	{
		// The proxy is applied before the account lookup and every session call below.
		EngineSettings.Instance.Proxer.ApplyProxy();
		TargetAccount = FindAccountByNameOrId(AccountNameOption, AccountIdOption, false);

		// No matching account means the run ends here with only a flush, so no structured result
		// is produced.
		if (null == TargetAccount)
		{
			FlushOutput();
			return;
		}

		PrefixesOutput.Account.Name = TargetAccount.DisplayName;
		PrefixesOutput.Account.ID = TargetAccount.ID;

		BackupTarget session = new BackupSession(TargetAccount, true, false);

		try
		{
			if (session.GetBucketList().IsValid())
			{
				// Connection is set only when the bucket list is valid; an invalid one sets
				// nothing here and the listing still goes on.
				this.PrefixesOutput.Account.Connection = StringTable.mQ();

				WriteMessage(StringTable.mq());
			}
		}
		catch (Exception ex)
		{
			MessageLog.WriteError(StringTable.Z(), ex.Message);
			FlushOutput(); return;
		}

		string[] prefixes;

		try
		{
			prefixes = session.GetBucketList().GetAllBackupPaths();
		}
		catch (Exception ex)
		{
			MessageLog.WriteError(StringTable.NQ(), ex.Message);
			FlushOutput(); return;
		}

		WriteMessage(StringTable.Nq());

		// Counts the listed paths so that an empty listing can be detected afterwards.
		int enumerator = 0;

		foreach (string prefix in prefixes)
		{
			enumerator++;

			if(CommandContext.IsStructuredOutput)
			{
				PrefixesOutput.Prefixes.Add(new PrefixInfo(prefix,prefix == session.GetBucketList().BackupPath));
			}

			// The current path gets the Nr suffix and every other path gets m() appended instead.
			WriteFormatted(StringTable.NR(), StringTable.m(), prefix + (prefix == session.GetBucketList().BackupPath ? StringTable.Nr() : StringTable.m()));
		}

		// With nothing listed and a session that is not restore-only, the session's own BackupPath
		// is reported as the single, current prefix.
		if (enumerator == 0 && !session.GetBucketList().IsRestoreOnly)
		{
			if (CommandContext.IsStructuredOutput)
			{
				PrefixesOutput.Prefixes.Add(new PrefixInfo(session.GetBucketList().BackupPath, true));
			}

			WriteFormatted(StringTable.NR(), StringTable.m(), session.GetBucketList().BackupPath + StringTable.Nr());
		}

		// Resolves to the hiding method below, not the base one, which is the step that emits the
		// structured result.
		AddDefaultOptions();
	}

	/// <summary>
	/// Declared with new, so it hides the base member and runs only when called through this type.
	/// </summary>
	public new void AddDefaultOptions()
	{
		if (CommandContext.IsStructuredOutput)
		{
			this.PrefixesOutput.Result = GetResultMessage();
			this.PrefixesOutput.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
			this.PrefixesOutput.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;

			CommandContext.OutputText = OutputFormatter<PrefixesInfo>.GetString(this.PrefixesOutput, CommandContext.IsJsonFormat);

			CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);

			CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);

			this.PrefixesOutput.Clear();
		}
	}

}
