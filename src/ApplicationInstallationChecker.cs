/*
 * Reports whether an application named on the command line has an entry in the Windows uninstall
 * registry lists, and where it is installed. Main passes the first argument to
 * CheckApplicationInstalled, which tries each hive and uninstall path in turn until
 * CheckRegistryForApplication finds an entry whose DisplayName matches through IsPartialMatch.
 * DetermineInstallPath then picks that entry's folder. Every entry read along the way is echoed to
 * standard output before the final "Installed:" line. The exit code is 0 when found, 1 when not
 * found and -1 when no name is given.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

class ApplicationInstallationChecker
{
    private class ApplicationInfo
    {
        public bool IsInstalled { get; set; }
        public string InstallPath { get; set; }
        public string DisplayName { set; private get; }
    }

    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("Error: Please provide an application name");
            return -1;
        }

        // Only the first argument is searched and any others are ignored, so a multi-word name
        // must arrive as one quoted argument.
        ApplicationInfo appInfo = CheckApplicationInstalled(args[0]);
        if (appInfo.IsInstalled)
        {
            Console.WriteLine("Installed:" + appInfo.InstallPath);
            return 0;
        }
        else
        {
            Console.WriteLine("Installed:false");
            return 1;
        }
    }

    private static ApplicationInfo CheckApplicationInstalled(string applicationName)
    {
        try
        {
            // Registry paths to check
            string[] registryPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            // The first hit wins, so LocalMachine is preferred over CurrentUser, and within a hive
            // the 64-bit list is preferred over the WOW6432Node list.
            foreach (var hive in new[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                foreach (var path in registryPaths)
                {
                    ApplicationInfo result = CheckRegistryForApplication(hive, path, applicationName);
                    if (result.IsInstalled)
                    {
                        return result;
                    }
                }
            }

            return new ApplicationInfo { IsInstalled = false };
        }
        catch (Exception ex)
        {
            // The message goes to standard error, and the not-installed result makes Main print
            // "Installed:false" and return 1.
            Console.Error.WriteLine($"Error checking application: {ex.Message}");
            return new ApplicationInfo { IsInstalled = false };
        }
    }

    private static ApplicationInfo CheckRegistryForApplication(RegistryHive hive, string basePath, string applicationName)
    {
        try
        {
            // The 64-bit view is asked for explicitly so that the WOW6432Node path is read as
            // written, whatever the bitness of the running process.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey uninstallKey = baseKey.OpenSubKey(basePath))
            {
                // OpenSubKey gives null when the path does not exist in this hive, which counts as
                // not installed rather than as an error.
                if (uninstallKey == null)
                    return new ApplicationInfo { IsInstalled = false };

                foreach (string subKeyName in uninstallKey.GetSubKeyNames())
                {
                    // An entry that can't be read, or that is gone since the list was taken, is
                    // passed over so that the rest of the list is still searched.
                    try
                    {
                        using (RegistryKey appKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // The "as string" casts turn a missing value, or one stored as a
                            // non-string type, into null instead of throwing.
                            string displayName = appKey.GetValue("DisplayName") as string;
                            string installLocation = appKey.GetValue("InstallLocation") as string;
                            string uninstallString = appKey.GetValue("UninstallString") as string;
                            Console.WriteLine($"displayName: {displayName}");
                            Console.WriteLine($"installLocation: {installLocation}");
                            Console.WriteLine($"uninstallString: {uninstallString}");
                            // The first matching entry in GetSubKeyNames order is returned, and
                            // later entries are not examined.
                            if (!string.IsNullOrEmpty(displayName) && IsPartialMatch(displayName, applicationName))
                            {
                                string installPath = DetermineInstallPath(installLocation, uninstallString);

                                return new ApplicationInfo
                                {
                                    IsInstalled = true,
                                    DisplayName = displayName,
                                    InstallPath = installPath ?? "Path not found"
                                };
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return new ApplicationInfo { IsInstalled = false };
        }
        catch
        {
            // Any other registry failure, such as denied access to the uninstall list itself, makes
            // this whole path count as not installed rather than ending the search.
            return new ApplicationInfo { IsInstalled = false };
        }
    }

    private static string DetermineInstallPath(string installLocation, string uninstallString)
    {
        // A recorded location that no longer exists on disk falls through to the uninstall string.
        if (!string.IsNullOrEmpty(installLocation) && Directory.Exists(installLocation))
        {
            Console.WriteLine($"installLocation path----: {installLocation}");

            return installLocation;
        }

        if (!string.IsNullOrEmpty(uninstallString))
        {
            // A quoted uninstaller path ends at its closing quote, so the arguments after it are
            // left out. The folder is then cut at the last backslash of what remains.
            string cleanPath = uninstallString.StartsWith("\"") ? uninstallString.Split('"')[1] : uninstallString.Trim('\"');
            int lastBackslash = cleanPath.LastIndexOf('\\');
            // A value above zero skips both a string with no backslash (-1) and one whose only
            // backslash comes first, which would give an empty folder.
            if (lastBackslash > 0)
            {
                string extractedPath = cleanPath.Substring(0, lastBackslash);
                Console.WriteLine($"Manually Extracted Path: {extractedPath}");
                if (Directory.Exists(extractedPath))
                {
                    return extractedPath;
                }
            }
        }

        // The caller turns null into "Path not found", so the application still counts as
        // installed.
        return null;
    }

    /// <summary>
    /// Returns true when any search word occurs, ignoring case, inside any word of the name; for
    /// example, "note" matches "Notepad++ 8" through the word "Notepad++".
    /// </summary>
    private static bool IsPartialMatch(string fullName, string searchTerm)
    {
        // Split both strings into words
        string[] fullNameWords = fullName.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);
        // A search term made only of separators gives no words, so Any returns false and nothing
        // matches.
        string[] searchWords = searchTerm.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries);

        // Check if any search word is contained in any word of the full name
        return searchWords.Any(searchWord =>
            fullNameWords.Any(nameWord => nameWord.IndexOf(searchWord, StringComparison.OrdinalIgnoreCase) >= 0)
        );
    }
}
