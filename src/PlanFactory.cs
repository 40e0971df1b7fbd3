/*
 * Holds one command-option template per plan kind, each built from localized strings when the
 * factory is created, and hands them out by kind.
 */
using System.Collections.Generic;
using App.Resources;

public class PlanFactory
{
    /// <summary>
    /// Returns the stored instance rather than a new one, so changes such as masking stay on it for
    /// this factory. A kind with no entry would throw KeyNotFoundException, but all ten declared
    /// values have entries.
    /// </summary>
    public CommandOption GetPlanTemplate(PlanKind kind)
    {
        return templates[kind];
    }

    /// <summary>
    /// Three constructor shapes are used: two strings, three strings ending with the optional-value
    /// hint, or two strings followed by true.
    /// </summary>
    private Dictionary<PlanKind, CommandOption> templates = new Dictionary<PlanKind, CommandOption>
    {
        { PlanKind.Default, new CommandOption(Localization.StringTable.CachedString657(), Localization.StringTable.CachedString658(), Localization.StringTable.CachedString659()) },
        { PlanKind.Restore, new CommandOption(Localization.StringTable.CachedString660(), Localization.StringTable.CachedString661()) },
        { PlanKind.Copy, new CommandOption(Localization.StringTable.CopyOptionName(), Localization.StringTable.CachedString662(), Localization.StringTable.OptionalValueHint()) },
        { PlanKind.Sync, new CommandOption(Localization.StringTable.CachedString663(), Localization.StringTable.CachedString664(), Localization.StringTable.OptionalValueHint()) },
        { PlanKind.Verify, new CommandOption(Localization.StringTable.VerifyOptionName(), Localization.StringTable.CachedString665()) },
        { PlanKind.Cleanup, new CommandOption(Localization.StringTable.CachedString666(), Localization.StringTable.CachedString667()) },
        { PlanKind.Archive, new CommandOption(Localization.StringTable.CachedString668(), Localization.StringTable.CachedString669(), Localization.StringTable.OptionalValueHint()) },
        { PlanKind.Encrypted, new CommandOption(Localization.StringTable.CachedString670(), Localization.StringTable.CachedString671(), true) },
        { PlanKind.Compressed, new CommandOption(Localization.StringTable.CachedString672(), Localization.StringTable.CachedString673(), true) },
        { PlanKind.Scheduled, new CommandOption(Localization.StringTable.CachedString674(), Localization.StringTable.CachedString675(), Localization.StringTable.OptionalValueHint()) }
    };

    /// <summary>
    /// Values are fixed explicitly from 0 to 9 and serve as the template keys.
    /// </summary>
    public enum PlanKind
    {
        Default = 0,
        Restore = 1,
        Copy = 2,
        Sync = 3,
        Verify = 4,
        Cleanup = 5,
        Archive = 6,
        Encrypted = 7,
        Compressed = 8,
        Scheduled = 9
    }
}
