using System.Text;
using System.Collections.Generic;

namespace MagicFolderCreator
{
    /// <summary>
    /// Topics keyed by their value.
    /// </summary>
    class TopicDictionary : Dictionary<string, Topic>
    {
        /// <summary>
        /// Return the topics' IDs seperated by commas wrapped in brackets
        /// </summary>
        public override string ToString()
        {
            // An empty dictionary prints as (NULL), not as empty brackets.
            string sAnswer = "(NULL)";

            if (Count > 0)
            {
                StringBuilder sBuilder = new StringBuilder();
                foreach (Topic t in Values)
                {
                    sBuilder.Append(sBuilder.Length == 0 ? "(" : ",");
                    sBuilder.Append(t.ID);
                }
                sBuilder.Append(")");

                sAnswer = sBuilder.ToString();
            }

            return sAnswer;
        }
    }
}
