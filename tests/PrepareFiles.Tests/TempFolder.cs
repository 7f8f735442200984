using System;
using System.IO;
using System.Xml;

namespace PrepareFilesForProcessing.Tests
{
    /// <summary>A folder of its own under the temp folder for one test, removed afterwards.</summary>
    sealed class TempFolder : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "preparefiles-tests", Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Root);
        }

        public string this[string relativePath]
        {
            get { return Path.Combine(Root, relativePath); }
        }

        /// <summary>Writes text to a file below the folder, making its folders, and returns its path.</summary>
        public string Write(string relativePath, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[relativePath]));
            File.WriteAllText(this[relativePath], text);
            return this[relativePath];
        }

        public static XmlElement LoadXml(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc.DocumentElement;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
