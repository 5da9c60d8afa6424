// Stand-in for System.Data.OleDb, which does not run on Linux: only the members src/ calls, run on
// SQLite by the shared part in StandIn.cs. The OLE DB Provider= keyword is dropped; the rest of the
// string is opened as a SQLite connection string.
using System.Collections.Generic;
using System.Data.Common;
using stubs;

namespace System.Data.OleDb
{
    public enum OleDbType { BigInt, Boolean, Char, Currency, Date, Decimal, Double, Integer, Numeric, Single, VarChar, Variant }

    public class OleDbConnection : StandInConnection
    {
        public OleDbConnection(string connectionString) : base(SemProvider(connectionString))
        {
        }

        private static string SemProvider(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            builder.Remove("Provider");
            return builder.ConnectionString;
        }

        public OleDbTransaction BeginTransaction() => new OleDbTransaction(this);
    }

    public class OleDbTransaction : StandInTransaction
    {
        internal OleDbTransaction(OleDbConnection connection) : base(connection)
        {
        }
    }

    public class OleDbParameter : StandInParameter
    {
        public OleDbParameter(string name, object value) : base(name, value)
        {
        }

        /// <summary>
        /// dbType is ignored here, whereas System.Data.OleDb sets the parameter's OleDbType from
        /// it.
        /// </summary>
        public OleDbParameter(string name, OleDbType dbType) : base(name, null)
        {
        }

        /// <summary>
        /// Only name, value, size and direction are kept here; System.Data.OleDb also stores the
        /// type, nullability, precision, scale, source column and source version.
        /// </summary>
        public OleDbParameter(string name, OleDbType dbType, int size, ParameterDirection direction, bool isNullable, byte precision, byte scale, string sourceColumn, DataRowVersion sourceVersion, object value) : base(name, value, size, direction)
        {
        }
    }

    public class OleDbParameterCollection : StandInParameterCollection<OleDbParameter>
    {
        public OleDbParameter Add(string name, OleDbType dbType) => Add(new OleDbParameter(name, dbType));

        public OleDbParameter Add(string name, OleDbType dbType, int size) => Add(new OleDbParameter(name, dbType) { Size = size });

        public OleDbParameter AddWithValue(string name, object value) => Add(new OleDbParameter(name, value));
    }

    public class OleDbCommand : StandInCommand<OleDbCommand, OleDbConnection, OleDbTransaction, OleDbParameter, OleDbParameterCollection>
    {
        public OleDbDataReader ExecuteReader() => new OleDbDataReader(Results(out _));
    }

    public class OleDbDataReader : StandInDataReader
    {
        internal OleDbDataReader(List<DataTable> results) : base(results)
        {
        }
    }

    public class OleDbDataAdapter : StandInDataAdapter<OleDbCommand>
    {
        public OleDbDataAdapter()
        {
        }

        public OleDbDataAdapter(OleDbCommand command)
        {
            SelectCommand = command;
        }
    }
}
