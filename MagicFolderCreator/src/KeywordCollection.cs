using System.Text;
using System.Collections;
using Ralvavan.Data.FastObjects;

//=====================================================================
// File contains:
//  KeywordCollection class
//=====================================================================

namespace MagicFolderCreator {
    /// <summary>
    /// a collection of keywords
    /// </summary>
    class KeywordCollection : CollectionBase {

        /// <summary>
        /// gets the item at specified index
        /// </summary>
        public Keyword this[int index] {
            get {
                // Throws if index is outside 0 to Count-1, and the cast fails if a stored item is
                // not a Keyword.
                return (Keyword)List[index];
            }
        }

        /// <summary>
        /// adds a new keyword
        /// </summary>
        public int Add(Keyword value) {
            // add only if it is not null
            if (value != null)
                return List.Add(value);

            // A null keyword is dropped and -1 returned, so callers can tell nothing was stored.
            return -1;
        }

        /////////////////////////////////////////////
        //
        // 		INTERNAL FUNCTIONS
        //
        /////////////////////////////////////////////

        #region internal functions

        /// <summary>
        /// Return an list of keyword id seperated by commans wrapped in brackets
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // An empty collection prints as (NULL), not as empty brackets.
            string sAnswer = "(NULL)";

            if (Count > 0) {
                // building filter 
                int i;
                StringBuilder sBuilder = new StringBuilder("(");

                for (i = 0; i < Count; i++)
                    sBuilder.AppendFormat(i == 0 ? "'{0}'" : ",'{0}'", ((Keyword)List[i]).ID);

                sBuilder.Append(")");

                sAnswer = sBuilder.ToString();
            }

            return sAnswer;
        }
        #endregion
    }
}
