/*
 * Lists, starts or stops the plans known to PlanManager. When the list option is given, the start
 * and stop options are ignored. Otherwise a start request takes precedence over a stop request.
 * Both look up their plan through FindPlan, which matches a GUID id or an exact name. In
 * structured output mode the listed plans are also collected into a PlansList and written to
 * stdout in one serialized block.
 */
using TorbeRo.Backup.CommandLine.Output;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using System;

public class PlanManagementCommand : CommandBase
{
    private CommandOption startPlanOption;
    private CommandOption startModeOption;
    private CommandOption listPlansOption;
    private CommandOption stopPlanOption;

    public CommandOption CreateCommandWord()
    {
        // The command description ends with a line break.
        this.CommandWord = new CommandOption(StringTable.nK(), StringTable.nk() + Environment.NewLine);
        return this.CommandWord;
    }

    protected override void InitializeCommand()
    {
        this.startPlanOption = new CommandOption(StringTable.CachedString410(), StringTable.nL());
        this.startPlanOption.GetAliases().Add(StringTable.nl());
        base.GetOutputWriter().Add(this.startPlanOption);
        // The third argument marks this option differently from the others; only whether it is
        // present matters, and OnExecute passes that to Plan.Start.
        this.startModeOption = new CommandOption(StringTable.CachedString397(), StringTable.nM(), true);
        this.startModeOption.GetAliases().Add(StringTable.nm());
        this.startModeOption.GetAliases().Add(StringTable.nN());
        base.GetOutputWriter().Add(this.startModeOption);
        this.listPlansOption = new CommandOption(StringTable.ab(), StringTable.nn());
        this.listPlansOption.GetAliases().Add(StringTable.ac());
        base.GetOutputWriter().Add(this.listPlansOption);
        // The default options are registered between the list option and the stop option.
        this.AddDefaultOptions();
        this.stopPlanOption = new CommandOption(StringTable.aD(), StringTable.nO());
        this.stopPlanOption.GetAliases().Add(StringTable.no());
        base.GetOutputWriter().Add(this.stopPlanOption);
        base.InitializeCommand();
    }

    protected override string GetCommandName()
    {
        return StringTable.nP();
    }

    protected override void OnBeforeExecute()
    {
        base.GetOutputWriter().GetNotes().Add(new CommandNote(StringTable.np(), StringTable.nQ()));
        base.OnBeforeExecute();
    }

    protected override void OnExecute()
    {
        var list = new PlansList();
        if (this.listPlansOption.IsSpecified())
        {
            base.WriteMessage(StringTable.nq());
            // Plans are numbered from 1 in the text listing.
            int num = 1;
            foreach (BasePlan q in PlanManager.GetAllPlans())
            {
                string str;
                str = string.Empty;
                // The status text is a running marker, the last run result, or a fallback text
                // when the plan has no status.
                if (q.Status != null)
                {
                    if (q.Status.IsRunning)
                    {
                        str = StringTable.nR();
                    }
                    else
                    {
                        str = q.Status.LastRunResult;
                    }
                }
                else
                {
                    str = StringTable.nr();
                }
                // In structured mode each plan is also added to the list, and the text lines below
                // are still written for it.
                if (CommandContext.IsStructuredOutput)
                {
                    list.AddPlanToList(q.Name, q.ID, q.Tag, str);
                }
                this.WriteFormatted(StringTable.CachedString680(), new object[] { num, q.Name });
                this.WriteFormatted(StringTable.nS(), new object[] { q.ID });
                this.WriteFormatted(StringTable.ns(), new object[] { str });
                num++;
            }
            // The list is serialized once after the loop, as JSON or the other structured format
            // depending on IsJsonFormat.
            if (CommandContext.IsStructuredOutput)
            {
                CommandContext.OutputText = OutputFormatter<PlansList>.GetString(list, CommandContext.IsJsonFormat);
                CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
                CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
            }
        }
        else
        {
            // After a start, the method returns, so a stop option given together with it is never
            // handled.
            if (this.startPlanOption.IsSpecified())
            {
                BasePlan plan = this.FindPlan(this.startPlanOption);
                if (plan == null)
                {
                    MessageLog.WriteError(StringTable.nT(), new string[] {this.startPlanOption.GetValue()});
                    CommandBase.FlushOutput();
                    return;
                }
                plan.Start(this.startModeOption.IsSpecified(), false);
                base.WriteMessage(StringTable.CachedString391());
                return;
            }
            if (this.stopPlanOption.IsSpecified())
            {
                BasePlan planToStop = this.FindPlan(this.stopPlanOption);
                if (planToStop == null)
                {
                    MessageLog.WriteError(StringTable.nT(), new string[] {this.stopPlanOption.GetValue()});
                    CommandBase.FlushOutput();
                    return;
                }
                planToStop.Stop(false);
                base.WriteMessage(StringTable.nt());
            }
        }
    }

    /// <summary>
    /// Tries to parse the option value as a GUID; a parse failure is swallowed and leaves
    /// Guid.Empty. Each plan is then checked first by id, then by a case-sensitive ordinal name
    /// comparison, and the first match wins. For example, the value "Daily" doesn't parse, so only
    /// a plan named exactly "Daily" matches, and null comes back when none does.
    /// </summary>
    private BasePlan FindPlan(CommandOption option)
    {
        Guid empty = Guid.Empty;
        try
        {
            empty = new Guid(option.GetValue());
        }
        catch
        {
        }
        BasePlan plan = null;
        foreach (BasePlan candidate in PlanManager.GetAllPlans())
        {
            if (candidate.ID.Equals(empty))
            {
                plan = candidate;
                break;
            }
            if (string.CompareOrdinal(candidate.Name, option.GetValue()) == 0)
            {
                plan = candidate;
                break;
            }
        }
        return plan;
    }
}
