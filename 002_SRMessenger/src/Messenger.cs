/*
 * Shows one information message box built from the command-line arguments, where the first
 * argument names the sender and the rest form the message.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SRMessenger
{
    class Messenger
    {
        [STAThread]
        static void Main(string[] args) {
            string strMsg = string.Empty;
            string strCaption = "Server Readiness Message";        /* message box title */
            string strFrom = string.Empty;

            for (int i=0; i<args.Length ; i++) {
                // Each argument after the first gets a trailing space, so "ops b c" gives "b c ".
                if (i==0) strFrom = args[i]; else strMsg = strMsg + args[i] + " ";
            }

            // With a single argument, the message stays empty and the sender is not shown.
            if (args.Length > 1) strMsg = string.Format("Message From: {0}\n{1}", strFrom, strMsg);

            MessageBox.Show(strMsg, strCaption, MessageBoxButtons.OK, MessageBoxIcon.Information, 
                                                MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }
    }
}
