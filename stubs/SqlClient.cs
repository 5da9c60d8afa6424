// Stand-in for System.Data.SqlClient, which needs a SQL Server: only the members src/ calls, run
// on SQLite by the shared part in StandIn.cs. The connection string is opened as a SQLite
// connection string, as it is.
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using stubs;

namespace System.Data.SqlClient
{
    public class SqlConnection : StandInConnection
    {
        public SqlConnection(string connectionString) : base(connectionString)
        {
        }

        public SqlTransaction BeginTransaction() => new SqlTransaction(this);

        public SqlCommand CreateCommand() => new SqlCommand { Connection = this };
    }

    public class SqlTransaction : StandInTransaction
    {
        internal SqlTransaction(SqlConnection connection) : base(connection)
        {
        }
    }

    public class SqlParameter : StandInParameter
    {
        public SqlParameter(string name, object value) : base(name, value)
        {
        }

        public SqlParameter(string name, SqlDbType dbType) : base(name, null)
        {
        }

        public SqlParameter(string name, SqlDbType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) : base(name, value, size, direction)
        {
        }
    }

    public class SqlParameterCollection : StandInParameterCollection<SqlParameter>
    {
        public SqlParameter Add(string name, SqlDbType dbType) => Add(new SqlParameter(name, dbType));

        public SqlParameter Add(string name, SqlDbType dbType, int size) => Add(new SqlParameter(name, dbType) { Size = size });

        public SqlParameter AddWithValue(string name, object value) => Add(new SqlParameter(name, value));
    }

    public class SqlCommand : StandInCommand<SqlCommand, SqlConnection, SqlTransaction, SqlParameter, SqlParameterCollection>
    {
        internal override bool Posicional => false;

        public SqlDataReader ExecuteReader() => new SqlDataReader(Results(out _));

        /// <summary>
        /// The first column of every row of the first result, read as one XML fragment, as FOR XML returns it.
        /// </summary>
        public XmlReader ExecuteXmlReader()
        {
            var results = Results(out _);
            var xml = new StringBuilder();
            if (results.Count > 0)
            {
                foreach (DataRow linha in results[0].Rows)
                    xml.Append(linha[0]);
            }
            return XmlReader.Create(new StringReader(xml.ToString()), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment });
        }
    }

    public class SqlDataReader : StandInDataReader
    {
        internal SqlDataReader(List<DataTable> results) : base(results)
        {
        }
    }

    public class SqlDataAdapter : StandInDataAdapter<SqlCommand>
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(SqlCommand command)
        {
            SelectCommand = command;
        }
    }
}
