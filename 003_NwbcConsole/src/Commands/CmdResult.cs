#pragma warning disable IDE0005
using NwbcConsole.Util;

#pragma warning restore IDE0005

namespace NwbcConsole.Commands
{
    /// <summary>
    /// Helper class that contains the complete information about what happened during
    /// a command execution.
    /// </summary>
    public class CmdHandlerResult
    {
        #region Properties

        /// <summary>
        /// Gets or sets the command that was executed.
        /// </summary>
        public Base.AbstractCommand ExecutedCommand { get; set; }

        /// <summary>
        /// Gets or sets the state of the command execution.
        /// </summary>
        public Enums.CmdState State { get; set; }

        /// <summary>
        /// Gets or sets the given command line.
        /// </summary>
        public string In { get; set; }

        /// <summary>
        /// Gets or sets the resulting output of the command execution.
        /// </summary>
        public string Out { get; set; }

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of CmdResult.
        /// </summary>
        /// <param name="consoleLine">
        /// The complete command line given by the user.
        /// </param>
        public CmdHandlerResult(string consoleLine)
        {
            // Before execution the result has no command, state Continue and the marker text "Not
            // executed".
            ExecutedCommand = null;
            State = Enums.CmdState.Continue;
            In = consoleLine;
            Out = "Not executed";
        }
        #endregion
    }

    /// <summary>
    /// Outcome of a single command; by default Out holds the state name, for example "Continue".
    /// </summary>
    public class CmdResult
    {
        #region Properties

        /// <summary>
        /// Gets or sets the state of the command execution.
        /// </summary>
        public Enums.CmdState State { get; set; }

        /// <summary>
        /// Gets or sets the resulting output of the command execution.
        /// </summary>
        public string Out { get; set; }

        #endregion

        #region Constructor
        /// <summary>
        /// Initializes a new instance of CmdResult.
        /// </summary>
        public CmdResult()
        {
            State = Enums.CmdState.Continue;
            // Out starts as the state name, so a caller that sets only State leaves a readable
            // message.
            Out = State.ToString();
        }
        /// <summary>
        /// Initializes a new instance of CmdResult.
        /// </summary>
        /// <param name="state">
        /// The given state.
        /// </param>
        public CmdResult(Enums.CmdState state)
        {
            State = state;
            Out = State.ToString();
        }
        #endregion
    }
}
