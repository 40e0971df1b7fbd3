using TorbeRo.Backup.CommandLine.Output;
using App.Resources;
using TorbeRo.Backup.Engine.Plan;
using TorbeRo.Backup.Engine.Status;
using System;

/// <summary>
/// Lists backup plans with their status, or starts or stops one plan chosen by ID or name.
/// </summary>
public class PlanManagementCommand : CommandBase
{
    private CommandOption startPlanOption;
    private CommandOption startModeOption;
    private CommandOption listPlansOption;
    private CommandOption stopPlanOption;

    public CommandOption GetDefaultAccount()
    {
        this.AccountOption = new CommandOption(StringTable.nK(), StringTable.nk() + Environment.NewLine);
        return this.AccountOption;
    }

    protected override void InitializeCommand()
    {
        this.startPlanOption = new CommandOption(StringTable.CachedString410(), StringTable.nL());
        this.startPlanOption.a().Add(StringTable.nl());
        base.GetDefaultAccount().A(this.startPlanOption);
        this.startModeOption = new CommandOption(StringTable.CachedString397(), StringTable.nM(), true);
        this.startModeOption.a().Add(StringTable.nm());
        this.startModeOption.a().Add(StringTable.nN());
        base.GetDefaultAccount().A(this.startModeOption);
        this.listPlansOption = new CommandOption(StringTable.ab(), StringTable.nn());
        this.listPlansOption.a().Add(StringTable.ac());
        base.GetDefaultAccount().A(this.listPlansOption);
        this.AddDefaultOptions();
        this.stopPlanOption = new CommandOption(StringTable.aD(), StringTable.nO());
        this.stopPlanOption.a().Add(StringTable.no());
        base.GetDefaultAccount().A(this.stopPlanOption);
        base.InitializeCommand();
    }

    protected override string GetCommandName()
    {
        return StringTable.nP();
    }

    protected override void OnBeforeExecute()
    {
        base.GetDefaultAccount().c().Add(new CommandNote(StringTable.np(), StringTable.nQ()));
        base.OnBeforeExecute();
    }

    /// <summary>
    /// Listing takes precedence over start and stop, and start takes precedence over stop. Only one
    /// action runs per call.
    /// </summary>
    protected override void OnExecute()
    {
        var list = new PlansList();
        if (this.listPlansOption.F())
        {
            base.WriteMessage(StringTable.nq());
            int num = 1;
            foreach (BasePlan q in PlanManager.F())
            {
                string str;
                str = string.Empty;
                // A plan with no status shows the nr text. Otherwise it shows the running text, or
                // its last run result when idle.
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
                // Structured output is built only when bZU is set. The plain console lines are
                // always written.
                if (CommandContext.bZU)
                {
                    list.AddPlanToList(q.Name, q.ID, q.Tag, str);
                }
                this.WriteFormatted(StringTable.CachedString680(), new object[] { num, q.Name });
                this.WriteFormatted(StringTable.nS(), new object[] { q.ID });
                this.WriteFormatted(StringTable.ns(), new object[] { str });
                num++;
            }
            if (CommandContext.bZU)
            {
                CommandContext.bZV = OutputFormatter<PlansList>.GetString(list, CommandContext.bZu);
                CommandOutput.ToOutputContentType(CommandContext.bZu, OutputType.StdOut);
                CommandOutput.ToOutput(CommandContext.bZV, CommandContext.bZu, OutputType.StdOut);
            }
        }
        else
        {
            if (this.startPlanOption.F())
            {
                BasePlan plan = this.FindPlan(this.startPlanOption);
                if (plan == null)
                {
                    MessageLog.A(StringTable.nT(), new string[] {this.startPlanOption.d()});
                    CommandBase.FlushOutput();
                    return;
                }
                // The mode option's presence alone is passed as the start flag.
                plan.Start(this.startModeOption.F(), false);
                base.WriteMessage(StringTable.CachedString391());
                return;
            }
            if (this.stopPlanOption.F())
            {
                BasePlan plan2 = this.FindPlan(this.stopPlanOption);
                if (plan2 == null)
                {
                    MessageLog.A(StringTable.nT(), new string[] {this.stopPlanOption.d()});
                    CommandBase.FlushOutput();
                    return;
                }
                plan2.Stop(false);
                base.WriteMessage(StringTable.nt());
            }
        }
    }

    /// <summary>
    /// The first plan in PlanManager order whose ID equals the parsed GUID, or whose name matches
    /// exactly (ordinal, case-sensitive), is returned. Returns null when none match.
    /// </summary>
    private BasePlan FindPlan(CommandOption option)
    {
        Guid empty = Guid.Empty;
        try
        {
            // Input that is not a GUID leaves Guid.Empty, so lookup falls through to name
            // matching.
            empty = new Guid(option.d());
        }
        catch
        {
        }
        BasePlan plan = null;
        foreach (BasePlan plan2 in PlanManager.F())
        {
            if (plan2.ID.Equals(empty))
            {
                plan = plan2;
                break;
            }
            if (string.CompareOrdinal(plan2.Name, option.d()) == 0)
            {
                plan = plan2;
                break;
            }
        }
        return plan;
    }
}
