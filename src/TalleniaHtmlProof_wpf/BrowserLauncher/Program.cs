/*
 * Launches a chosen browser on a local file from the command line. Main reads a "-Br" switch
 * followed by CH, IE or FF to pick the browser, and one plain argument naming an existing file.
 * The GetCommand overloads read that browser's open command from HKEY_CLASSES_ROOT and split it
 * into an executable path and argument text. Main then puts the full file path into those
 * arguments and starts the process, and each failure ends the process through Exit with an
 * ExitCode value.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;

namespace BrowserLauncher
{
    class Program
    {
        private const string CommandBrowser = "Br";
        private const string CommandBrowserChrome = "CH";
        private const string CommandBrowserIE = "IE";
        private const string CommandBrowserFirefox = "FF";

        public enum BrowserType
        {
            Unknown = -1,
            Chrome,
            IE,
            Firefox,
        }
        /// <summary>
        /// Exit casts these values to the process exit code, so Success is 0, CommandLineError 1
        /// and BrowserNotFound 2.
        /// </summary>
        private enum ExitCode
        {
            Success,
            CommandLineError,
            BrowserNotFound,
        }

        static void Main(string[] args)
        {
            Console.WriteLine(string.Format(Properties.Resources.FormatProjectInfomation, Application.ProductName, Application.ProductVersion));

            var browserType = BrowserType.Unknown;
            string filePath = null;
            foreach (var arg in args)
            {
                // An argument starting with '-' is a switch; any other argument, including an
                // empty one, is taken as the file.
                if (arg.Length > 0 && arg[0] == '-')
                {
                    var command = arg.Substring(1);
                    // Only switches with the "Br" prefix are read; "-BrFF" gives "BrFF" and then
                    // the parameter "FF", which selects Firefox. Other switches and unknown
                    // parameters change nothing, and a later -Br switch overrides an earlier one.
                    if (command.StartsWith(CommandBrowser, StringComparison.Ordinal))
                    {
                        var commandParam = command.Substring(CommandBrowser.Length);
                        if (commandParam == CommandBrowserChrome)
                        {
                            browserType = BrowserType.Chrome;
                        }
                        else
                            if (commandParam == CommandBrowserIE)
                            {
                                browserType = BrowserType.IE;
                            }
                            else
                                if (commandParam == CommandBrowserFirefox)
                                {
                                    browserType = BrowserType.Firefox;
                                }
                    }
                }
                else
                {
                    // A path that does not exist, or a second file argument, exits with code 1.
                    // Exit ends the process, so the line below is reached only for the first
                    // existing file.
                    if (!File.Exists(arg) || filePath != null)
                    {
                        OutputCommandLineError();
                    }
                    filePath = Path.GetFullPath(arg);
                }
            }

            string browserFilePath = null;
            string browserArguments = string.Empty;
            switch (browserType)
            {
                case BrowserType.Firefox:
                    GetFirefoxCommand(out browserFilePath, out browserArguments);
                    break;

                case BrowserType.Chrome:
                    Console.WriteLine("Chrome が起動中の場合は終了して下さい。");
                    Console.ReadKey(true);

                    GetChromeCommand(out browserFilePath, out browserArguments);
                    // Chrome gets this switch in front of the registry arguments so that the page
                    // it opens can read other local files.
                    browserArguments = "-allow-file-access-from-files " + browserArguments;
                    break;

                case BrowserType.IE:
                    GetIECommand(out browserFilePath, out browserArguments);
                    break;

                // With no recognised browser switch, the run stops here with exit code 1.
                default:
                    OutputCommandLineError();
                    break;
            }

            // A null path means the registry key, its default value or the parsed executable path
            // was missing or empty.
            if (browserFilePath == null)
            {
                Console.WriteLine(Properties.Resources.ErrorBrowserNotFound);
                Exit(ExitCode.BrowserNotFound);
            }

            // A registry "%1" placeholder becomes the format slot {0}. Without one, a quoted slot
            // is appended so the file path reaches the browser as its last argument.
            if (browserArguments.Contains("%1"))
            {
                browserArguments = browserArguments.Replace("%1", "{0}");
            }
            else
            {
                browserArguments += " \"{0}\"";
            }

            Process.Start(browserFilePath, string.Format(browserArguments, filePath));
        }

        private static void OutputCommandLineError()
        {
            Console.WriteLine(Properties.Resources.ErrorCommandLine);
            Exit(ExitCode.CommandLineError);
        }
        /// <summary>
        /// Environment.Exit ends the process, so callers never continue past this call.
        /// </summary>
        private static void Exit(ExitCode exitCode)
        {
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Reads the default value of the key and splits it. For "\"C:\Program Files\B\b.exe\" -url
        /// %1" the leading quote is dropped and the split falls at the closing quote, so the path
        /// is C:\Program Files\B\b.exe and the arguments are " -url %1". An unquoted value splits
        /// at its first space. A missing key or an empty value or path leaves filePath null.
        /// </summary>
        private static void GetCommand(RegistryKey rootKey, string subKeyName, out string filePath, out string arguments)
        {
            filePath = null;
            arguments = string.Empty;

            var subKey = rootKey.OpenSubKey(subKeyName);
            if (subKey == null)
            {
                return;
            }

            filePath = subKey.GetValue(null) as string;
            if (filePath == null || filePath.Length == 0)
            {
                filePath = null;
                return;
            }

            int spaceIndex;
            if (filePath[0] == '"')
            {
                filePath = filePath.Substring(1);
                spaceIndex = filePath.IndexOf('"');
            }
            else
            {
                spaceIndex = filePath.IndexOf(' ');
            }
            if (spaceIndex < 0)
            {
                spaceIndex = filePath.Length;
            }

            arguments = spaceIndex < filePath.Length ? filePath.Substring(spaceIndex + 1) : string.Empty;
            filePath = filePath.Substring(0, spaceIndex);
            if (filePath == string.Empty)
            {
                filePath = null;
            }
        }
        /// <summary>
        /// Picks the subkey to read: an exact name match wins at once. Otherwise the first name
        /// that starts with appKeyName is used, and appKeyName itself is used if no name matches.
        /// </summary>
        private static void GetCommand(RegistryKey rootKey, string appKeyName, string subKeyName, out string filePath, out string arguments)
        {
            var keyNames = rootKey.GetSubKeyNames();
            var appKeyName_Version = appKeyName;
            foreach (var keyName in keyNames)
            {
                if (keyName == appKeyName)
                {
                    appKeyName_Version = keyName;
                    break;
                }
                if (keyName.IndexOf(appKeyName) == 0 && appKeyName_Version == appKeyName)
                {
                    appKeyName_Version = keyName;
                }
            }

            GetCommand(rootKey, appKeyName_Version + "\\" + subKeyName, out filePath, out arguments);
        }

        private static void GetFirefoxCommand(out string filePath, out string arguments)
        {
            GetCommand(Registry.ClassesRoot, @"FirefoxHTML\shell\open\command", out filePath, out arguments);
        }
        private static void GetChromeCommand(out string filePath, out string arguments)
        {
            GetCommand(Registry.ClassesRoot, @"ChromeHTML", @"shell\open\command", out filePath, out arguments);
        }
        private static void GetIECommand(out string filePath, out string arguments)
        {
            GetCommand(Registry.ClassesRoot, @"Applications\iexplore.exe\shell\open\command", out filePath, out arguments);
        }
    }
}
