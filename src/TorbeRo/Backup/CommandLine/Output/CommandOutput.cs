/*
 * Writes structured command output to the console. ToOutputContentType prints a JSON or XML
 * content-type line, and ToOutput prints the body. WriteRestoreSummary calls them in that order.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;

namespace TorbeRo.Backup.CommandLine.Output
{
    [Obfuscation(Feature = "renaming", ApplyToMembers = false, Exclude = false)]
    public static class CommandOutput
    {
        const string JsonContentTypeLine = "Content-Type: application/json; charset=UTF-8";
        const string XmlContentTypeLine = "Content-Type: application/xml; charset=UTF-8";
        const string Return = "\r\n";

        public static void ToOutputContentType(bool json, OutputType output)
        {
            // The string already ends in CRLF, and Console.WriteLine adds its own line terminator.
            // So the header "Content-Type: application/json; charset=UTF-8" is followed by an
            // empty line, and ToOutput behaves the same way.
            string data = (json ? JsonContentTypeLine : XmlContentTypeLine) + Return;
            switch (output)
            {
                case OutputType.StdOut: ToStdOutput(data); break;
                case OutputType.Pipe: ToStdOutput(data); break;
                // Any OutputType other than StdOut or Pipe writes nothing.
                default: break;
            }
        }

        public static void ToOutput(string data, bool json, OutputType output)
        {
            string data_ = data + Return;
            switch (output)
            {
                case OutputType.StdOut: ToStdOutput(data_); break;
                case OutputType.Pipe: ToStdOutput(data_); break;
                default: break;
            }
        }

        public static void ToStdOutput(string output)
        {
            Console.WriteLine(output);
        }
    }
}
