/*
 * Edits a single console input line, one key at a time. BcConsole.ReadLine creates one instance
 * per line and passes it every key except Enter. Handle either maps the key to a BcConsoleKeys
 * action or inserts its character. The StringBuilder holds the text, and _textCursorPos tracks the
 * caret as an index into it. Each edit redraws the affected tail and goes through MoveCursor,
 * which keeps the console column and _textCursorPos in step. UpArrow and DownArrow step through
 * the history stack shared with BcConsole. Tab and Shift+Tab fetch a ProposalList through the
 * HandleTabKey delegate and cycle through it, erasing the previous proposal before writing the
 * next one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NwbcConsole.Util;

namespace NwbcConsole.BaseConsole
{
    internal class KeyHandler
    {
        #region Fields

        /// <summary>
        /// Index into the history stack of the entry currently shown. It starts at -1, so the first
        /// UpArrow lands on 0, the line pushed most recently.
        /// </summary>
        private int _hIndex = -1;
        /// <summary>
        /// Index of the proposal last written. Starting at -1 lets Tab(1) select entry 0 and
        /// Tab(-1) wrap to the last entry.
        /// </summary>
        private int _propIndex = -1;

        private StringBuilder _text;

        // current cursor position e.g. needed for LeftArrow or Backspace calculation
        // if at pos 0 the 'Backspace' is not needed to execute (avoid jump to last console line)
        private int _textCursorPos;

        /// <summary>
        /// Console column that Tab backspaces back to before writing the next proposal. It is -1
        /// outside proposal mode.
        /// </summary>
        private int _tabCurPos = -1;

        /// <summary>
        /// Console column where the editable text starts. A text index equals the cursor column
        /// minus this offset.
        /// </summary>
        private int _promptOffset;

        /// <summary>
        /// Stack shared with BcConsole, which pushes each finished line. Enumeration starts at the
        /// most recent push.
        /// </summary>
        private Stack<string> _history;

        private ProposalList _proposalList;

        private bool _inProposalMode;

        /// <summary>
        /// Toggled by Insert. When true, typed characters replace the text under the caret instead
        /// of shifting it right.
        /// </summary>
        private bool _isOverwriteMode;

        #endregion

        // A function that returns the proposal list for the starting
        // letters of the command
        public Func<string, ProposalList> HandleTabKey;

        #region Constructors
        /// <summary>
        /// offset is the prompt length passed by BcConsole.ReadLine, so the first text column
        /// follows the prompt.
        /// </summary>
        public KeyHandler(int offset, Stack<string> history)
        {
            _promptOffset = offset;
            _text = new StringBuilder();
            _history = history;
            _proposalList = new ProposalList();
        }

        #endregion

        #region Properties
        public string Text
        {
            get { return _text.ToString(); }
        }
        bool IsSoL
        {
            get { return _textCursorPos == 0; }
        }

        /// <summary>
        /// Uses &gt;= rather than ==, so a caret index past the last character still counts as end
        /// of line.
        /// </summary>
        bool IsEoL
        {
            get { return _textCursorPos >= _text.Length; }
        }
        #endregion

        #region Handler
        /// <summary>
        /// Builds a key name from the modifiers and the key, then matches it case-insensitively
        /// against BcConsoleKeys. For example, Shift+Tab gives "ShiftTab" and Ctrl+Backspace gives
        /// "ControlBackspace". Alt is not prefixed, so Alt+LeftArrow is handled as LeftArrow.
        /// </summary>
        public void Handle(ConsoleKeyInfo keyInfo)
        {
            string consoleKeyString =
                    keyInfo.Modifiers.HasFlag(ConsoleModifiers.Control) ||
                    keyInfo.Modifiers.HasFlag(ConsoleModifiers.Shift)
                        ? keyInfo.Modifiers.ToString() + keyInfo.Key
                        : keyInfo.Key.ToString();

            // A name with no BcConsoleKeys member falls through to typing the key's character. A
            // name that matches but has no case below is ignored.
            bool foundKey = Enum.TryParse(consoleKeyString, true, out Enums.BcConsoleKeys bcKey);
            if (foundKey)
            {
                switch (bcKey)
                {
                    case Enums.BcConsoleKeys.Backspace:
                    case Enums.BcConsoleKeys.ShiftBackspace:
                        Backspace();
                        // Editing keys leave proposal mode, so the next Tab requests a fresh list
                        // for the changed line.
                        StopTabPropMode(true);
                        break;
                    case Enums.BcConsoleKeys.ControlBackspace:
                        CtrlBackspace();
                        StopTabPropMode(true);
                        break;
                    case Enums.BcConsoleKeys.Delete:
                        Delete();
                        StopTabPropMode(true);
                        break;
                    case Enums.BcConsoleKeys.Escape:
                        ClearLine();
                        StopTabPropMode(false);
                        break;
                    // Arrow, Home and End keys only move the caret and do not leave proposal mode.
                    case Enums.BcConsoleKeys.LeftArrow:
                        MoveCursor(Enums.CursorHDir.Left);
                        break;
                    case Enums.BcConsoleKeys.RightArrow:
                        MoveCursor(Enums.CursorHDir.Right);
                        break;
                    case Enums.BcConsoleKeys.Home:
                    case Enums.BcConsoleKeys.ControlLeftArrow:
                        MoveCursor(Enums.CursorHDir.Home);
                        break;
                    case Enums.BcConsoleKeys.End:
                    case Enums.BcConsoleKeys.ControlRightArrow:
                        MoveCursor(Enums.CursorHDir.End);
                        break;
                    // UpArrow steps to older history entries and DownArrow to newer ones.
                    case Enums.BcConsoleKeys.UpArrow:
                        History(1);
                        break;
                    case Enums.BcConsoleKeys.DownArrow:
                        History(-1);
                        break;
                    case Enums.BcConsoleKeys.Tab:
                        Tab(1);
                        break;
                    case Enums.BcConsoleKeys.ShiftTab:
                        Tab(-1);
                        break;
                    case Enums.BcConsoleKeys.Insert:
                        _isOverwriteMode = !_isOverwriteMode;
                        StopTabPropMode(true);
                        break;
                }
                return;
            }
            // Every other key, including ordinary characters, ends proposal mode and inserts
            // KeyChar at the caret.
            StopTabPropMode(false);
            WriteText(keyInfo.KeyChar.ToString());
        }

        /// <summary>
        /// Handles three cases: at the end of the line the text is appended, in insert mode the
        /// tail is shifted right, and in overwrite mode characters are replaced. Each branch leaves
        /// the caret just after the written text.
        /// </summary>
        void WriteText(string s)
        {
            if (IsEoL)
            {
                _text.Append(s);
                BcConsole.Write(s);
                _textCursorPos += s.Length;
                return;
            }

            // In insert mode the tail is redrawn after s. MoveCursor then places the caret at left
            // + s.Length and updates _textCursorPos.
            if (!_isOverwriteMode)
            {
                // remember the current cursor position
                int left = Console.CursorLeft;
                string rest = _text.ToString().Substring(_textCursorPos);
                _text.Insert(_textCursorPos, s);

                // write inserted string and rest of the text where ever the cursor is
                Console.Write(s + rest);

                // set cursor to original position but shifted to the right by the inserted text length
                MoveCursor(Enums.CursorHDir.AtPos, left + s.Length);
            }
            else
            {
                // len is how many existing characters s covers. Example: text "abcd", caret 2 and
                // s "xyz" give len 2, so "cd" becomes "xy" and the extra "z" is inserted, giving
                // "abxyz".
                int len = Math.Min(s.Length, _text.Length - _textCursorPos);
                if (len > 0)
                {
                    _text.Remove(_textCursorPos, len);
                    _text.Insert(_textCursorPos, s.Substring(0, len));
                }
                if (s.Length > len)
                {
                    _text.Insert(_textCursorPos + len, s.Substring(len));
                }
                string rest = _text.ToString().Substring(_textCursorPos + s.Length);
                // The cursor is placed from the text index rather than the current column, then
                // moved past the written text.
                Console.SetCursorPosition(_promptOffset + _textCursorPos, Console.CursorTop);
                Console.Write(s + rest);
                Console.SetCursorPosition(_promptOffset + _textCursorPos + s.Length, Console.CursorTop);
                _textCursorPos += s.Length;
            }
        }

        /// <summary>
        /// Writes as many spaces as the text had characters, starting at the prompt column, then
        /// returns Home, which resets _textCursorPos to 0. Empty text is left alone.
        /// </summary>
        void ClearLine()
        {
            if (_text.Length == 0)
            {
                return;
            }

            MoveCursor(Enums.CursorHDir.Home);
            int left = _text.Length;
            _text.Clear();

            // write spaces and reset cursor to prompt position
            Console.Write("".PadRight(left));
            MoveCursor(Enums.CursorHDir.Home);
        }

        /// <summary>
        /// Deletes the word before the caret together with any spaces between it and the caret.
        /// Example: in "open foo  " with the caret at 10, the spaces at 9 and 8 are skipped and the
        /// space at 4 is found. So p = 4 and the 5 characters "foo  " are removed, leaving "open ".
        /// With no space before the caret, p stays -1 and everything before the caret is deleted.
        /// </summary>
        void CtrlBackspace()
        {
            if (IsSoL)
            {
                return;
            }

            int i = _textCursorPos - 1;
            for (; i >= 0 && _text[i] == ' '; --i)
            {
                // skip trailing spaces
            }
            int p = -1;
            for (int j = i; j >= 0; --j)
            {
                if (_text[j] == ' ')
                {
                    p = j;
                    break;
                }
            }

            int delLength = _textCursorPos - (p + 1);
            if (delLength <= 0)
            {
                return;
            }
            MoveCursor(Enums.CursorHDir.AtPos, _promptOffset + p + 1);
            _text.Remove(p + 1, delLength);
            // Writing delLength spaces after the shifted tail blanks the columns the removed
            // characters occupied.
            Console.Write(_text.ToString().Substring(p + 1) + "".PadRight(delLength));
            MoveCursor(Enums.CursorHDir.AtPos, _promptOffset + p + 1);
            _textCursorPos = p + 1;
        }

        /// <summary>
        /// MoveCursor(Left) lowers _textCursorPos first, so p indexes the character left of the
        /// original caret. The tail is redrawn one column left, plus a space that blanks the old
        /// last column, and the caret returns to its new column.
        /// </summary>
        void Backspace()
        {
            if (IsSoL)
            {
                return;
            }

            MoveCursor(Enums.CursorHDir.Left);
            int p = _textCursorPos;

            // remove _char at the cursors position in case it is in the middle of the input text
            _text.Remove(p, 1);

            // get the current pos of the cursor, write the _text which should be shifted one left and
            // place the cursor back to its previous position
            int left = Console.CursorLeft;
            Console.Write(_text.ToString().Substring(p) + " " /* removes left ovr characters */);
            MoveCursor(Enums.CursorHDir.AtPos, left);
        }

        /// <summary>
        /// Removes the character under the caret without moving it. Nothing happens at the end of
        /// the line.
        /// </summary>
        void Delete()
        {
            if (IsEoL)
            {
                return;
            }

            int left = Console.CursorLeft;

            // remove _char at the cursors position in case it is in the middle of the input text
            _text.Remove(_textCursorPos, 1);

            string rest = _text.ToString().Substring(_textCursorPos);
            Console.Write($"{rest} " /* removes left ovr characters */);

            MoveCursor(Enums.CursorHDir.AtPos, left);
        }

        /// <summary>
        /// Clamps _hIndex to 0..Count-1, so repeated Up stops at the oldest entry and Down stops at
        /// the newest. Example: after lines "a" then "b", the first Up shows "b", the next shows
        /// "a", and a further Up still shows "a". The line is cleared and the entry retyped through
        /// WriteText, which appends because the cleared text leaves the caret at its end.
        /// </summary>
        void History(int counter)
        {
            if (_history.Count == 0)
            {
                return;
            }

            _hIndex += counter;
            _hIndex = Math.Min(_hIndex, _history.Count - 1);
            _hIndex = Math.Max(0, _hIndex);

            if (_hIndex >= 0 && _hIndex < _history.Count)
            {
                ClearLine();
                WriteText(_history.ElementAt(_hIndex));
            }
        }

        /// <summary>
        /// The first Tab fetches proposals. In proposal mode, each Tab backspaces to _tabCurPos to
        /// erase what the previous Tab wrote, then writes the next proposal, wrapping at both ends
        /// of the list.
        /// </summary>
        void Tab(int counter)
        {
            string cmdLine = _text.ToString();

            if (!_inProposalMode)
            {
                StartTabPropMode(cmdLine);
            }

            if (_inProposalMode)
            {
                // Compares absolute console columns. Each Backspace moves the caret one column
                // left.
                while (Console.CursorLeft > _tabCurPos)
                {
                    Backspace();
                }

                _propIndex += counter;

                if (_propIndex >= _proposalList.Count)
                {
                    _propIndex = 0;
                }

                if (_propIndex < 0)
                {
                    _propIndex = _proposalList.Count - 1;
                }

                WriteText(_proposalList[_propIndex]);
            }
        }

        /// <summary>
        /// Proposal mode starts only when the list is non-empty. _tabCurPos is the line length + 1
        /// - Offset. Example: line "he" with LeftPart "he" gives 1, which with a one-character
        /// prompt is the first text column, so the typed "he" is erased and each proposal is
        /// written in full.
        /// </summary>
        void StartTabPropMode(string cmdLine)
        {
            _proposalList = HandleTabKey?.Invoke(cmdLine);

            _inProposalMode = _proposalList != null && _proposalList.Count > 0;
            _propIndex = -1;
            _tabCurPos = cmdLine.Length + 1 - _proposalList.Offset;
        }

        /// <summary>
        /// Clears the list and resets both proposal indices, so the next Tab calls HandleTabKey
        /// again. Returns at once when not in proposal mode.
        /// </summary>
        void StopTabPropMode(bool cmdLineCheck)
        {
            if (!_inProposalMode)
            {
                return;
            }

            bool endTabPropMode = true;

            if (cmdLineCheck)
            {
                // Check if cmdLine is empty or last chars are defined  and rebuild proposal list
                string cmdLine = _text.ToString();
                if (cmdLine.Length == 0 || cmdLine.EndsWith(" --") || cmdLine.EndsWith(":"))
                {
                    endTabPropMode = true;
                }
            }

            if (endTabPropMode)
            {
                _inProposalMode = false;
                _proposalList.Clear();
                _propIndex = -1;
                _tabCurPos = -1;
            }
        }

        /// <summary>
        /// This is where the console cursor and _textCursorPos are updated together. The target
        /// column is clamped between the prompt column and the end of the text; for example, offset
        /// 1 and text "abc" allow columns 1 to 4. An lPos or tPos of -1 means the current column or
        /// row.
        /// </summary>
        void MoveCursor(Enums.CursorHDir curDir, int lPos = -1, int tPos = -1)
        {
            int left = lPos == -1 ? Console.CursorLeft : lPos;
            int top = tPos == -1 ? Console.CursorTop : tPos;

            if (curDir == Enums.CursorHDir.Home)
            {
                left = _promptOffset;
            }

            if (curDir == Enums.CursorHDir.End)
            {
                left = _promptOffset + _text.Length;
            }

            if (curDir == Enums.CursorHDir.Left)
            {
                left = Math.Max(_promptOffset, left - 1);
            }

            if (curDir == Enums.CursorHDir.Right)
            {
                left = Math.Min(left + 1, _promptOffset + _text.Length);
            }

            if (curDir == Enums.CursorHDir.AtPos)
            {
                left = Math.Min(Math.Max(_promptOffset, left), _promptOffset + _text.Length);
            }

            Console.SetCursorPosition(left, top);
            _textCursorPos = left - _promptOffset;
        }
        #endregion
    }

    /// <summary>
    /// Completion candidates for Tab. The length of LeftPart (Offset) is how many typed characters
    /// Tab erases before writing a proposal.
    /// </summary>
    public class ProposalList : List<string>
    {
        #region Fields

        public string LeftPart = "";

        #endregion

        #region Methods

        public int Offset
        {
            get { return LeftPart.Length; }
        }

        #endregion
    }
}
