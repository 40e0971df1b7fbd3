/*
 * Removes saved network share credentials from EngineSettings.Instance.NetworkShares and saves the
 * settings after each change. Four options select all entries, entries by share name, entries by
 * login, or entries by share-and-login pairs. CanExecute requires at least one of these options,
 * and OnExecute acts only on the first one given, in that order. Option values equal to an option
 * name or alias are skipped rather than matched, and any exception is logged by its message.
 */
using System;
using System.Collections.Generic;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Backup.Engine;
using TorbeRo.Client.Options;

/// <summary>
/// Deletes stored network credential settings.
/// </summary>
public class DeleteNetworkCredentialsCommand : CommandBase
{
    private CommandOption deleteAll;

    private CommandOption deleteByName;

    private CommandOption deleteByLogin;

    private CommandOption deleteByNameAndLogin;

    /// <summary>
    /// Returns the command option.
    /// </summary>
    /// <returns>Command option.</returns>
    public CommandOption CreateCommandWord()
    {
        var greetings = Resources.strDeleteNetworkCredentials_GetParameter_Delete_network_credentials
                        + Environment.NewLine;

        CommandWord = new CommandOption(Resources.strDeleteNetworkCredentials, greetings);
        return CommandWord;
    }

    /// <summary>
    /// Registers command options.
    /// </summary>
    protected override void InitializeCommand()
    {
        deleteAll = new CommandOption(Resources.strAll, Resources.strDeleteNetworkCredentials_Argument_Delete_all);
        deleteAll.GetAliases().Add(Resources.strAllAlias);
        base.GetOutputWriter().Add(deleteAll);

        deleteByName = new CommandOption(Resources.strName,
                               Resources.strDeleteNetworkCredentials_Argument_Delete_name);
        deleteByName.GetAliases().Add(Resources.strPath);
        base.GetOutputWriter().Add(deleteByName);

        deleteByLogin = new CommandOption(Resources.strLogin,
                               Resources.strDeleteNetworkCredentials_Argument_Delete_login);
        deleteByLogin.GetAliases().Add(Resources.strLogin);
        base.GetOutputWriter().Add(deleteByLogin);

        deleteByNameAndLogin = new CommandOption(Resources.strNameAndLogin,
                               Resources.strDeleteNetworkCredentials_Argument_Delete_nameandlogin);
        deleteByNameAndLogin.GetAliases().Add(Resources.strNameAndLoginAlias);
        base.GetOutputWriter().Add(deleteByNameAndLogin);

        // No option is required on its own; CanExecute checks that at least one was given.
        base.GetOutputWriter().SetRequiredList(false);
        base.InitializeCommand();
    }

    /// <summary>
    /// Validate specified arguments
    /// </summary>
    /// <returns>True if command can be executed.</returns>
    protected override bool CanExecute()
    {
        // Base validation runs first, so if it fails, the method returns before the
        // missing-argument error is written.
        if (!base.CanExecute()) return false;

        if (!deleteAll.IsSpecified() &&
            !deleteByName.IsSpecified() &&
            !deleteByLogin.IsSpecified() &&
            !deleteByNameAndLogin.IsSpecified())
        {
            MessageLog.WriteError(
                Resources.strDeleteNetworkCredentials_Arguments_are_not_specified);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Custom help message.
    /// </summary>
    protected override string GetCommandName()
    {
            return Resources.strDeleteNetworkCredentialsCommandHelp;
    }

    /// <summary>
    /// Executes command line command with specified settings.
    /// </summary>
    protected override void OnExecute()
    {
        try
        {
            // Deleting all clears the list and saves once, then returns, so any other option given
            // with it is ignored.
            if (deleteAll.IsSpecified())
            {
                EngineSettings.Instance.NetworkShares.Clear();
                EngineSettings.Save(false);
                Console.WriteLine(Resources.strDeleteNetworkCredentials_Credentials_deleted_all);
                return;
            }
            if (deleteByName.IsSpecified())
            {
                foreach (var v in deleteByName.GetValues())
                {
                    // Values equal to an option name or alias are skipped and never matched as a
                    // share name.
                    if (!v.Equals(Resources.strAllAlias) && !v.Equals(Resources.strNameAndLoginAlias) &&
                        !v.Equals(Resources.strName) && !v.Equals(Resources.strPath))
                    {
                        var found = false;
                        var indexToDelete = 0;
                        // The loop runs over a copy while removals hit the live list, and
                        // indexToDelete maps the copy's position onto the live list by stepping
                        // back after each RemoveAt, because later entries shift down. For shares
                        // a, b, a with v = a: the first a is removed at index 0, b is then at
                        // index 0, and the last a is removed at index 1, leaving b.
                        var shares = new List<NetworkCredentialsSettings>(EngineSettings.Instance.NetworkShares);
                        foreach (var networkCredentialsSettingse in shares)
                        {
                            if (networkCredentialsSettingse.Share.Equals(v))
                            {
                                found = true;
                                EngineSettings.Instance.NetworkShares.RemoveAt(indexToDelete);
                                indexToDelete--;
                            }
                            indexToDelete++;
                        }
                        // Settings are saved once per value, after all of its matches are removed.
                        // A value with no match is logged as an error, and the next value is still
                        // processed.
                        if (found)
                        {
                            EngineSettings.Save(false);
                            Console.WriteLine(Resources.strfDeleteNetworkCredentials_Credentials_deleted_by_path, v);
                        }
                        else
                        {
                            MessageLog.WriteError(Resources.strfDeleteNetworkCredentials_Credentials_path_not_found, v);
                        }
                    }
                }
                // Returning here means the login and pair options are not processed when a share
                // name is given.
                return;
            }
            if (deleteByLogin.IsSpecified())
            {
                foreach (var v in deleteByLogin.GetValues())
                {
                    // Uses the same filter as the name branch, with the login option's own name in
                    // place of the name and path resources.
                    if (!v.Equals(Resources.strAllAlias) && !v.Equals(Resources.strNameAndLoginAlias) &&
                        !v.Equals(Resources.strLogin) && !v.Equals(Resources.strLogin))
                    {
                        var found = false;
                        var indexToDelete = 0;
                        var shares = new List<NetworkCredentialsSettings>(EngineSettings.Instance.NetworkShares);
                        foreach (var networkCredentialsSettingse in shares)
                        {
                            // Removal uses the same copy-and-index scheme as the share-name
                            // branch.
                            if (networkCredentialsSettingse.Login.Equals(v))
                            {
                                found = true;
                                EngineSettings.Instance.NetworkShares.RemoveAt(indexToDelete);
                                indexToDelete--;
                            }
                            indexToDelete++;
                        }
                        if (found)
                        {
                            EngineSettings.Save(false);
                            Console.WriteLine(Resources.strfDeleteNetworkCredentials_Credentials_deleted_by_login, v);
                        }
                        else
                        {
                            MessageLog.WriteError(Resources.strfDeleteNetworkCredentials_Credentials_login_not_found, v);
                        }
                    }
                }
                // Returning here means the pair option is not processed when a login is given.
                return;
            }

            if (deleteByNameAndLogin.IsSpecified())
            {
                // Values are read in pairs: the first is the share name and the second the login,
                // and the pair is deleted once the login arrives. The count resets after each pair,
                // and on a value equal to strAllAlias or strName, so the next value starts a new
                // pair. For example,
                // "share1" then "user1" removes the entries with Share share1 and Login user1.
                var paramCount = 0;
                var name = string.Empty;
                var login = string.Empty;
                foreach (var v in deleteByNameAndLogin.GetValues())
                {
                    // Values equal to the pair option's name or alias are skipped and do not
                    // advance the count.
                    if (!v.Equals(Resources.strNameAndLogin) && !v.Equals(Resources.strNameAndLoginAlias))
                    {
                        if (v.Equals(Resources.strAllAlias) || v.Equals(Resources.strName)) paramCount = 0; 
                        else 
                        {
                            paramCount++;
                            switch(paramCount)
                            {
                                // Inside the switch, continue moves to the next value without
                                // searching, while break only leaves the switch, so the search
                                // below runs once a login completes a pair. A final value with no
                                // partner stays in name and is never searched for.
                                case 1: name = v; continue;
                                case 2: login = v; paramCount = 0; break;
                            }

                            var found = false;
                            var indexToDelete = 0;
                            var shares = new List<NetworkCredentialsSettings>(EngineSettings.Instance.NetworkShares);

                            foreach (var networkCredentialsSettingse in shares)
                            {
                                // An entry is removed only when both its share and its login match
                                // the current pair.
                                if (networkCredentialsSettingse.Share.Equals(name) && networkCredentialsSettingse.Login.Equals(login))
                                {
                                    found = true;
                                    EngineSettings.Instance.NetworkShares.RemoveAt(indexToDelete);
                                    indexToDelete--;
                                }
                                indexToDelete++;
                            }
                            if (found)
                            {
                                EngineSettings.Save(false);
                                Console.WriteLine(Resources.strfDeleteNetworkCredentials_Credentials_deleted_by_name_and_login, name, login);
                            }
                            else
                            {
                                MessageLog.WriteError(Resources.strfDeleteNetworkCredentials_Credentials_pair_path_and_login_not_found, name, login);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Deletions already saved before the exception stay in effect and are not undone.
            MessageLog.WriteError(ex.Message);
        }

    }
}
