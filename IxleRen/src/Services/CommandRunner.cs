/*
 * Starts an external process with no window, collects its standard output and error as text, and
 * returns them along with the exit code. The PowerShell helpers pass the script to the same runner
 * as a Base64 UTF-16LE -EncodedCommand.
 */
using System.Diagnostics;
using System.Text;

namespace IxleRen.Services;

public static class CommandRunner
{
    public static async Task<(int ExitCode, string Output, string Error)> RunPowerShellAsync(string script)
    {
        // Encode the script to make the command builder robust against quotes and line breaks in the script
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        // This launches whatever powershell resolves to, skipping the user profile and bypassing
        // the execution policy for that session.
        return await RunProcessAsync("powershell", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}");
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunProcessAsync(string fileName, string arguments)
        => await RunProcessAsync(fileName, arguments, null, CancellationToken.None);

    public static async Task<(int ExitCode, string Output, string Error)> RunProcessAsync(
        string fileName,
        string arguments,
        Action<string>? onOutputLine,
        CancellationToken cancellationToken)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        var output = new StringBuilder();
        var error = new StringBuilder();
        // Both streams are read asynchronously through events so neither pipe can fill up and
        // stall the child. Whitespace-only lines are dropped, and lines from both streams go to
        // the same callback, possibly on different threads.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { output.AppendLine(e.Data); onOutputLine?.Invoke(e.Data!); } };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) { error.AppendLine(e.Data); onOutputLine?.Invoke(e.Data!); } };

        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the whole process tree is killed before the exception is rethrown,
            // so no child keeps running.
            TryKill(process);
            throw;
        }

        return (process.ExitCode, output.ToString(), error.ToString());
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunPowerShellAsync(string script, Action<string>? onOutputLine, CancellationToken cancellationToken)
    {
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        return await RunProcessAsync("powershell", $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {encoded}", onOutputLine, cancellationToken);
    }

    private static void TryKill(Process process)
    {
        try
        {
            // The process may exit between this check and Kill, which is why every exception is
            // ignored.
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
        }
    }
}
