/*
 * Calls private methods of EdgeBrowserCtrl through EdgeRun. GetOriginalFileName strips a trailing
 * number in parentheses. AvoidFilenameCollisions picks the next free numbered name in a folder.
 */
using System.IO;
using Xunit;

namespace com.sap.nw.nwbc.browser.edge.Tests
{
    /// <summary>
    /// The names the Edge control gives downloaded files: the name shown in the open-or-save
    /// prompt, and a free name in the download folder.
    /// </summary>
    public class DownloadFileNameTests
    {
        /// <summary>
        /// Only a space followed by a number in parentheses, before the extension or at the end, is
        /// removed. So "report (2).pdf" becomes "report.pdf", but "report(2).pdf", "(2).pdf" and
        /// "report (draft).pdf" stay as they are.
        /// </summary>
        [Theory]
        [InlineData("report (2).pdf", "report.pdf")]
        [InlineData("report(2).pdf", "report(2).pdf")]
        [InlineData("(2).pdf", "(2).pdf")]
        [InlineData("report (draft).pdf", "report (draft).pdf")]
        [InlineData("notes (3)", "notes")]
        public void PromptShowsTheNameWithoutTheEnginesNumber(string fileName, string shown)
        {
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                Assert.Equal(shown, EdgeRun.Call(ctrl, "GetOriginalFileName", fileName));
            }
        }

        [Fact]
        public void FilesAreNumberedPastTheOnesThatExist()
        {
            string folder = EdgeRun.NewFolder();
            File.WriteAllText(Path.Combine(folder, "report.pdf"), "");
            File.WriteAllText(Path.Combine(folder, "report (1).pdf"), "");
            using (EdgeBrowserCtrl ctrl = EdgeRun.NewCtrl())
            {
                // The requested number 7 is dropped. Since report.pdf and report (1).pdf exist,
                // the first free name is report (2).pdf. notes.txt does not exist, so it comes
                // back unchanged. Expected paths are joined with a backslash.
                Assert.Equal(folder + "\\report (2).pdf", EdgeRun.Call(ctrl, "AvoidFilenameCollisions", Path.Combine(folder, "report (7).pdf")));
                Assert.Equal(folder + "\\notes.txt", EdgeRun.Call(ctrl, "AvoidFilenameCollisions", Path.Combine(folder, "notes.txt")));
            }
        }
    }
}
