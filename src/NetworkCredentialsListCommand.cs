/*
 * Lists each network share credential stored in the engine settings, printing its share and login.
 * When the compatibility option is given, it also tries to connect to each share and reports
 * whether it is available. At least one of the two options must be given, or the command prints
 * its help and does not run. Every entry is collected into SharesOutput, which AddDefaultOptions
 * serializes to stdout in structured mode and then clears.
 */
using System;
using App.Resources;
using TorbeRo.Backup.CommandLine.Properties;
using TorbeRo.Client.Options;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Base.CommandLine;

public class NetworkCredentialsListCommand : CommandBase
{
	/// <summary>
	/// Both are created in InitializeCommand, which has to run before CanExecute reads them.
	/// </summary>
	private CommandOption _simple;
	private CommandOption _compatibility;

	public NetWorkShareList SharesOutput = new NetWorkShareList();

	public CommandOption CreateCommandWord()
	{
		CommandWord = new CommandOption(StringTable.nh(), Resources.strListNetworkCredentials_GetParameter_List_network_credentials);
		return CommandWord;
	}

	protected override void InitializeCommand()
	{
		_simple = new CommandOption(StringTable.aD(), Resources.strListNetworkCredentials_Argument_Simple);
		_simple.GetAliases().Add(StringTable.nI());
		base.GetOutputWriter().Add(_simple);

		_compatibility = new CommandOption(StringTable.MN(), Resources.strListNetworkCredentials_Argument_Test);
		_compatibility.GetAliases().Add(StringTable.ni());
		base.GetOutputWriter().Add(_compatibility);

		base.AddDefaultOptions();

		//	No Required arguments list
		base.GetOutputWriter().SetRequiredList(false);

		base.InitializeCommand();
	}

	protected override bool CanExecute()
	{
		// Supplying neither option is an error. The simple option alone lists the shares without
		// testing them.
		if (false == _simple.IsSpecified() && false == _compatibility.IsSpecified())
		{
			MessageLog.WriteError(Resources.strListNetworkCredentials_Arguments_are_not_specified);
			WriteMessage(base.GetOutputWriter().GetHelpText()); FlushOutput();
			return false;
		}

		return base.CanExecute();
	}

	protected override string GetCommandName()
	{
		return Resources.strListNetworkCredentialsCommandHelp;
	}

	protected override void OnExecute()
	{
		WriteUsage();
		WriteMessage(Resources.strListNetworkCredentials_Credentials_existing);
		WriteUsage();

		foreach (NetworkCredentialsSettings share in EngineSettings.Instance.NetworkShares)
		{
			WriteFormatted(Resources.strfListNetworkCredentials_Credentials_share, share.Share);
			WriteFormatted(Resources.strfListNetworkCredentials_Credentials_login, share.Login);

			NetWorkShareExt info = new NetWorkShareExt();
			info.Login = share.Login;
			info.Share = share.Share;

			if (_compatibility.IsSpecified())
			{
				WriteOutput(Resources.strListNetworkCredentials_Credentials_test);

				bool isAvailable;

				try
				{
					// TryConnect reports failure as text: null or empty means the share is
					// reachable, and any other text is logged as a warning and marks it
					// unavailable.
					string networkErrror = NetworkShareTester.TryConnect(share.Share, share.Login, share.Password, true, EngineSettings.FileName);

					bool hasError = false == string.IsNullOrEmpty(networkErrror);

					isAvailable = false == hasError;

					if (hasError)
					{
						MessageLog.WriteWarning(networkErrror);
					}
				}
				catch (Exception ex)
				{
					MessageLog.WriteError(ex.Message);
					FlushOutput();
					return;
				}

				WriteMessage(isAvailable ? Resources.strListNetworkCredentials_Credentials_share_is_available : Resources.strListNetworkCredentials_Credentials_share_is_not_available);

				// Available is set only for tested shares. Untested entries keep whatever
				// NetWorkShareExt defaults to.
				info.Available = isAvailable ? StringTable.KP() : StringTable.Ko();

				// Each tested share is disconnected before the next one is tried.
				share.Disconnect();
			}

			// Added whether or not it was tested, so the output has one entry per stored share.
			SharesOutput.Shares.Add(info);

			WriteUsage();
		}

		AddDefaultOptions();
	}

	public new void AddDefaultOptions()
	{
		if (CommandContext.IsStructuredOutput)
		{
			this.SharesOutput.Result = GetResultMessage();
			this.SharesOutput.Errors = ((OutputObjectBase)CommandContext.ErrorOutput).Errors;
			this.SharesOutput.Warnings = ((OutputObjectBase)CommandContext.ErrorOutput).Warnings;

			CommandContext.OutputText = OutputFormatter<NetWorkShareList>.GetString(this.SharesOutput, CommandContext.IsJsonFormat);

			CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);

			CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);

			// Clearing after output keeps entries from this run out of any later serialization.
			this.SharesOutput.Clear();
		}
	}
}
