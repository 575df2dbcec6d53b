/*
 * Asks the user to close Tech Tool before an update and reports the result through the exit code:
 * 5 when the user cancels, otherwise 0.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TTRunning
{
    class Program
    {
        private const int UpdateCancelled = 5;

        static void Main(string[] args)
        {
            if (CheckTTRunning() == UpdateCancelled)
            {    //  User cancelled the update
                Environment.Exit(UpdateCancelled);
            }
            Environment.Exit(0);
        }

        public static int CheckTTRunning()
        {
            // With no running process of this name, the prompt is skipped entirely.
            if (Process.GetProcessesByName("TorronixIt.Baf.Core.Ui").Length == 0)
            {
                return 0;
            }

            // After each Retry the prompt shows again, until no process of this name is left or
            // the user clicks Cancel.
            do
            {
                if (MessageBox.Show("Tech Tool is about to be automatically updated.\nPlease shut down Tech Tool and click Retry to continue update.",
                        "Update Notification", MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation) == DialogResult.Cancel)
                {
                    return UpdateCancelled;
                }
            } while (Process.GetProcessesByName("TorronixIt.Baf.Core.Ui").Length != 0);

            return 0;
        }
    }
}
