/*
 * Lists the contents of a remote backup store for a named account. InitializeCommand registers the
 * options. OnExecute then resolves the account and works on a cloned connection whose path may be
 * overridden, and opens a BackupSession on it. It checks the connection and connects a network
 * share when one is needed. After that it either lists public folders, when an access key is
 * given, or the requested files and folders. Text goes out through Write calls, and in structured
 * mode the same results are gathered in ListOutput, which AddDefaultOptions serialises and clears.
 * The connected field tells DisconnectIfNeeded whether to drop shares on each exit after the share
 * step.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using App.Resources;
using TorbeRo.Backup.CommandLine.Output;
using TorbeRo.Backup.Engine;
using TorbeRo.Backup.Engine.Cloud.Connection;
using TorbeRo.Client.Options;

/// <summary>
/// Lists files, folders, versions or public folders of the selected account's storage. In
/// structured output mode it also fills ListOutput.
/// </summary>
public class BackupListCommand : CommandBase {
	/// <summary>
	/// Set to true once a share has been resolved in OnExecute. Every exit after that point passes
	/// it to DisconnectIfNeeded.
	/// </summary>
	private bool connected = false;
	private CommandOption m_objectsArg;
	private CommandOption m_foldersArg;
	private CommandOption m_accessKeyArg;
	private CommandOption m_remotePathArg;
	private CommandOption m_browseShare;
	private CommandOption m_browseSharePassword;

	#region CommandBase abstract overridings

	/// <summary>
	/// Stores the new option in CommandWord as well as returning it.
	/// </summary>
	public CommandOption CreateCommandWord() {
		CommandWord = new CommandOption(StringTable.GetListArgKey(), StringTable.GetListDescription());
		return CommandWord;
	}

	protected override void InitializeCommand() {
		PlanFactory factory = new PlanFactory();
		// The account name option comes from a Verify plan template. OnExecute resolves its value
		// with FindAccountByName.
		AccountNameOption = factory.GetPlanTemplate(PlanFactory.PlanKind.Verify);
		base.GetOutputWriter().Add(AccountNameOption);

		// Each option gets a key, a description and one alias, and is added to the output writer
		// so the parser can find it.
		m_objectsArg = new CommandOption(StringTable.CachedString397(), StringTable.CachedString398());
		m_objectsArg.GetAliases().Add(StringTable.CachedString580());
		base.GetOutputWriter().Add(m_objectsArg);

		m_foldersArg = new CommandOption(StringTable.GetFilterArgKey(), StringTable.CachedString399());
		m_foldersArg.GetAliases().Add(StringTable.CachedString581());
		base.GetOutputWriter().Add(m_foldersArg);

		m_accessKeyArg = new CommandOption(StringTable.CachedString410(), StringTable.GetPublicUrlDescription());
		m_accessKeyArg.GetAliases().Add(StringTable.GetPublicUrlValue());
		base.GetOutputWriter().Add(m_accessKeyArg);

		m_remotePathArg = new CommandOption(StringTable.GetRemotePathArgKey(), StringTable.GetRemotePathDescription());
		m_remotePathArg.GetAliases().Add(StringTable.GetRemotePathValue());
		base.GetOutputWriter().Add(m_remotePathArg);

		m_browseShare = new CommandOption(StringTable.GetShareLoginArgKey(), StringTable.GetShareLoginDescription());
		m_browseShare.GetAliases().Add(StringTable.CachedString510());
		// The share login and password options are hidden, and the password option is also marked
		// as masked.
		m_browseShare.SetVisible(false);
		base.GetOutputWriter().Add(m_browseShare);

		m_browseSharePassword = new CommandOption(StringTable.GetSharePasswordArgKey(), StringTable.GetSharePasswordDescription());
		m_browseSharePassword.GetAliases().Add(StringTable.GetSharePasswordValue());
		m_browseSharePassword.SetVisible(false);
		m_browseSharePassword.SetMasked(true);
		base.GetOutputWriter().Add(m_browseSharePassword);

		// base.AddDefaultOptions calls the base class version, not the AddDefaultOptions declared
		// below. base.InitializeCommand runs only after all options are registered.
		base.AddDefaultOptions();
		base.InitializeCommand();
	}

	protected override string GetCommandName() {
		return StringTable.GetListCommandName();
	}

	protected override void OnExecute() {
		// The proxy is applied before any remote call is made.
		EngineSettings.Instance.Proxer.ApplyProxy();

		TargetAccount = FindAccountByName(AccountNameOption);

		// With no matching account, pending output is flushed and no session is opened.
		if (TargetAccount == null) {
			FlushOutput();
			return;
		}

		// The account name and ID are recorded first, so they appear in structured output even if
		// a later step fails.
		ListOutput.Account.Name = TargetAccount.DisplayName;
		ListOutput.Account.ID = TargetAccount.ID;

		// BackupPath is only ever changed on the value returned by Clone, never on TargetAccount.
		BaseConnection connection = TargetAccount.Clone();
		bool isRestoreOnly = true;

		// isRestoreOnly becomes false only for a remote path that differs from both the default
		// text and the current BackupPath. A path equal to connection.BackupPath leaves both the
		// flag and the path unchanged.
		if (m_remotePathArg.IsSpecified() && m_remotePathArg.GetValue() != StringTable.GetDefaultText() && m_remotePathArg.GetValue() != connection.BackupPath) {
			connection.BackupPath = m_remotePathArg.GetValue();
			isRestoreOnly = false;
		}

		BackupSession fileManager = new BackupSession(connection, isRestoreOnly, false);

		try {
			// Only an exception aborts the run. If IsValid returns false, no message is written
			// and execution continues.
			if (fileManager.GetConnection().IsValid()) {
				ListOutput.Account.Connection = StringTable.GetConnectionAvailableText();
				WriteMessage(StringTable.GetConnectionSuccessLabel());
			}
		} catch (Exception ex) {
			MessageLog.WriteError(StringTable.GetConnectionErrorLabel(), new[] { ex.Message });
			FlushOutput();
			return;
		}

		// The share step runs whenever the remote path option is present, even with the default
		// value, or when the account or session connection is restore-only.
		if (m_remotePathArg.IsSpecified() || TargetAccount.IsRestoreOnly || fileManager.GetConnection().IsRestoreOnly)  {
			var bucket = ShareResolver.GetNetworkShare(fileManager.GetConnection());
			connected = true;

			if (m_browseShare.IsSpecified()) {
				// Without the password option, the default text is used as the password. The
				// credentials are added before FindShareAndConnect is called for the same share.
				var password = m_browseSharePassword.IsSpecified() ? m_browseSharePassword.GetValue() : StringTable.GetDefaultText();

				NetworkCredentialsSettings credSettings = new NetworkCredentialsSettings {
					Share = bucket,
					Login = m_browseShare.GetValue(),
					Password = password
				};

				EngineSettings.Instance.NetworkShares.Add(credSettings);
			}

			EngineSettings.Instance.FindShareAndConnect(bucket);
		}

		// This branch returns once it finishes, so the objects and folders options are ignored
		// whenever an access key is given.
		if (m_accessKeyArg.IsSpecified()) {
			FolderItem[] files = null;

			try {
				var client = fileManager.GetPublicFolder();
				files = client.GetFolders();
			} catch (Exception ex) {
				Log.ErrorFormat(StringTable.GetPublicUrlErrorMessage(), ex);
				MessageLog.WriteError(StringTable.GetPublicUrlErrorMessage(), new[] { ex.Message });
				FlushOutput();
				DisconnectIfNeeded(connected);
				return;
			}

			// A null folder list is reported with its own error, separate from the exception path
			// above.
			if (files == null) {
				Log.ErrorFormat(StringTable.GetUrlErrorLabel(), new object[0]);
				MessageLog.WriteError(StringTable.GetUrlErrorLabel(), new string[0]);
				FlushOutput();
				DisconnectIfNeeded(connected);
				return;
			}

			WriteMessage(StringTable.GetPublicUrlHeader());
			// A single DirectoryInfo is appended here. The loop and the count below fill whichever
			// entry is last in Directories.
			if (CommandContext.IsStructuredOutput) {
				ListOutput.Directories.Add(new DirectoryInfo());
			}

			var count = 0;
			foreach (var f in files) {
				// Paths starting with S3FolderPrefix are skipped and not counted. For example,
				// five folders of which two carry the prefix give a count of 3.
				if (f.GetPath().StartsWith(EngineSettings.S3FolderPrefix)) {
					continue;
				}

				count++;
				if (CommandContext.IsStructuredOutput) {
					ListOutput.Directories[ListOutput.Directories.Count - 1].Folders.Add(new FolderInfo(f.GetPath()));
				}
				WriteFormatted(StringTable.GetObjectPathFormat(), new object[] { StringTable.GetPublicUrlLabel(), f.GetPath() });
			}

			if (CommandContext.IsStructuredOutput) {
				ListOutput.Directories[ListOutput.Directories.Count - 1].Info = StringTable.GetFoldersCountLabel() + count;
			}

			// This calls the class's own AddDefaultOptions, which serialises ListOutput and then
			// clears it.
			AddDefaultOptions();
			DisconnectIfNeeded(connected);
			return;
		}

		// Holds the files and folders that were found, in option order: all requested objects
		// first, then all requested folders.
		var commonPrefixes = new List<DeletableItem>();

		if (m_objectsArg.IsSpecified()) {
			foreach (string m in m_objectsArg.GetValues()) {
				// A missing file produces a warning and, in structured mode, a FileVersionInfo
				// with the not-found label. It is not added to commonPrefixes.
				var remoteFile = fileManager.GetFile(m);

				if (remoteFile != null) {
					commonPrefixes.Add(remoteFile);
				} else {
					if (CommandContext.IsStructuredOutput) {
						ListOutput.FileVersions.Add(new FileVersionInfo(m, StringTable.GetNotFoundLabel()));
					}
					MessageLog.WriteWarning(StringTable.GetFileNotFoundMessage(), new[] { m });
				}
			}
		}


		if (m_foldersArg.IsSpecified()) {
			foreach (string m in m_foldersArg.GetValues()) {
				var remoteFile = fileManager.GetFolder(m);

				if (remoteFile != null) {
					commonPrefixes.Add(remoteFile);
				} else {
					if (CommandContext.IsStructuredOutput) {
						ListOutput.Directories.Add(new DirectoryInfo(m, StringTable.GetNotFoundLabel()));
					}
					MessageLog.WriteWarning(StringTable.GetFolderNotFoundMessage(), new[] { m });
				}
			}
		}

		foreach (var commonPrefix in commonPrefixes) {
			// Each item is checked as a FolderItem and then, independently, as a FileItem further
			// down.
			var dir = commonPrefix as FolderItem;

			if (dir != null) {
				var folder = dir;
				// A folder with no files and no subfolders gets the empty label instead of a
				// listing.
				if (folder.GetFiles().Length + folder.GetFolders().Length == 0) {
					if (CommandContext.IsStructuredOutput) {
						ListOutput.Directories.Add(new DirectoryInfo(folder.GetPath(), StringTable.GetEmptyLabel()));
					}
					WriteFormatted(StringTable.GetEmptyFolderMessage(), new object[] { folder.GetPath() });
				} else {

					if (CommandContext.IsStructuredOutput) {
						ListOutput.Directories.Add(new DirectoryInfo(folder.GetPath(), null));
					}
					WriteFormatted(StringTable.GetFolderContentMessage(), new object[] { folder.GetPath() });

					// Info is first set to the folder count, and the file count is appended at the
					// end with +=. For example, 2 subfolders and 3 files give the folders label
					// plus "2", followed by the files label plus "3".
					int count = 0;
					foreach (var subFolder in dir.GetFolders()) {
						count++;
						if (CommandContext.IsStructuredOutput) {
							ListOutput.Directories[ListOutput.Directories.Count - 1].Folders.Add(new FolderInfo(subFolder.GetName()));
						}
						WriteFormatted(StringTable.GetObjectPathFormat(), new object[] { StringTable.GetSubFolderLabel(), subFolder.GetName() });
					}
					if (CommandContext.IsStructuredOutput) {
						ListOutput.Directories[ListOutput.Directories.Count - 1].Info = StringTable.GetFoldersCountLabel() + count;
					}

					int countFiles = 0;
					foreach (var folderFile in dir.GetFiles()) {
						countFiles++;
						// GetLatestVersion may return null. In that case the FileInfo carries only
						// the name, and DumpFileInfo prints an empty date, size and info.
						var remoteFile = folderFile.GetLatestVersion();

						if (CommandContext.IsStructuredOutput) {
							ListOutput.Directories[ListOutput.Directories.Count - 1].Files.Add(remoteFile == null ? new FileInfo(folderFile.GetName()) : new FileInfo(remoteFile.ModifyDateUTC, remoteFile.CompressedSize, remoteFile.GetName(), remoteFile.IsCompressed, remoteFile.IsEncrypted));
						}

						DumpFileInfo(folderFile.GetName(), remoteFile);
					}

					if (CommandContext.IsStructuredOutput) {
						ListOutput.Directories[ListOutput.Directories.Count - 1].Info += StringTable.GetFilesCountLabel() + countFiles;
					}
				}
			}

			var file = commonPrefix as FileItem;
			if (file != null) {
				WriteFormatted(StringTable.GetFileTitleFormat(), new object[] { file.GetPath() });

				// A file with no versions is written to the output and also logged as an error
				// through MessageLog.
				if (file.GetVersions().Count > 0) {

					if (CommandContext.IsStructuredOutput) {
						ListOutput.FileVersions.Add(new FileVersionInfo(file.GetPath(), null));
					}
					int count = 0;
					foreach (var version in file.GetVersions()) {
						count++;
						if (CommandContext.IsStructuredOutput) {
							ListOutput.FileVersions[ListOutput.FileVersions.Count - 1].Versions.Add(new VersionInfo(version.ModifyDateUTC, version.CompressedSize, version.IsCompressed, version.IsEncrypted));
						}
						DumpFileInfo(version.GetName(), version);
					}
					if (CommandContext.IsStructuredOutput) {
						ListOutput.FileVersions[ListOutput.FileVersions.Count - 1].Info = StringTable.GetVersionsCountLabel() + count;
					}
				} else {

					if (CommandContext.IsStructuredOutput) {
						ListOutput.FileVersions.Add(new FileVersionInfo(file.GetPath(), StringTable.GetNoVersionsLabel()));
					}
					WriteFormatted(StringTable.GetNoVersionsMessage(), new object[] { file.GetPath() });
					MessageLog.WriteError(StringTable.GetNoVersionsMessage(), new[] { file.GetPath() });
				}
			}
		}

		AddDefaultOptions();
		DisconnectIfNeeded(connected);
	}

	#endregion

	/// <summary>
	/// DisconnectAllShares is called only when isNeeded is true.
	/// </summary>
	private void DisconnectIfNeeded(bool isNeeded)
	{
		if (isNeeded)
		{
			EngineSettings.Instance.DisconnectAllShares();
		}
	}

	private void DumpFileInfo(string name, BackupVersion remoteFile) {
		string modifyDateString = String.Empty, sizeString = String.Empty, fileInfo = String.Empty;
		if (remoteFile != null) {
			// GetModifyDate is passed twice, so the date format can use the value in two
			// placeholders.
			modifyDateString = String.Format(StringTable.GetFileDateFormat(), remoteFile.GetModifyDate(), remoteFile.GetModifyDate());
			long size = remoteFile.CompressedSize;
			// The size shown is CompressedSize, written as a plain integer.
			sizeString = size.ToString();

			// If either flag is null, the text is "no information". Both true gives the combined
			// text and exactly one true gives that flag's text. Both false leaves the field empty.
			if (remoteFile.IsCompressed != null && remoteFile.IsEncrypted != null) {
				if (remoteFile.IsCompressed == true && remoteFile.IsEncrypted == true) {
					fileInfo = StringTable.GetEncryptedAndCompressedText();
				} else if (remoteFile.IsCompressed == true) {
					fileInfo = StringTable.GetCompressedText();
				} else if (remoteFile.IsEncrypted == true) {
					fileInfo = StringTable.GetEncryptedText();
				}
			} else {
				fileInfo = StringTable.GetNoInformationText();
			}
		}

		// With a null version, only the name is filled in and the other three columns are empty
		// strings.
		WriteFormatted(StringTable.GetListRowFormat(), new object[] { modifyDateString, sizeString, name, fileInfo });
	}

	/// <summary>
	/// Only with structured output: serialises the result, errors and warnings to stdout. It then clears
	/// ListOutput so the next run starts empty.
	/// </summary>
	public void AddDefaultOptions() {
		if (CommandContext.IsStructuredOutput) {
			ListOutput.Result = GetResultMessage();
			ListOutput.Errors = CommandContext.ErrorOutput.Errors;
			ListOutput.Warnings = CommandContext.ErrorOutput.Warnings;
			CommandContext.OutputText = OutputFormatter<ListInfo>.GetString(ListOutput, CommandContext.IsJsonFormat);
			CommandOutput.ToOutputContentType(CommandContext.IsJsonFormat, OutputType.StdOut);
			CommandOutput.ToOutput(CommandContext.OutputText, CommandContext.IsJsonFormat, OutputType.StdOut);
			ListOutput.Clear();
		}
	}

	/// <summary>
	/// Filled during OnExecute and emptied by AddDefaultOptions after it has been serialised.
	/// </summary>
	public ListInfo ListOutput = new ListInfo();
}
