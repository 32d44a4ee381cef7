#pragma warning disable IDE0005
using System;

#pragma warning restore IDE0005

namespace NwbcConsole.Util
{

        /// <summary>
        /// Contains availible enums.
        /// </summary>
        public class Enums
        {


            /// <summary>
            /// Contains availible states for result of executed console command.
            /// </summary>
            public enum CmdState
            {
                /// <summary>
                /// The loop in Main ends only on Exit; every other state, including errors, returns
                /// to the prompt.
                /// </summary>
                Continue = 0,               // Just continue
                Exit = 1,                   // Exit application
                NotAllowed = 2,             // The specified command is not allowed in current context
                NotFound = 3,               // Command not found
                Incomplete = 4,             // Command incomplete, missing parameter (also shows help)
                Error = 5,                  // Known error (Parameter value missing, ...)
                Abort = 6,                  // Command aborted
                Cancel = 7,                 // Command was canceled by user (no prompt, TryConnect, connect...)
                Exception = 8,
                ParsingError = 9,
            }

            /// <summary>
            /// Type of trace report.
            /// </summary>
            public enum ReportType
            {
                Trace,
                Cache,
                Database,
                Landscape,
                Options,
                Migration,
                SapSetup
            }

            /// <summary>
            /// Type of clear cache operation.
            /// </summary>
            public enum ClearCacheType
            {
                All,
                NotFound,
                Abap,
                Portal,
                Theming,
                Landscape,
                Edge
            }

            /// <summary>
            /// Available keys supported by the console.
            /// </summary>
            public enum BcConsoleKeys
            {
                None,
                LeftArrow,
                RightArrow,
                UpArrow,
                DownArrow,
                Delete,
                Backspace,
                /// <summary>
                /// Shift+Backspace and Backspace run the same deletion.
                /// </summary>
                ShiftBackspace,
                ControlBackspace,
                Escape,
                Home,
                ControlLeftArrow,
                End,
                ControlRightArrow,
                /// <summary>
                /// Tab cycles forward through proposals, and ShiftTab cycles backward.
                /// </summary>
                Tab,
                ShiftTab,
                Insert,
            }

            /// <summary>
            /// Direction of cursor while using arrow keys.
            /// </summary>
            public enum CursorHDir
            {
                Left,
                Right,
                Home,
                End,
                AtPos,
            }

            /// <summary>
            /// The current state of double quote handling.
            /// </summary>
            public enum DoubleQuoteState
            {
                None,                       // no quote found
                Open,                       // a quote was opened
                Closed,                     // after this a differnt quote type is allowed
            }

            /// <summary>
            /// How text is cut when it does not fit a column; TextFormatter uses Middle for
            /// flexible columns and Right for fixed ones.
            /// </summary>
            public enum TruncStyle
            {
                None,
                Left,
                Middle,
                Right
            }

            /// <summary>
            /// Type of display message.
            /// </summary>
            public enum DisplayType
            {
                None,
                Settings,
                History,
                Tabs,
                ClosedTabs,
                Favorites,
                Options,
                Adminoptions,
            }

            /// <summary>
            /// Type of delete message.
            /// </summary>
            public enum DeleteType
            {
                None,
                Settings,
                History,
                Tabs,
                Favorites,
                Options,
                Traces,
                Database,
                All,
            }

            /// <summary>
            /// The return result of a prompt.
            /// </summary>
            public enum PromptResult
            {
                /// <summary>
                /// Comments describe the answers mapped to each value; the mapping itself is not in
                /// these files.
                /// </summary>
                Ok,                         // "y" or "yes" typed
                Cancel,                     // "n" or "no" typed
                Silent,                     // Prompt should not be displayed if used silent mode
            }
        }
    }
