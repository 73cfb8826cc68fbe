using System;
using System.Data;
using System.Data.SqlClient;

namespace MagicFolderCreator
{
    /// <summary>
    /// A topic of a Magic Folder: a GlobalID row of Type 3 whose Value is the topic's name.
    /// </summary>
    class Topic
    {
        string value_;
        string id_;

        public Topic(string value)
        {
            value_ = value;
        }

        public string Value
        {
            get { return value_; }
        }

        /// <summary>
        /// The topic's GlobalID, null until Save.
        /// </summary>
        public string ID
        {
            get { return id_; }
        }

        /// <summary>
        /// Find the topic's GlobalID row, or insert it, on the caller's command and transaction.
        /// </summary>
        public void Save(SqlCommand cmd)
        {
            System.Text.StringBuilder topicSQL = new System.Text.StringBuilder();
            topicSQL.Append("	IF EXISTS(SELECT 1 FROM GlobalID WHERE Value=@pValue AND Type=3)");
            topicSQL.Append("	BEGIN	");
            topicSQL.Append("		Select Top 1 GlobalID FROM GlobalID WHERE Value=@pValue AND Type=3");
            topicSQL.Append("	END");
            topicSQL.Append("	ELSE");
            topicSQL.Append("	BEGIN");
            topicSQL.Append("		INSERT INTO GlobalID(Type, Value, LastAccess) VALUES (3, @pValue, GETDATE()) select SCOPE_IDENTITY()");
            topicSQL.Append("	END");
            SqlParameter para = cmd.Parameters.Add("@pValue", SqlDbType.NVarChar, 1000);
            para.Direction = ParameterDirection.Input;
            para.Value = value_;
            cmd.CommandText = topicSQL.ToString();
            object obj = cmd.ExecuteScalar();
            // The caller adds its own parameters to the same command afterwards.
            cmd.Parameters.Remove(para);
            if (obj != null)
            {
                id_ = obj.ToString();
            }
        }
    }
}
