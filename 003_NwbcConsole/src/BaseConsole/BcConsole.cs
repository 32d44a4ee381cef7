using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NwbcConsole.Commands;
using NwbcConsole.Util;
using com.sap.nw.nwbc.util;
using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.win32;

namespace NwbcConsole.BaseConsole
{
    /// <summary>
    /// Static console wrapper that owns the prompt, the session's command history and the handler
    /// used for tab completion.
    /// </summary>
    public class BcConsole
    {
        #region Fields

        private static int _cursorPos;

        private static string _prompt;

        private static Stack<string> _history;

        private static CommandHandler _cmdHandler;

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes the console while startup which is needed to use special console functions.
        /// Sets also the header text.
        /// </summary>
        /// <param name="prompt">prompt settings.</param>
        public static void Init(string prompt, CommandHandler cmdHandler)
        {
            _prompt = prompt;
            _cmdHandler = cmdHandler;
            _history = new Stack<string>();

            // -11 is STD_OUTPUT_HANDLE in the Win32 console API.
            IntPtr stdOutHandle = Native.GetStdHandle(-11); // standard output handle

            Native.CONSOLE_FONT_INFO_EX FontInfo = new Native.CONSOLE_FONT_INFO_EX();
            // cbSize must hold the struct size, or the call rejects the struct.
            FontInfo.cbSize = (UInt32)Marshal.SizeOf(FontInfo);
            FontInfo.FaceName = "Cascadia Mono";
            FontInfo.dwFontSize = new Native.COORD
            {
                X = 9, // font width
                Y = 20 // font height
            };

            Native.SetCurrentConsoleFontEx(stdOutHandle, false, ref FontInfo);

            // Throws if 150 columns exceed the largest window the screen allows.
            Console.SetWindowSize(150, Console.WindowHeight);
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e) {
                // Ctrl+C is suppressed, so it cannot kill the process; only an Exit command ends
                // the loop.
                e.Cancel = true;
            };
            WriteHeader();
        }

        private static void WriteHeader()
        {
            string winTitle = "";

            var pd = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyProductAttribute));
            if (pd is AssemblyProductAttribute pa)
            {
                winTitle += pa.Product;
            }

            var ad = Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyInformationalVersionAttribute));
            if (ad is AssemblyInformationalVersionAttribute aa)
            {
                string aaVersion = aa.InformationalVersion;
                // Only the part before the first space of the informational version goes into the
                // title, and only when the value contains both a dot and a space.
                if (aaVersion.IsSet() && aaVersion.Contains(".") && aaVersion.Contains(" "))
                {
                    winTitle += " " + aaVersion.Remove(aaVersion.IndexOf(" ", StringComparison.Ordinal));
                }
            }

            Console.Title = winTitle + " Command Prompt";

            WriteLine("**********************************************************************");
            WriteLine("** " + winTitle + " Command Prompt");
            WriteLine("** (c) " + DateTime.Today.Year + " SAP SE. All rights reserved.");
            WriteLine("**********************************************************************");
            WriteLine();
        }

        /// <summary>
        /// Writes a new line to the console.
        /// </summary>
        public static void WriteLine()
        {
            Console.WriteLine();
        }

        /// <summary>
        /// Writes the given text as new line to the console.
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void WriteLine(string text)
        {
            Console.WriteLine(text);
            Log.Verbose("Console: " + text);
        }

        /// <summary>
        /// Writes the given text as new line to the console and underlines it.
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void WriteUnderLine(string text = "")
        {
            if (text.IsSet())
            {
                WriteLine(text);
                // The underline is one character longer than the text.
                WriteLine("-".PadRight(text.Length + 1, '-'));
                return;
            }
            WriteLine("--------------------------------------------------------");
        }

        /// <summary>
        /// Writes the given text after reset the cursor to the last cursor position. The last position is needed to
        /// modify the previous console text, one single time (trace related).
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void Overwrite(string text)
        {
            Log.Verbose($"SetCursor back to pos { _cursorPos }");
            // Returns to the column saved by the last Write, on the current row only, so
            // overwriting spans at most one Write on the same line.
            Console.SetCursorPosition(_cursorPos, Console.CursorTop);
            Write(text);
        }

        /// <summary>
        /// Writes the given text at current cursor position.
        /// </summary>
        /// <param name="text">The text to write.</param>
        public static void Write(string text)
        {
            // The start column is recorded for Overwrite before anything is written.
            _cursorPos = Console.CursorLeft;
            Console.Write(text);
            Log.Verbose("Console: " + text);
        }

        /// <summary>
        /// Writes the prompt and reads a line from the console while handling special keys.
        /// </summary>
        /// <returns>The entered text.</returns>
        public static string ReadLine()
        {
            Log.Verbose("Console: Waiting for user input......");
            Write(_prompt);
            KeyHandler keyHandler = new KeyHandler(_prompt.Length, _history);
            keyHandler.HandleTabKey += OnHandleTabKey;
            // Keys are read without echo; KeyHandler draws every change itself.
            ConsoleKeyInfo keyInfo = Console.ReadKey(true);
            while (keyInfo.Key != ConsoleKey.Enter)
            {
                try
                {
                    // A failing key, for example a cursor move past the buffer edge, is dropped so
                    // that typing can continue.
                    keyHandler.Handle(keyInfo);
                }
                catch (Exception)
                {
                }
                keyInfo = Console.ReadKey(true);
            }
            // Every entered line is pushed, including empty lines and repeats, so the newest entry
            // is at index 0.
            _history.Push(keyHandler.Text);
            keyHandler.HandleTabKey -= OnHandleTabKey;
            WriteLine();
            return keyHandler.Text;
        }

        /// <summary>
        /// Clears the console and write console header again.
        /// </summary>
        public static void Clear()
        {
            Console.Clear();
            WriteHeader();
        }
        #endregion

        #region Helper Methods

        private static ProposalList OnHandleTabKey(string cmdLine)
        {
            return _cmdHandler.GetProposalListForCommand(cmdLine);
        }

        #endregion
    }
}
