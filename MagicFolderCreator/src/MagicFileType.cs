/*
 * A value type holding a file's path, type, time and description; the path and type setters store
 * lowercased text, so later comparisons against them are case-insensitive.
 */
using System;
using Ralvavan.Data.FastObjects;

namespace MagicFolderCreator {
    /// <summary>
    /// Summary description for MagicFileType.
    /// </summary>
    public struct MagicFileType {
        public string Path {
            get { return Path_; }
            // Assigning null throws here, because ToLower is called on the value.
            set { Path_ = value.ToLower(); }
        }
        public string Type {
            get { return Type_; }
            set { Type_ = value.ToLower(); }
        }
        public string Time;
        public string Description;

        private string Path_;
        private string Type_;
    }
}
