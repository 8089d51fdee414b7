using System.Diagnostics;
using System.Text;

namespace OpenClawInstaller.Utils;

/// <summary>
/// Runs command-line tools without a window. On Windows every command goes through cmd.exe, since
/// npm and openclaw are .cmd shims there and callers pass cmd syntax such as "set X=1 &amp; ...".
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// The folder of node.exe on PATH, or "" when none is found.
    /// </summary>
    public static string FetchedNodePath =>
        (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "node.exe"))) ?? "";

    /// <summary>
    /// npm's global folder, %APPDATA%\npm.
    /// </summary>
    public static string FetchedNpmPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm");

    /// <summary>
    /// Reloads PATH from the machine and user settings, so that a program installed after this
    /// process started is found.
    /// </summary>
    public static void RefreshEnvironmentPath()
    {
        var machine = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
        var user = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.User);
        if (string.IsNullOrEmpty(machine) && string.IsNullOrEmpty(user))
        {
            return;
        }
        Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator,
            new[] { machine, user }.Where(p => !string.IsNullOrEmpty(p))));
    }

    public static async Task<(int exitCode, string output, string error)> RunAndCapture(string fileName, string arguments)
    {
        using var process = new Process { StartInfo = CreateStartInfo(fileName, arguments) };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            return (-1, "", ex.Message);
        }
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    /// <summary>
    /// Runs a command and hands each line of its output, stdout and stderr alike, to log as it
    /// arrives. Returns the exit code.
    /// </summary>
    public static async Task<int> CmdRun(string command, string arguments = "", Action<string>? log = null)
    {
        using var process = new Process { StartInfo = CreateStartInfo(command, arguments) };
        process.OutputDataReceived += (_, e) => { if (e.Data != null) log?.Invoke(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) log?.Invoke(e.Data); };
        try
        {
            process.Start();
        }
        catch (Exception ex)
        {
            log?.Invoke(ex.Message);
            return -1;
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        return process.ExitCode;
    }

    private static ProcessStartInfo CreateStartInfo(string command, string arguments)
    {
        var psi = OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", $"/c {command} {arguments}")
            : new ProcessStartInfo(command, arguments);
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        return psi;
    }
}
