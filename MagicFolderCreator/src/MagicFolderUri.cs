using System;

namespace MagicFolderCreator
{
    /// <summary>
    /// A file, folder or web page added to a Magic Folder.
    /// </summary>
    class MagicFolderUri
    {
        string path_;
        string title_ = "";
        string oldPath_;

        public MagicFolderUri(string path)
        {
            path_ = path;
        }
        public MagicFolderUri(string path, string title)
            : this(path)
        {
            title_ = title;
        }
        public MagicFolderUri(string path, string title, string oldPath)
            : this(path, title)
        {
            oldPath_ = oldPath;
        }

        public string Path
        {
            get { return path_; }
        }
        /// <summary>
        /// "" when no title is given.
        /// </summary>
        public string Title
        {
            get { return title_; }
        }
        /// <summary>
        /// The stored path that a rename replaces with Path.
        /// </summary>
        public string OldPath
        {
            get { return oldPath_; }
        }
        /// <summary>
        /// MagicFolder.WebType for a URL, FolderType for a path that ends in a directory
        /// separator, FileType for any other path.
        /// </summary>
        public string Type
        {
            get
            {
                if (path_ != null && (path_.StartsWith("http://") || path_.StartsWith("https://")))
                {
                    return MagicFolder.WebType;
                }
                if (path_ != null && path_.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    return MagicFolder.FolderType;
                }
                return MagicFolder.FileType;
            }
        }
    }
}
