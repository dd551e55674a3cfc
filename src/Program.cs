/*
 * Starts the application by building the main form, sending exceptions left unhandled on the UI
 * thread to that form's handler, and running the form's message loop.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace MSIAfterburnerRemoteServer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            MSIAfterburnerRemoteServer mainForm = new MSIAfterburnerRemoteServer();
            Application.ThreadException += new ThreadExceptionEventHandler(mainForm.UnhandledExceptionHandler);
            Application.Run(mainForm);
        }
    }
}
