// Stand-in for SQL Server, as seen through its client libraries: the shared part of the
// System.Data.OleDb and System.Data.SqlClient stand-ins beside this file. Not SQL Server: it hands
// the SQL work on to SQLite. Stored procedures are rows of its own table
// procedures (name, body); their bodies are SQLite SQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace stubs
{
    public abstract class StandInConnection
    {
        internal readonly SqliteConnection Sqlite;
        internal SqliteTransaction Current;

        protected StandInConnection(string connectionString)
        {
            Sqlite = new SqliteConnection(connectionString);
        }

        public ConnectionState State => Sqlite.State;

        public void Open()
        {
            if (State == ConnectionState.Open)
                throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            Sqlite.Open();
            using var create = Sqlite.CreateCommand();
            // Each Open also creates the procedures table when it is absent, which no SQL Server
            // connection does.
            create.CommandText = "CREATE TABLE IF NOT EXISTS procedures (name TEXT PRIMARY KEY, body TEXT)";
            create.ExecuteNonQuery();
        }

        public void Close()
        {
            Current = null;
            Sqlite.Close();
        }
    }

    public abstract class StandInTransaction
    {
        private readonly StandInConnection connection;

        protected StandInTransaction(StandInConnection connection)
        {
            this.connection = connection;
            connection.Current = connection.Sqlite.BeginTransaction();
        }

        public void Commit()
        {
            // A second Commit here finds Current null and throws NullReferenceException, where
            // SqlClient throws InvalidOperationException for a completed transaction.
            connection.Current.Commit();
            connection.Current = null;
        }

        public void Rollback()
        {
            connection.Current.Rollback();
            connection.Current = null;
        }
    }

    public abstract class StandInParameter
    {
        protected StandInParameter(string name, object value, int size = 0, ParameterDirection direction = ParameterDirection.Input)
        {
            ParameterName = name;
            Value = value;
            Size = size;
            Direction = direction;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }
        public int Size { get; set; }

        internal StandInParameter Copy() => (StandInParameter)MemberwiseClone();
    }

    public abstract class StandInParameterCollection<TParameter> : IEnumerable<TParameter> where TParameter : StandInParameter
    {
        internal readonly List<TParameter> Items = new List<TParameter>();

        public int Count => Items.Count;

        public TParameter this[int index] => Items[index];

        public TParameter this[string name] => Items.Find(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new IndexOutOfRangeException("No parameter named '" + name + "' is in this collection.");

        public TParameter Add(TParameter parameter)
        {
            Items.Add(parameter);
            return parameter;
        }

        public void Clear() => Items.Clear();

        internal void CopyTo(StandInParameterCollection<TParameter> other) => Items.ForEach(p => other.Add((TParameter)p.Copy()));

        public IEnumerator<TParameter> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class StandInCommand
    {
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        /// <summary>
        /// Stored but never read, and 0 by default; SqlClient starts at 30 seconds and stops
        /// commands that run longer.
        /// </summary>
        public int CommandTimeout { get; set; }

        internal abstract List<DataTable> Results(out int changed);

        /// <summary>
        /// Whether ? markers in a text command take the parameters in order, as in OLE DB.
        /// </summary>
        internal virtual bool Posicional => true;

        public int ExecuteNonQuery()
        {
            Results(out int changed);
            return changed;
        }

        /// <summary>
        /// Runs the command on the connection, inside its open transaction, and gives every result
        /// as a table. Output parameters take the same-named columns of the first row of the last
        /// result; a procedure's return value is the integer in its column RETURN there, or 0, as
        /// that of one that ends without RETURN.
        /// </summary>
        protected List<DataTable> Run(StandInConnection connection, IEnumerable<StandInParameter> parameters, out int changed)
        {
            var list = new List<StandInParameter>(parameters);
            using var sqlite = connection.Sqlite.CreateCommand();
            // The command's own Transaction property is not consulted: any transaction open on the
            // connection is used. SqlClient instead throws InvalidOperationException when a
            // command on a connection with a pending transaction lacks it.
            sqlite.Transaction = connection.Current;
            var temporarias = new List<string>();
            try
            {
                if (CommandType == CommandType.StoredProcedure)
                {
                    string nome = CommandText.Trim().TrimStart('[').TrimEnd(']');
                    sqlite.CommandText = "SELECT body FROM procedures WHERE name = @name";
                    sqlite.Parameters.AddWithValue("@name", nome);
                    sqlite.CommandText = sqlite.ExecuteScalar() as string ?? throw new InvalidOperationException("Could not find stored procedure '" + nome + "'.");
                    sqlite.Parameters.Clear();
                    foreach (var p in list)
                    {
                        string nomeParam = (p.ParameterName ?? "").TrimStart('@');
                        if (p.Direction == ParameterDirection.ReturnValue)
                            p.Value = 0;
                        else if (p.Value is DataTable tabela)
                            temporarias.Add(Temporaria(connection, nomeParam, tabela));
                        else if (nomeParam != "")
                            sqlite.Parameters.AddWithValue("@" + nomeParam, p.Value);
                    }
                }
                else
                {
                    sqlite.CommandText = Traduzir(CommandText, Posicional, out int marcas);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (marcas > 0 && i < marcas)
                            sqlite.Parameters.AddWithValue("@p" + (i + 1), list[i].Value);
                        else if (marcas == 0 && !string.IsNullOrEmpty(list[i].ParameterName))
                            sqlite.Parameters.AddWithValue("@" + list[i].ParameterName.TrimStart('@'), list[i].Value);
                    }
                }

                var results = new List<DataTable>();
                using (var reader = sqlite.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        var linhas = new List<object[]>();
                        while (reader.Read())
                        {
                            var valores = new object[reader.FieldCount];
                            reader.GetValues(valores);
                            linhas.Add(valores);
                        }
                        var tabela = new DataTable();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string coluna = reader.GetName(i);
                            while (tabela.Columns.Contains(coluna))
                                coluna += "1";
                            var tipos = linhas.Select(l => l[i]).Where(v => v is not DBNull).Select(v => v.GetType()).Distinct().ToList();
                            tabela.Columns.Add(coluna, tipos.Count == 1 ? tipos[0] : typeof(object));
                        }
                        linhas.ForEach(l => tabela.Rows.Add(l));
                        results.Add(tabela);
                    }
                    while (reader.NextResult());
                    changed = reader.RecordsAffected;
                }

                if (results.Count > 0 && results[^1].Rows.Count > 0)
                {
                    var linha = results[^1].Rows[0];
                    foreach (var p in list)
                    {
                        string coluna = (p.ParameterName ?? "").TrimStart('@');
                        if (p.Direction == ParameterDirection.ReturnValue && linha.Table.Columns.Contains("RETURN"))
                            p.Value = Convert.ToInt32(linha["RETURN"]);
                        else if (p.Direction != ParameterDirection.Input && p.Direction != ParameterDirection.ReturnValue && coluna != "" && linha.Table.Columns.Contains(coluna))
                            p.Value = linha[coluna];
                    }
                }
                return results;
            }
            finally
            {
                foreach (string nome in temporarias)
                    Executar(connection, "DROP TABLE temp.\"" + nome + "\"");
            }
        }

        /// <summary>
        /// T-SQL as SQLite takes it: ? markers become @p1, @p2, ... in order where they are
        /// positional, and + beside a string literal becomes ||. Text inside quotes stays as it is.
        /// </summary>
        private static string Traduzir(string sql, bool posicional, out int marcas)
        {
            var saida = new StringBuilder();
            bool aspas = false;
            marcas = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                    aspas = !aspas;
                if (aspas || (c != '?' && c != '+'))
                    saida.Append(c);
                else if (c == '?')
                    saida.Append(posicional ? "@p" + ++marcas : "?");
                else
                    saida.Append(Vizinho(sql, i, -1) == '\'' || Vizinho(sql, i, 1) == '\'' ? "||" : "+");
            }
            return saida.ToString();
        }

        private static char Vizinho(string sql, int i, int passo)
        {
            for (i += passo; i >= 0 && i < sql.Length; i += passo)
            {
                if (!char.IsWhiteSpace(sql[i]))
                    return sql[i];
            }
            return ' ';
        }

        /// <summary>
        /// A DataTable parameter becomes a temporary table of the parameter's name, holding its rows.
        /// </summary>
        private static string Temporaria(StandInConnection connection, string nome, DataTable tabela)
        {
            var colunas = new List<string>();
            var marcas = new List<string>();
            foreach (DataColumn coluna in tabela.Columns)
            {
                colunas.Add("\"" + coluna.ColumnName + "\"");
                marcas.Add("@v" + marcas.Count);
            }
            Executar(connection, "CREATE TEMP TABLE \"" + nome + "\" (" + string.Join(", ", colunas) + ")");
            foreach (DataRow linha in tabela.Rows)
                Executar(connection, "INSERT INTO temp.\"" + nome + "\" VALUES (" + string.Join(", ", marcas) + ")", linha.ItemArray);
            return nome;
        }

        private static void Executar(StandInConnection connection, string sql, params object[] valores)
        {
            using var sqlite = connection.Sqlite.CreateCommand();
            sqlite.Transaction = connection.Current;
            sqlite.CommandText = sql;
            for (int i = 0; i < valores.Length; i++)
                sqlite.Parameters.AddWithValue("@v" + i, valores[i]);
            sqlite.ExecuteNonQuery();
        }
    }

    public abstract class StandInCommand<TCommand, TConnection, TTransaction, TParameter, TCollection> : StandInCommand
        where TCommand : StandInCommand<TCommand, TConnection, TTransaction, TParameter, TCollection>
        where TConnection : StandInConnection
        where TParameter : StandInParameter
        where TCollection : StandInParameterCollection<TParameter>, new()
    {
        public TConnection Connection { get; set; }
        public TTransaction Transaction { get; set; }
        public TCollection Parameters { get; private set; } = new TCollection();

        internal override List<DataTable> Results(out int changed) => Run(Connection, Parameters, out changed);

        public TCommand Clone()
        {
            var clone = (TCommand)MemberwiseClone();
            clone.Parameters = new TCollection();
            Parameters.CopyTo(clone.Parameters);
            return clone;
        }
    }

    public abstract class StandInDataReader
    {
        private readonly DataTableReader reader;

        protected StandInDataReader(List<DataTable> results)
        {
            // Only the first result can be read, and it is already fully in memory; SqlDataReader
            // streams rows and moves to later results with NextResult.
            reader = (results.Count > 0 ? results[0] : new DataTable()).CreateDataReader();
        }

        public bool Read() => reader.Read();

        public object this[string name] => reader[name];
    }

    public abstract class StandInDataAdapter<TCommand> : IDisposable where TCommand : StandInCommand
    {
        public TCommand SelectCommand { get; set; }

        public int Fill(DataTable table)
        {
            var results = SelectCommand.Results(out _);
            if (results.Count > 0)
                table.Merge(results[0]);
            // Returns every row the table holds afterwards, including any it had before;
            // DbDataAdapter.Fill returns only the rows it added or refreshed.
            return table.Rows.Count;
        }

        public int Fill(DataSet set)
        {
            foreach (var tabela in SelectCommand.Results(out _))
                set.Tables.Add(tabela);
            // Returns the number of tables in the set rather than the number of rows filled, which
            // is what DbDataAdapter.Fill returns.
            return set.Tables.Count;
        }

        public void Dispose()
        {
        }
    }
}
