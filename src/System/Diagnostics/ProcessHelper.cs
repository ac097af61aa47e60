using System.Diagnostics;

namespace System.Diagnostics
{
	public class ProcessHelper
	{
        /// <summary>
        /// Sets RedirectStandardError itself, and turns shell execution off, which redirection
        /// needs, so call this before the process is started.
        /// </summary>
        public static string RunWithErrorOutput(Process p)
        {
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardError = true;
            p.Start();
            // Reads all of standard error before waiting, so a child that fills the error pipe
            // cannot block while we wait for it to exit.
            string stdErr = p.StandardError.ReadToEnd();
            p.WaitForExit();

            return stdErr;
        }
    }
}
