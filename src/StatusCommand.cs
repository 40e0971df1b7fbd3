/*
 * Writes buffered log events to an archive file and reports where the file went. ParseArguments
 * registers the options, runs base parsing, handles empty arguments and validates through
 * AddDefaultOptions, and only then resolves the output path. With no option, the file gets a
 * timestamped name in the Personal folder. An existing directory gets a timestamped file inside
 * it, and any other value is used with its extension replaced, provided its parent folder exists.
 * Each error is written to MessageLog and followed by FlushOutput before returning.
 */
using App.Resources;
using TorbeRo.Base;
using System;
using System.IO;

public class StatusCommand : CommandBase
{
    private CommandOption _uploadPath;
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(StringTable.StatusAccountAlias(), StringTable.StatusAccountHelp() + Environment.NewLine);
        return CommandWord;
    }

    public void ParseArguments(string[] args)
    {
        OutputWriter help = GetOutputWriter();
        help.SetDescription((StringTable.StatusUsage() + Environment.NewLine + Environment.NewLine + StringTable.StatusUsageDetails() + Environment.NewLine));
        AddHelpOption(StringTable.StatusCommandName());
        _uploadPath = new CommandOption(StringTable.OutputAlias(), StringTable.StatusOutputHelp());
        _uploadPath.GetAliases().Add(StringTable.StatusOutputShortAlias());
        GetOutputWriter().Add(_uploadPath);

        if (!base.ParseArguments(args))
        {
            FlushOutput();
            return;
        }

        // When this reports true the method returns without the FlushOutput call that the other
        // early exits make.
        if (HandleEmptyArguments(args, false))
        {
            return;
        }

        if (!AddDefaultOptions())
        {
            FlushOutput();
            return;
        }

        string path;
        if (_uploadPath.IsSpecified())
        {
            path = _uploadPath.GetValue();
            // This is derived from the raw value before any directory test, so for "out\log.txt"
            // it is "out\log" with the archive extension.
            string archivePath = Path.ChangeExtension(path, StringTable.ArchiveExtension());

            // The check also runs when the value names an existing directory, and the error
            // message quotes the raw value, not archivePath.
            if (File.Exists(archivePath))
            {
                MessageLog.WriteError(StringTable.FileAlreadyExistsError(), new string[] { path });
                FlushOutput();
                return;
            }

            if (Directory.Exists(path))
            {
                DateTime now = DateTime.Now;
                // The separator is replaced inside the formatted timestamp before the archive
                // extension is appended.
                string fileName = now.ToString(StringTable.TimestampFormat()).Replace(StringTable.TimestampSeparator(), StringTable.TimestampSeparatorReplacement()) + StringTable.ArchiveExtension();
                path = Path.Combine(path, fileName);
            }
            else
            {
                // A value that ends in the separator but names no existing directory is reported
                // as a missing directory instead of being used as a file name.
                if (path.EndsWith(StringTable.DirectorySeparator()))
                {
                    MessageLog.WriteError(StringTable.DirectoryNotFoundError(), new string[] { path });
                    FlushOutput();
                    return;
                }

                // The parent folder is never created. A bare file name has an empty directory
                // part and is written in the current folder.
                string directory = Path.GetDirectoryName(path);
                if (directory.Length > 0 && !Directory.Exists(directory))
                {
                    MessageLog.WriteError(StringTable.DirectoryNotFoundError(), new string[] { directory });
                    FlushOutput();
                    return;
                }
                // The written file takes the archive extension in place of whatever extension was
                // typed.
                path = archivePath;
            }
        }
        else
        {
            string fileName = DateTime.Now.ToString(StringTable.TimestampFormat()).Replace(StringTable.TimestampSeparator(), StringTable.TimestampSeparatorReplacement()) + StringTable.ArchiveExtension();
            path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fileName);
        }

        EmailSender sender = new EmailSender();
        // Buffered events are saved at Debug level before SaveToFile writes the archive.
        TordaFenLogger.SaveInMemoryEvents(LoggingLevel.Debug);
        ((IEmailSender)sender).SaveToFile(path, true);
        // GetFullPath resolves a relative value such as "log.txt" against the current directory
        // for display.
        WriteFormatted(StringTable.StatusSavedMessage(), new object[] { Path.GetFullPath(path) });
    }

    /// <summary>
    /// Only validates and has no side effects on the option. It returns true when the option is
    /// absent, and false for a blank value or one that makes Path.GetPathRoot throw.
    /// </summary>
    public bool AddDefaultOptions()
    {
        if (!_uploadPath.IsSpecified())
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(_uploadPath.GetValue()))
        {
            MessageLog.WriteError(StringTable.OutputPathEmptyError(), new string[0]);
            return false;
        }

        try
        {
            // The result is discarded; only whether the call throws matters.
            Path.GetPathRoot(_uploadPath.GetValue());
        }
        catch
        {
            MessageLog.WriteError(StringTable.OutputPathInvalidError(), new string[0]);
            return false;
        }
        return true;
    }
}
