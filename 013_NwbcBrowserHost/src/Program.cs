using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using com.sap.nw.nwbc.util.win32;

namespace NwbcBrowserHost
{
    /// <summary>
    /// The external browser host, started by the client's ExternalWebBrowserCtrl as
    /// NwbcBrowserHost.exe &lt;pipe handle&gt; &lt;client PID&gt; "&lt;control class&gt;" "&lt;user agent&gt;" "&lt;UI timeout&gt;".
    /// It creates the control, writes on the pipe the moniker of the object that serves it (or
    /// "Exception:" and the message) and lives until the control is disposed or the client ends.
    /// </summary>
    static class Program
    {
        [MTAThread]
        static void Main(string[] args)
        {
            Process client;
            RemoteBrowser browser;
            using (var writer = new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, args[0])))
            {
                try
                {
                    client = Process.GetProcessById(int.Parse(args[1]));
                    browser = new RemoteBrowser(args[2], args[3], int.Parse(args[4]));
                    // Registered from this (MTA) thread, so the client's calls arrive on COM's
                    // threads and reach the browser even while its UI thread is blocked.
                    writer.WriteLine(Native.GetMonikerNameForRemotableObject(browser));
                }
                catch (Exception e)
                {
                    writer.WriteLine("Exception:" + e.Message);
                    return;
                }
            }
            client.EnableRaisingEvents = true;
            client.Exited += (s, e) => Environment.Exit(0);
            browser.Closed.WaitOne();
        }
    }
}
