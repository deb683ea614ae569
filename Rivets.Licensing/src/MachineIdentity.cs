/*
 * Derives the id that licenses are bound to. It reads an operating-system identifier (a Windows
 * registry value, the macOS platform UUID via ioreg, or the machine-id file) and hashes it with a
 * fixed prefix. When none is found or reading fails, a random install id saved in the storage
 * folder is used instead. If that file cannot be used, the computer name is hashed. Base64Url
 * decodes the two token parts that LicenseClient.Verify splits apart.
 */
using Microsoft.Win32;

namespace Rivets.Licensing;

/// <summary>A stable fingerprint of this computer for machine-locked licenses.</summary>
public static class MachineIdentity
{
    /// <summary>
    /// Useful on Windows, macOS, and Linux, and nothing here identifies the person using the
    /// machine. The raw machine id is hashed before it is returned.
    /// </summary>
    public static string Get(string storageFolder)
    {
        string? source = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Registry.GetValue returns null when the key or value is missing, which leads to
                // the fallback below.
                source = Registry.GetValue(
                              @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                              "MachineGuid", null) as string;
            }
            else if (OperatingSystem.IsMacOS())
            {
                source = MacPlatformUuid();
            }
            else if (File.Exists("/etc/machine-id"))
            {
                // This branch covers every platform other than Windows and macOS. Without the
                // file, source stays null.
                source = File.ReadAllText("/etc/machine-id").Trim();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                      or System.Security.SecurityException or InvalidOperationException
                                      or System.ComponentModel.Win32Exception)
        {
            source = null;
        }

        // A blank or missing source, including one cleared by a failed read, uses the saved
        // install id.
        if (string.IsNullOrWhiteSpace(source)) source = FallbackId(storageFolder);
        return LicenseClient.Hash("rivets-machine:" + source);
    }

    private static string? MacPlatformUuid()
    {
        var psi = new System.Diagnostics.ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
        using var process = System.Diagnostics.Process.Start(psi);
        if (process is null) return null;
        string output = process.StandardOutput.ReadToEnd();
        // Output is read to the end before waiting, so a full output pipe cannot stall the child
        // process.
        process.WaitForExit(5000);
        foreach (string line in output.Split('\n'))
            if (line.Contains("IOPlatformUUID", StringComparison.Ordinal))
                return line.Split('"').Where(p => p.Length == 36).FirstOrDefault();
        return null;
    }

    private static string FallbackId(string storageFolder)
    {
        string path = Path.Combine(storageFolder, "install.id");
        try
        {
            // The first call creates and saves a random id, and later calls reuse it, so the
            // fallback stays the same across runs until the file is deleted.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            Directory.CreateDirectory(storageFolder);
            string id = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the install id can be neither read nor saved, the computer name is used, so the
            // id depends on that name.
            return Environment.MachineName;
        }
    }
}

internal static class Base64Url
{
    public static byte[] Decode(string value)
    {
        string s = value.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding. For example, a 6-character input gets (4 - 6 % 4) % 4 = 2
        // '=' signs, and a multiple of 4 gets none.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }
}
