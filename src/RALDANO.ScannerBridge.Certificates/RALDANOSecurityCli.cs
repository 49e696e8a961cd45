using System.Diagnostics;

namespace RALDANO.ScannerBridge.Certificates
{
    /// <summary>Runs the macOS <c>security</c> tool, found on PATH.</summary>
    public static class RALDANOSecurityCli
    {
        /// <summary>Message is standard error, or standard output when that is empty, trimmed.</summary>
        public sealed record Result(bool Succeeded, string StandardOutput, string Message);

        public static Result Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo("security")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in args)
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not run the security tool.");
            // Both streams are read at once, so neither can fill its pipe and stall the tool.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.WaitForExit();

            var message = string.IsNullOrWhiteSpace(error.Result) ? output.Result : error.Result;
            return new Result(process.ExitCode == 0, output.Result, message.Trim());
        }
    }
}
