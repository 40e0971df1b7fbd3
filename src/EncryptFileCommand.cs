/*
 * Takes a file whose encrypted data follows an embedded header, writes that data unchanged to the
 * output path and writes a separate header file beside it. OnExecute reads the signed header and
 * accepts only version 1. It then reads the IV, copies the rest of the stream with CopyToFile, and
 * builds the header text from the key data, algorithm, key size, IV, salt and block size.
 */
using System;
using System.IO;
using System.Security.Cryptography;

using App.Resources;

using TorbeRo.Base.Encryption;
using TorbeRo.Client.Chunks;

/// <summary>
/// Splits an encrypted file into its data and a separate header file
/// </summary>
public class EncryptFileCommand : CommandBase
{
    CommandOption inputFileArg;
    CommandOption outputFileArg;

    /// <returns></returns>
    public CommandOption CreateCommandWord()
    {
        CommandWord = new CommandOption(Localization.StringTable.EncryptFileCommandName(), Environment.NewLine);
        return CommandWord;
    }

    /// <summary>
    /// initialize command line parameters
    /// </summary>
    protected override void InitializeCommand()
    {
        inputFileArg = new CommandOption(Localization.StringTable.CachedString397(), Localization.StringTable.InputFileDescription());
        base.GetOutputWriter().Add(inputFileArg);

        outputFileArg = new CommandOption(Localization.StringTable.TargetOptionName(), Localization.StringTable.OutputFileDescription());
        base.GetOutputWriter().Add(outputFileArg);

        base.InitializeCommand();
    }

    /// <summary>
    /// Command name
    /// </summary>
    protected override string GetCommandName()
    {
        return string.Empty;
    }

    /// <summary>
    /// Read the header of the input file, copy the data and write the header next to it
    /// </summary>
    protected override void OnExecute()
    {
        using (Stream input = File.OpenRead(inputFileArg.Value))
        {
            byte[] headerBytes;
            EncryptedHeader header = EncryptedHeader.Read(input, Localization.StringTable.HeaderSignature(), out headerBytes);
            if (header == null)
            {
                // A null header means the signature check failed, so nothing is written.
                throw new Exception(Localization.StringTable.InvalidHeaderMessage());
            }

            HeaderReader reader = null;
            if (header.Version == 1)
            {
                reader = HeaderReader.Read(input, header);
            }
            else
            {
                throw new Exception(string.Format(Localization.StringTable.UnsupportedVersionFormat(), header.Version));
            }

            // The cipher instance only supplies the IV length, so exactly that many IV bytes are
            // consumed before copying.
            SymmetricAlgorithm algorithm = CipherFactory.Create(reader.Algorithm, CipherMode.CBC, PaddingMode.PKCS7);
            byte[] iv = new byte[algorithm.IV.Length];
            JsonReader.ReadFully(input, iv, 0, iv.Length);

            // Copying starts at the current stream position, so the output holds only the bytes
            // after the header and IV, still encrypted.
            CopyToFile(input, outputFileArg.Value);

            var settings = new EncryptionSettings();
            settings.Algorithm = reader.Algorithm;
            settings.KeySize = (int)reader.KeySize;

            string headerText = ChunkManifest.CreateHeaderString(reader.KeyData, settings, iv, reader.Salt, 0L, (int)reader.BlockSize);
            // The header file is named from the output path plus a fixed extension.
            string headerPath = outputFileArg.Value + Localization.StringTable.HeaderFileExtension();
            File.WriteAllText(headerPath, headerText);
        }
    }

    private void CopyToFile(Stream source, string path)
    {
        // FileMode.Create replaces any existing file at the path.
        using (var target = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            source.CopyTo(target);
        }
    }
}
