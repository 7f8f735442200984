using Xunit;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>Names shortened to fit MAX_PATH.</summary>
    public class FileNameTests
    {
        /// <summary>Three levels of 200 characters: the last cut to one character is not enough, so the one before it is cut too.</summary>
        [Fact]
        public void ALevelCutShortStaysShortWhileTheLevelBeforeItIsCut()
        {
            string root = "/r", a = new string('a', 200), b = new string('b', 200), c = new string('c', 200);
            string path = root + "\\" + a + "\\" + b + "\\" + c + ".pdf";

            string reduced = Utils.ReduceFilePath(root, path);

            Assert.Equal(root + "\\" + a + "\\" + b.Substring(0, 49) + "\\c.pdf", reduced);
        }
    }
}
