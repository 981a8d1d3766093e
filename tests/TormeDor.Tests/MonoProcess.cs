using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calmezo.Connector.Tests
{
    /// <summary>
    /// A program of this repository run under Mono, as a user runs it, with its output collected.
    /// </summary>
    internal sealed class MonoProcess : IDisposable
    {
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public MonoProcess(string exePath, params string[] args)
        {
            // Runs under mono with the executable as the first argument.
            var startInfo = new ProcessStartInfo("mono", CmdHelper.ToString(new[] { exePath }.Concat(args).ToArray()))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            process = new Process { StartInfo = startInfo };
            // Standard output and standard error are collected into one buffer. The lock is needed
            // because both events arrive on other threads.
            process.OutputDataReceived += (s, e) => Collect(e.Data);
            process.ErrorDataReceived += (s, e) => Collect(e.Data);
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Waits for the exit and for the end of the output, which the main applications it started share.
        /// </summary>
        public int WaitForExit()
        {
            Assert.True(process.WaitForExit(90000), "Not ended in time: " + Output);
            // Only the overload without a timeout waits for the asynchronous readers to reach end
            // of output. The timed call above bounds the wait at 90 s.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void WaitForOutput(string text)
        {
            // Polls up to 300 times 100 ms, about 30 s. The final assert shows the output on
            // failure.
            for (int i = 0; i < 300 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            Assert.Contains(text, Output);
        }

        public void Dispose()
        {
            // A process still running is killed, so it does not outlive the test and hold files in
            // the temporary root.
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }

        private void Collect(string line)
        {
            lock (output) output.AppendLine(line);
        }
    }
}
