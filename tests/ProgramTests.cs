/*
 * Runs BrowserLauncher.exe under mono as a child process and checks its exit code and whole
 * standard output as one tuple. Each test passes Run a registry directory: an empty temporary one
 * means no browser is registered, while "stubs/registry" registers browsers that echo their
 * arguments as "browser: " lines. Every expected output starts with the banner.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace BrowserLauncher.Tests;

// Starts the built BrowserLauncher.exe under mono from the project root, as a user does.
public class ProgramTests
{
    private const string Banner = "BrowserLauncher バージョン 1.0.0\n";
    private const string ErrorCommandLine = "コマンドラインが正しくありません。\n使い方: BrowserLauncher -BrCH|-BrIE|-BrFF ファイル\n";
    private const string ErrorBrowserNotFound = "指定されたブラウザがインストールされていません。\n";
    private const string CloseChrome = "Chrome が起動中の場合は終了して下さい。\n";

    /// <summary>
    /// Four directories up from the test assembly's directory; mono runs here, so relative paths
    /// resolve against it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private static readonly string Exe = Path.Combine(Root, "src/TalleniaHtmlProof_wpf/BrowserLauncher/bin/Debug/net48/BrowserLauncher.exe");

    private static (int ExitCode, string Output) Run(string registry, params string[] args)
    {
        var start = new ProcessStartInfo("mono")
        {
            WorkingDirectory = Root,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        start.Environment["MONO_REGISTRY_PATH"] = registry;
        // Makes mono write UTF-8, matching StandardOutputEncoding, so the Japanese messages
        // compare exactly.
        start.Environment["LANG"] = "C.UTF-8";
        using var process = Process.Start(start)!;
        // Gives any console read one character and then end of input, so the child cannot block
        // waiting for the test.
        process.StandardInput.Write(' ');
        process.StandardInput.Close();
        // Reading to the end before WaitForExit keeps a full output pipe from deadlocking both
        // processes.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private static string EmptyRegistry() => Directory.CreateTempSubdirectory().FullName;

    private static string HtmlFile()
    {
        // The space in the name checks that the path reaches the program as a single argument.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "proof page.html");
        File.WriteAllText(path, "<p>proof</p>");
        return path;
    }

    [Fact]
    public void BadCommandLineExits1WithUsage()
    {
        var file = HtmlFile();
        // No arguments, an unknown option, a missing file and an extra argument must each give
        // exit code 1 with the usage text.
        string[][] cases =
        {
            new string[0],
            new[] { "-BrXX", file },
            new[] { "-BrFF", file + ".missing" },
            new[] { "-BrFF", file, file },
        };
        foreach (var args in cases)
        {
            Assert.Equal((1, Banner + ErrorCommandLine), Run(EmptyRegistry(), args));
        }
    }

    [Fact]
    public void UnregisteredBrowserExits2()
    {
        var file = HtmlFile();
        Assert.Equal((2, Banner + ErrorBrowserNotFound), Run(EmptyRegistry(), "-BrFF", file));
        // For -BrCH, the notice to close Chrome is printed before the lookup fails.
        Assert.Equal((2, Banner + CloseChrome + ErrorBrowserNotFound), Run(EmptyRegistry(), "-BrCH", file));
    }

    [Theory]
    [InlineData("-BrFF", "browser: -osint\nbrowser: -url\n")]
    [InlineData("-BrCH", CloseChrome + "browser: -allow-file-access-from-files\nbrowser: --\n")]
    [InlineData("-BrIE", "")]
    public void RegisteredBrowserOpensFullPath(string option, string expected)
    {
        var file = HtmlFile();
        var relative = Path.GetRelativePath(Root, file);
        // A relative path goes in, but the browser is expected to receive the absolute path.
        Assert.Equal((0, Banner + expected + "browser: " + file + "\n"), Run("stubs/registry", option, relative));
    }
}
