using System;

namespace Ralvavan.Data.FastObjects
{
    /// <summary>
    /// A keyword, known by its ID.
    /// </summary>
    public class Keyword
    {
        string id_;

        public string ID
        {
            get { return id_; }
            set { id_ = value; }
        }
    }
}
