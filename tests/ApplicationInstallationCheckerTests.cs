/*
 * These xUnit tests run the checker executable as a child process against a fake Mono registry,
 * and each test gets its own random temporary root. AddEntry writes uninstall keys under that
 * root. Run then starts the program with environment variables that point Mono at the same
 * folders, so entries must be written before Run is called. Dispose deletes the whole tree
 * afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Xunit;

// Each test runs the built program with mono, as a user does, on a registry that it writes itself in
// a temporary folder: Mono keeps LocalMachine under MONO_REGISTRY_PATH and CurrentUser under HOME.
public class ApplicationInstallationCheckerTests : IDisposable
{
    private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    /// <summary>
    /// The 32-bit uninstall list, searched as well as the main one.
    /// </summary>
    private const string Uninstall32 = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a separate random folder that
    /// nothing else shares.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public void Dispose()
    {
        // The delete is recursive; the root already exists here because every test creates folders
        // through MakeFolder before this runs.
        Directory.Delete(root, true);
    }

    private string MakeFolder(string name)
    {
        // CreateDirectory returns the existing folder if it is already there, so calling Run
        // several times in one test can reuse "home".
        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    // Writes an uninstall entry as Mono's registry stores it: a folder for each key, named in lower
    // case, and the key's values in its values.xml.
    private void AddEntry(string hive, string path, string displayName, string installLocation = null, string uninstallString = null)
    {
        // This must match Run: CurrentUser sits under HOME, which is root/home, and LocalMachine
        // sits under MONO_REGISTRY_PATH, which is root/registry.
        string store = hive == "CurrentUser" ? Path.Combine(root, "home", ".mono", "registry") : Path.Combine(root, "registry");
        // The key is named after the lowercased display name, so an entry lands in a folder such
        // as registry/LocalMachine/software/…/uninstall/foo studio.
        string keyFolder = Path.Combine(store, hive, path.Replace('\\', '/').ToLowerInvariant(), displayName.ToLowerInvariant());
        Directory.CreateDirectory(keyFolder);
        // A null value writes nothing, so the key lacks that value entirely instead of holding an
        // empty string.
        Func<string, string, string> value = (name, text) =>
            text == null ? "" : $"<value name=\"{name}\" type=\"string\">{SecurityElement.Escape(text)}</value>";
        File.WriteAllText(Path.Combine(keyFolder, "values.xml"), "<values>" + value("DisplayName", displayName)
            + value("InstallLocation", installLocation) + value("UninstallString", uninstallString) + "</values>");
    }

    // Runs the program and returns the last line that it printed and its exit code.
    private Tuple<string, int> Run(params string[] args)
    {
        string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApplicationInstallationChecker.exe");
        // Each argument is wrapped in quotes, so "Foo Studio" reaches the program as one argument
        // rather than two.
        var startInfo = new ProcessStartInfo("mono", string.Join(" ", new[] { program }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            // Shell execute must be off to redirect output and set environment variables.
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
        startInfo.EnvironmentVariables["HOME"] = MakeFolder("home");
        using (Process process = Process.Start(startInfo))
        {
            // All output is read before waiting, so a full pipe cannot stall the child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Last(), process.ExitCode);
        }
    }

    [Fact]
    public void ReportsTheInstallFolderOfAFoundApplicationAndFailsOtherwise()
    {
        string folder = MakeFolder("Foo");
        AddEntry("LocalMachine", Uninstall, "Foo Studio", folder);

        Assert.Equal(Tuple.Create("Installed:" + folder, 0), Run("Foo Studio"));
        Assert.Equal(Tuple.Create("Installed:false", 1), Run("Nothing"));
        // The exit code keeps only its low 8 bits on Unix, so 255 is also how -1 appears.
        Assert.Equal(Tuple.Create("Error: Please provide an application name", 255), Run());
    }

    [Fact]
    public void MatchesAnySearchWordInsideAWordOfTheDisplayNameIgnoringCase()
    {
        AddEntry("LocalMachine", Uninstall, "Acme Photo-Editor", MakeFolder("Acme"));

        // "EDIT" sits inside "Editor", and one matching word suffices even though "zz-qq_yy"
        // matches nothing.
        Assert.Equal(Tuple.Create("Installed:" + Path.Combine(root, "Acme"), 0), Run("zz-qq_yy EDIT"));
    }

    [Fact]
    public void FallsBackToTheUninstallerFolderThenToPathNotFound()
    {
        string folder = MakeFolder("Baz");
        // The install location is a folder that does not exist, so the result has to come from the
        // quoted uninstaller's folder, not from the /log argument after it.
        AddEntry("LocalMachine", Uninstall, "Baz Editor", Path.Combine(root, "Gone"), $"\"{folder}\\uninst.exe\" /log={root}\\baz.log");
        // Neither value yields a folder, yet the exit code stays 0.
        AddEntry("LocalMachine", Uninstall, "Msi Tool", null, "MsiExec.exe /X{12345678-1234-1234-1234-123456789012}");

        Assert.Equal(Tuple.Create("Installed:" + folder, 0), Run("baz"));
        Assert.Equal(Tuple.Create("Installed:Path not found", 0), Run("msi"));
    }

    [Fact]
    public void SearchesLocalMachineBeforeCurrentUserAndBothUninstallLists()
    {
        string machineFolder = MakeFolder("Machine");
        AddEntry("LocalMachine", Uninstall, "Qux Tool", machineFolder);
        AddEntry("CurrentUser", Uninstall, "Qux Tool", MakeFolder("User"));
        AddEntry("CurrentUser", Uninstall, "Solo App", MakeFolder("Solo"));
        AddEntry("LocalMachine", Uninstall32, "Old App", MakeFolder("Old"));

        // Both hives hold "Qux Tool", and the LocalMachine folder is the one reported.
        Assert.Equal(Tuple.Create("Installed:" + machineFolder, 0), Run("qux"));
        Assert.Equal(Tuple.Create("Installed:" + Path.Combine(root, "Solo"), 0), Run("solo"));
        Assert.Equal(Tuple.Create("Installed:" + Path.Combine(root, "Old"), 0), Run("old"));
    }
}
