/*
 * Holds one node of a bookmark tree: a display name, a file path and the child nodes. SaveXml's
 * FillElement walks this tree through Children and writes each node's Name and Path.
 */
using System.Collections.Generic;

namespace PrepareFilesForProcessing
{
    public class Bookmark
    {
        private string name = "";
        private string path = "";
        private List<Bookmark> children = new List<Bookmark>();

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Path
        {
            get { return path; }
            set { path = value; }
        }

        public List<Bookmark> Children {
            get { return children; }
            set { children = value; }
        }

        public Bookmark()
        {
            name = "";
            path = "";
            children = new List<Bookmark>();
        }

        /// <summary>
        /// Stores the given list itself, not a copy, so later changes the caller makes to that list
        /// show up in Children.
        /// </summary>
        public Bookmark(string bookmarkName, string bookmarkPath, List<Bookmark> bookmarkChildren)
        {
            name = bookmarkName;
            path = bookmarkPath;
            children = bookmarkChildren;
        }
    }
}
