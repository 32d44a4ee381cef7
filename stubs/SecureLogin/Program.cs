// Stand-in for sbus.exe, the sign-in program of the secure login client. Before a logon with single sign-on the
// client's runtime (NwSsoCom, part 009) starts it with --login from <InstallPath>\bin, InstallPath being the value
// of the registry key HKLM\SOFTWARE\SAP\SecureLogin (CurrentVersion 20.01 or later), and waits until it ends.
// This stand-in signs the user of the session in: it writes who is signed in and since when, and ends.
// Command line: sbus.exe --login
using System;

namespace SecureLogin
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || args[0] != "--login")
            {
                Console.Error.WriteLine("Usage: sbus --login");
                return 2;
            }
            Console.WriteLine($"Secure login: {Environment.UserName} signed in at {DateTime.Now:HH:mm:ss}");
            return 0;
        }
    }
}
