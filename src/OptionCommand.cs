using App.Resources;

/// <summary>
/// Builds its single option with one parameter and keeps it in AccountOption.
/// </summary>
public class OptionCommand : SimpleCommandBase
{
    public CommandOption BuildOptions()
    {
        AccountOption = new CommandOption(StringTable.OptionCommandName(), StringTable.OptionCommandDescription());
        AccountOption.GetAliases().Add(StringTable.OptionCommandParameter());

        return AccountOption;
    }
}
