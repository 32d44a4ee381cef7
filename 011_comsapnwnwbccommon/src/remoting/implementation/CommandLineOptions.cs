using System.Collections.Generic;

namespace com.sap.nw.nwbc.remoting.implementation
{
    /// <summary>
    /// The command line of the client program.
    /// </summary>
    public static class CommandLineOptions
    {
        /// <summary>
        /// The switches the client accepts from the console, each written up to and including its "=".
        /// </summary>
        public static List<string> GetListOfConsoleArgs()
        {
            return new List<string> { "/url=", "/connectionid=", "/connectionname=", "/type=", "/trace=", "/optionaltrace=", "/synctrace" };
        }
    }
}
