/*
 * Runs one hidden cmd.exe shell per instance and feeds it command lines through redirected
 * standard input. The shell starts as soon as the object is built. Each line the shell writes to
 * standard output or error goes to a caller-supplied callback, or to the logger by default, until
 * Exit is called. When the shell ends, the Exited event fires and the input writer is disposed, so
 * Run and RunWithPowershell belong between construction and exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace RenmeLin.Common
{
    public class ConsoleProcess
    {
        StreamWriter _standardInput;
        Process _process;
        /// <summary>
        /// Exit sets this before the kill, so lines still arriving while the shell dies are dropped
        /// rather than forwarded.
        /// </summary>
        bool _exiting = false;

        public event EventHandler Exited;
        void OnExited()
        {
            if (Exited != null) Exited(this, new EventArgs());
        }

        public bool HasExited { get { return _process.HasExited; } }

        public ConsoleProcess(Action<ConsoleProcess, DataReceivedEventArgs> output = null)
        {
            if (output == null)
            {
                // At end of stream the runtime delivers a null Data, and this callback passes it
                // on too.
                output = (sender, e) =>
                {
                    if (!_exiting)
                    {
                        Logger.Log(e.Data, Logger.LogType.PROCESS);
                    }
                };
            }

            _process = CreateProcess(output);
        }

        Process CreateProcess(Action<ConsoleProcess, DataReceivedEventArgs> output)
        {
            var info = new ProcessStartInfo();
            info.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.Verb = "runas";

            var process = new Process { StartInfo = info };
            // The handlers are attached before Start so no early line is missed.
            // BeginOutputReadLine and BeginErrorReadLine can only follow Start.
            process.ErrorDataReceived += ((s, e) =>
            {
                if (!_exiting)
                {
                    output(this, e);
                }
            });
            process.OutputDataReceived += ((s, e) =>
            {
                if (!_exiting)
                {
                    output(this, e);
                }
            });
            process.Exited += process_Exited;
            process.EnableRaisingEvents = true;

            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Encoding.ASCII turns any non-ASCII character in a command into '?'.
            _standardInput = new StreamWriter(process.StandardInput.BaseStream, Encoding.ASCII);

            return process;
        }

        void process_Exited(object sender, EventArgs e)
        {
            OnExited();
            try
            {
                _standardInput.Dispose();
            }
            catch (Exception) { }

        }

        public void Run(string cmd)
        {
            _standardInput.WriteLine(cmd);
            _standardInput.Flush();
        }

        public void RunWithPowershell(string cmd)
        {
            // For example, cmd Get-Date is sent as powershell.exe -command "& {Get-Date}". The
            // doubled braces are format escapes.
            _standardInput.WriteLine(String.Format("powershell.exe -command \"& {{{0}}}\"", cmd));
            _standardInput.Flush();
        }

        public void Exit()
        {
            _exiting = true;
            _process.Kill();
        }

        /// <summary>
        /// Zero or a negative value waits with no limit. A positive timeout returns silently
        /// whether or not the shell has ended.
        /// </summary>
        public void Wait(int milliseconds = 0)
        {

            if (milliseconds > 0)
            {
                _process.WaitForExit(milliseconds);
            }
            else
            {
                _process.WaitForExit();
            }
        }
    }
}
