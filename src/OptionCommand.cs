using App.Resources;

/// <summary>
/// Builds its single option with one parameter and keeps it in CommandWord.
/// </summary>
public class OptionCommand : SimpleCommandBase
{
    public new CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.OptionCommandName(), StringTable.OptionCommandDescription());
        CommandWord.GetAliases().Add(StringTable.OptionCommandParameter());

        return CommandWord;
    }
}
