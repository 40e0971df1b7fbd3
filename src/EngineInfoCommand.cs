/*
 * Prints the engine version and product name. When EditionInfo.ad() holds at initialization, it
 * also registers an extra option that, when given, prints the product type and owner ID. Run sets
 * the description, registers options, parses, and only then writes output. It stops early when
 * parsing fails or when HandleEmptyArguments returns true.
 */
using App.Resources;
using TorbeRo.Backup.Engine;

public class EngineInfoCommand : CommandBase
{
    private CommandOption buildInfoOption;

    /// <summary>
    /// The command's word as Main registers it.
    /// </summary>
    public CommandOption CreateCommandWord() {
        CommandWord = new CommandOption(Localization.StringTable.lz(), Localization.StringTable.MA());
        CommandWord.GetAliases().Add(Localization.StringTable.CachedString468());
        CommandWord.GetAliases().Add(Localization.StringTable.Ma());
        return CommandWord;
    }

    protected override string GetCommandName() {
        return Localization.StringTable.MB();
    }

    public override void Run(string[] parameters) {
        base.GetOutputWriter().SetDescription(GetCommandName());

        // Options must be registered here, before ParseArguments, so that the extra option can be
        // recognised while parsing.
        InitializeCommand();

        if (!ParseArguments(parameters)) {
            FlushOutput();
            return;
        }

        if (HandleEmptyArguments(parameters, false)) {
            return;
        }

        WriteMessage(EngineSettings.GetEngineVersion());
        
        WriteMessage(EngineSettings.ProductName);

        // The option is created only when EditionInfo.ad() returned true during InitializeCommand,
        // so it can be null here.
        if (buildInfoOption != null && buildInfoOption.IsSpecified()) {
            var sgBuildType = EngineSettings.GetMBSProductType();
            WriteMessage(sgBuildType.ToString());
            WriteMessage(Localization.StringTable.Mb() + EngineSettings.SGOwnerID);
        }
    }

    protected override bool UsesMasterPasswordOption() {
        return false;
    }

    protected override void InitializeCommand() {
        if (EditionInfo.ad()) {
            buildInfoOption = new CommandOption(Localization.StringTable.MC(), Localization.StringTable.Mc());
            base.GetOutputWriter().Add(buildInfoOption);
        }
        base.InitializeCommand();
    }
}
