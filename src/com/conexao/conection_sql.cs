/*
 * Runs SQL against a database through one OLE DB connection and command, and also through a
 * separate SqlClient command. It can run raw text, stored procedures, or a SELECT generated from a
 * dbquery description. OpenConection/CloseConection and BeginTransaction/CommitTransaction keep
 * nesting counters, so nested callers share one physical connection and one transaction. Most
 * Execute methods open and close the connection themselves only when no caller holds it.
 * Parameters build up on CM, or on CMSQL for the *SQL methods, through the ParameterAdd family,
 * and the next Execute call uses them. Only gerarQuery clears and rebuilds CM's list, so other
 * callers use ParameterClear between commands.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Xml;

using System.Configuration;

namespace ralvelin.com.conexao
{
    /// <summary>
    /// Every method works through the shared fields below, so parameters, command text and command
    /// type stay on CM from one call to the next until a later call replaces them.
    /// </summary>
    public class conection_sql : conection_i
    {
        #region atributos

        /// <summary>
        /// Depth of nested OpenConection calls: the physical open happens on the step from 0 to 1
        /// and the physical close on the step from 1 to 0.
        /// </summary>
        private int nrConnection = 0;
        /// <summary>
        /// Depth of nested BeginTransaction calls; only the outermost begin starts TR and only the
        /// commit that brings this back to 0 commits it.
        /// </summary>
        private int nrTransaction = 0;
        /// <summary>
        /// Set by RollbackTransaction and cleared on a physical open or an outermost begin, so
        /// outer callers can learn that an inner level rolled back.
        /// </summary>
        private bool m_IsTransactionRollBack;

        /// <summary>
        /// OLE DB connection used by every method except the *SQL ones, ExecuteProcSQL and
        /// ExecuteProcedureXML.
        /// </summary>
        private OleDbConnection CN = null;
        /// <summary>
        /// Transaction started by the outermost BeginTransaction; it stays attached to CM until
        /// commit or rollback sets CM.Transaction back to null.
        /// </summary>
        private OleDbTransaction TR = null;
        /// <summary>
        /// Shared OLE DB command; the ParameterAdd overloads append to its Parameters, and the
        /// Execute methods run it with whatever list is there.
        /// </summary>
        public OleDbCommand CM = null;
        /// <summary>
        /// Snapshot of CM taken at the start of gerarQuery. Filter and join values are looked up
        /// here by name while CM's own list is rebuilt in placeholder order.
        /// </summary>
        public OleDbCommand CMtemp = null;
        /// <summary>
        /// Second snapshot gerarQuery takes when a join parameter has to be slotted in ahead of
        /// parameters that CM already holds again.
        /// </summary>
        public OleDbCommand CMtempref = null;
        /// <summary>
        /// Adapter created on a physical open and disposed on a physical close; the fill methods
        /// replace it with one bound to CM.
        /// </summary>
        private OleDbDataAdapter DA = null;
        /// <summary>
        /// Reader opened by ExecuteQueryDR and consumed through DR_Read and DR_Item.
        /// </summary>
        private OleDbDataReader DR = null;

        /// <summary>
        /// SqlClient command kept apart from CM; the *SQL parameter methods fill it, and
        /// ExecuteProcSQL and ExecuteProcedureXML run it.
        /// </summary>
        public SqlCommand CMSQL = null;
        /// <summary>
        /// Replaced by a new SqlConnection from the CON_SQL connection string on each
        /// ExecuteProcSQL or ExecuteProcedureXML call.
        /// </summary>
        public SqlConnection CNSQL = null;
        public SqlDataReader DRSQL = null;
        /// <summary>
        /// Adapter for ExecuteProcSQL, disposed and set to null after each fill.
        /// </summary>
        private SqlDataAdapter DASQL = null;

        private string ConString = "";

        #endregion

        /// <summary>
        /// Builds the connection and command but does not open anything; OpenConection or one of
        /// the Execute methods opens CN later.
        /// </summary>
        public conection_sql(info info)
        {
            ConString = info.provider;
            CN = new OleDbConnection(info.provider);
            CM = new OleDbCommand();
            CM.Connection = CN;
            // CommandTimeout is in seconds, so 4000 allows a command to run about 66 minutes
            // before the provider cancels it.
            CM.CommandTimeout = 4000;
            // CMSQL gets no connection here; each SQL method attaches a new one before running.
            CMSQL = new SqlCommand();
        }

        #region conectar

        /// <summary>
        /// Nesting-aware open. For example, three nested calls raise nrConnection to 3, but CN.Open
        /// runs only on the first.
        /// </summary>
        public void OpenConection()
        {
            if (nrConnection == 0)
            {
                DA = new OleDbDataAdapter();
                CN.Open();
                CM.Connection = CN;

                // A freshly opened connection starts with no transaction counted and the rollback
                // flag cleared.
                nrTransaction = 0;
                m_IsTransactionRollBack = false;
            }

            ++nrConnection;
        }

        /// <summary>
        /// Nesting-aware close. After two opens, the first close leaves nrConnection at 1 and does
        /// nothing else; the second close brings it to 0 and closes CN.
        /// </summary>
        public void CloseConection()
        {
            --nrConnection;

            if (nrConnection == 0)
            {
                CN.Close();

                if (DA != null)
                {
                    DA.Dispose();
                    DA = null;
                }

                // This check runs after CN is already closed, so the exception reports
                // transactions left open on a connection that no longer exists. nrTransaction
                // keeps its value.
                if (nrTransaction != 0)
                    throw new Exception("Conexão com banco de dados foi fechada, mas existe(m) " + nrTransaction.ToString() + " transação(ões) pendente(s).");
            }
        }

        #endregion

        #region QUERY

        /// <summary>
        /// Turns a dbquery into one SELECT string and rebuilds CM.Parameters so that their order
        /// matches the ? placeholders, which OLE DB binds by position. Tables are visited in order:
        /// a first pass over each table's fields adds its join conditions to the FROM text, and a
        /// second pass adds SELECT columns and WHERE conditions. Parameter values are looked up in
        /// the snapshot CMtemp by the key "table.field", with ".." turned back into ".". An entre
        /// filter reads two keys, with suffixes 1 and 2.
        /// </summary>
        private string gerarQuery(dbquery query)
        {
            string sql = ""; //frase sql
            string col = ""; //colunas
            string col_2 = ""; //colunas
            string whe = ""; //Where
            // The first condition written gets "where" and each later one gets "and".
            string wheseq = "where"; //para saber se
            // Collects the whole FROM clause, including the joins and their ON conditions.
            string seqF = "from"; //para saber as linhas do From
            // Reset to "on" for each table, so a table's first join condition opens with ON and
            // the rest with AND.
            string seqW = "on"; //para saber as linhas do where
            // Counts the join fields that compare with c.refnome so far; the reinsertion at 119
            // uses it as the slot where the next join parameter goes.
            int seqp = 0;//para contar os parametros
            // Snapshot first, then clear: the caller's named parameters survive only in CMtemp,
            // and CM is filled again in the order the placeholders appear in the text.
            CMtemp = CM.Clone();
            CM.Parameters.Clear();
            // Counts parameters that the join branch appended straight onto CM, to tell whether
            // filter parameters were added after them.
            int np = 0;
            foreach (tabela t in query._conteudo.tabelas)
            {
                // Turns every dot into a double dot and writes the result back to the caller's
                // object. "db.t" becomes "db..t", and "db..t" first becomes "db.t" and then
                // "db..t" again, so repeated calls give the same name.
                t.nome = t.nome.Replace("..", ".").Replace(".", "..");
                // t.join goes in verbatim ahead of the table name.
                seqF = seqF + " " + t.join + " " + t.nome;
                seqW = "on";
                foreach (campo c in t.campos)
                {
                    // Only reference fields add ON conditions in this first pass.
                    if (c.referencia)
                    {
                        // Column-to-column join: compares with reftabela.refnome and needs no
                        // parameter.
                        if (c.reftabela != "")
                        {
                            seqF = seqF + " " + seqW + " " + t.nome + "." + c.nome + " = " + c.reftabela + "." + c.refnome;
                            seqW = "and";
                        }
                        else
                        {
                            // The right-hand side is c.refnome as written, and the matching value
                            // from CMtemp is copied into CM. Join text comes before the WHERE text
                            // in the final SQL, so this value has to sit ahead of any filter value
                            // already added.
                            seqF = seqF + " " + seqW + " " + t.nome + "." + c.nome + " = " + c.refnome;
                            seqW = "and";

                            // Filter values from earlier tables are already on CM, so CM is
                            // rebuilt with this field's value inserted after the first seqp
                            // entries. With seqp=1 and CM=[join0, filterA], the rebuilt list is
                            // [join0, new, filterA].
                            if (CM.Parameters.Count > np)
                            {
                                CMtempref = CM.Clone();
                                CM.Parameters.Clear();
                                int tempp = seqp;
                                foreach (OleDbParameter tempfiltro1 in CMtempref.Parameters)
                                {
                                    if (tempp == 0)
                                        CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].Value);
                                    tempp--;
                                    if (c.tipoFiltro == dbquery.tipoFiltro.entre)
                                        CM.Parameters.AddWithValue(tempfiltro1.ParameterName + "1", tempfiltro1.Value);
                                    CM.Parameters.AddWithValue(tempfiltro1.ParameterName, tempfiltro1.Value);
                                }
                            }
                            else
                            {
                                // An entre reference carries two values, keyed with suffixes 1 and
                                // 2, added in that order.
                                if (c.tipoFiltro == dbquery.tipoFiltro.entre)
                                {
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value);
                                    ++np;
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value);
                                    ++np;
                                }
                                else {
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].Value);
                                    ++np;
                                }
                            }

                            ++seqp;
                        }
                    }
                }

                foreach (campo c in t.campos)
                {
                    // textolivre goes into the column list verbatim as its own expression.
                    if (c.textolivre != null)
                    {
                        col += col_2 + c.textolivre;
                    }
                    else if ((c.referencia | c.filtro))
                    {
                        // A reference or filter field is selected only when retorna is true and no
                        // column ending in ".NAME" is already in the list. The check ignores case,
                        // so the same field name from another table is also skipped.
                        if (c.retorna == true & col.ToUpper().IndexOf("." + c.nome.ToUpper()) == -1)
                            col += col_2 + t.nome + "." + c.nome;
                    }
                    else if ((col.ToUpper().IndexOf((t.nome + "." + c.nome + ",").ToUpper()) == -1))
                        col += col_2 + t.nome + "." + c.nome;

                    // Once the list holds something, every later column is preceded by a comma.
                    if (col != "")
                        col_2 = ",";

                    if (c.filtro)
                    {
                        Boolean test = true;

                        try
                        {
                            // conteudo and completo filters carry their own SQL text and take no
                            // parameter. entre always continues. Other types continue only when
                            // the snapshot value is non-null.
                            if (c.tipoFiltro == dbquery.tipoFiltro.conteudo || c.tipoFiltro == dbquery.tipoFiltro.completo)
                                test = true;
                            else
                            {
                                if (c.tipoFiltro == dbquery.tipoFiltro.entre)
                                    test = true;
                                else
                                {
                                    // A null Value marks a filter as not supplied: no parameter
                                    // and no WHERE condition are emitted. The nullable-number and
                                    // DateTime ParameterAdd overloads store null for a missing
                                    // value, so such filters drop out. A null string is stored as
                                    // "" and ParameterNull stores DBNull, so those filters are
                                    // kept.
                                    test = CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].Value != null;
                                }

                                if (test == true)
                                {
                                    if (c.tipoFiltro == dbquery.tipoFiltro.entre)
                                    {
                                        // Each entre bound is copied only when it is non-null; the
                                        // WHERE text at 241 follows the same cases.
                                        if (CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value != null)
                                        {
                                            CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value);
                                            // Renaming each copy to ? right after it is added
                                            // means a later lookup by the same key in CM finds the
                                            // newest entry instead of an older one.
                                            CM.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].ParameterName = "?";
                                        }

                                        if (CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value != null)
                                        {
                                            CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value);
                                            CM.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].ParameterName = "?";
                                        }
                                    }
                                    else {
                                        CM.Parameters.AddWithValue(CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].ParameterName, CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome].Value);
                                        CM.Parameters[t.nome.Replace("..", ".") + "." + c.nome].ParameterName = "?";
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // A missing key makes the OleDbParameterCollection indexer throw; any
                            // such failure in this block comes out as this single generic
                            // exception, and the original error is dropped.
                            throw new Exception("Gerador de query - Parametro inválido.");
                        }

                        if (test == true)
                        {
                            // tipo is used only by the like branch and the general branch at 278.
                            String tipo = "";
                            //Verifica o tipo de filtro selecionado
                            if (c.tipoFiltro == dbquery.tipoFiltro.igual)
                                tipo = @"=";
                            else if (c.tipoFiltro == dbquery.tipoFiltro.like)
                                tipo = "like";
                            else if (c.tipoFiltro == dbquery.tipoFiltro.maior)
                                tipo = ">";
                            else if (c.tipoFiltro == dbquery.tipoFiltro.menor)
                                tipo = "<";
                            else if (c.tipoFiltro == dbquery.tipoFiltro.diferente)
                                tipo = "<>";

                            //where
                            //banco de dados sqlserver
                            if (c.tipoFiltro == dbquery.tipoFiltro.like)
                            {
                                // Case-insensitive contains match built with SQL Server's + string
                                // concatenation. A value of "ab" matches a column holding "xABy".
                                whe = whe + " " + wheseq + "  upper(" + t.nome + "." + c.nome + ") " + tipo + " '%' + UPPER(?) + '%'";
                                wheseq = "and";
                            }
                            else if (c.tipoFiltro == dbquery.tipoFiltro.entre)
                            {

                                // entre: both bounds give an inclusive range, e.g. 10 and 20 give
                                // "col >= ? and col <= ?" bound to 10 and 20. If only one bound is
                                // present it becomes an equality, and with neither bound no
                                // condition is added.
                                if (CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value != null & CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value != null)
                                {
                                    whe = whe + " " + wheseq + " " + t.nome + "." + c.nome + " >= ? and " + t.nome + "." + c.nome + " <= ?";
                                    wheseq = "and";
                                }

                                if (CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value == null & CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value != null)
                                {
                                    whe = whe + " " + wheseq + " " + t.nome + "." + c.nome + " = ? ";
                                    wheseq = "and";
                                }

                                if (CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "1"].Value != null & CMtemp.Parameters[t.nome.Replace("..", ".") + "." + c.nome + "2"].Value == null)
                                {

                                    whe = whe + " " + wheseq + " " + t.nome + "." + c.nome + " = ? ";
                                    wheseq = "and";
                                }

                            }
                            else if (c.tipoFiltro == dbquery.tipoFiltro.em)
                            {
                                // A single placeholder, so whatever value is bound goes inside IN
                                // as one value.
                                whe = whe + " " + wheseq + " " + t.nome + "." + c.nome + " in (?)";
                                wheseq = "and";
                            }
                            else if (c.tipoFiltro == dbquery.tipoFiltro.completo)
                            {
                                // completo and conteudo both add c.conteudo verbatim as the
                                // condition.
                                whe = whe + " " + wheseq + " " + c.conteudo;
                                wheseq = "and";
                            }
                            else if (c.tipoFiltro == dbquery.tipoFiltro.conteudo)
                            {
                                whe = whe + " " + wheseq + " " + c.conteudo;
                                wheseq = "and";
                            }
                            else
                            {
                                // igual, maior, menor and diferente become "table.field op ?".
                                whe = whe + " " + wheseq + " " + t.nome + "." + c.nome + " " + tipo + " ?";
                                wheseq = "and";
                            }
                        }

                    }
                }
            }

            // Paging numbers the rows by the first ordering entry only, so query._ordenacao.ordem
            // needs at least one element here.
            if (query.paginacao)
            {
                //---banco de dados do sqlserver
                if (query.somar.Length == 0)
                {
                    // The two prepends run in this order, so with ordem[0] = ("t..id","desc") the
                    // list begins " COUNT(*) OVER() AS QTDE_REGISTROS,  ROW_NUMBER() OVER(ORDER BY
                    // t..id desc) AS RNUM , ".
                    col = " ROW_NUMBER() OVER(ORDER BY " + query._ordenacao.ordem[0].campo + " " + query._ordenacao.ordem[0].tipo + ") AS RNUM , " + col;
                    col = " COUNT(*) OVER() AS QTDE_REGISTROS, " + col;
                }
                else
                {
                    col = " ROW_NUMBER() OVER(ORDER BY " + query._ordenacao.ordem[0].campo + " " + query._ordenacao.ordem[0].tipo + ") AS RNUM , " + col;
                    // somar goes inside SUM(...) OVER() verbatim, giving every row the grand total
                    // in column SOMA next to the row count.
                    col = " SUM(" + query.somar + ") OVER() SOMA, COUNT(*) OVER() AS QTDE_REGISTROS, " + col;
                }
            }
            else
            {
                // DISTINCT is applied only without paging.
                if (query.distinct)
                    col = " distinct " + col;
            }

            // seqF already starts with "from", and whe starts with " where" when any condition was
            // written.
            sql = "select " + col + " " + seqF + whe;

            if (query.paginacao)
            {
                // Wraps the query and keeps rows whose RNUM lies between paginacaoini and
                // paginacaofim inclusive, e.g. 51 and 100 give the second page of 50. It also
                // returns those bounds, the total count and a fixed 150 as columns.
                sql = "SELECT " + query.paginacaoini + " AS PRIMEIRO, " + query.paginacaofim + " AS ULTIMO, QTDE_REGISTROS AS TOTAL,150 QUANTIDADE, RST.* FROM (" + sql;
                sql = sql + ") RST WHERE RNUM BETWEEN " + query.paginacaoini + " AND " + query.paginacaofim;
            }
            else if (query._ordenacao.ordem.Count > 0)
            {                
                // Joins every ordering entry as "campo tipo," and then drops the last comma:
                // [("a","asc"),("b","desc")] gives "a asc,b desc".
                string fOrder = "";
                for (int o = 0; o < query._ordenacao.ordem.Count; o++)
                {
                    fOrder = fOrder + query._ordenacao.ordem[o].campo + " " + query._ordenacao.ordem[o].tipo + ",";
                }
                fOrder = fOrder.Substring(0, fOrder.Length - 1);                

                sql = sql + " ORDER BY " + fOrder + " ";
            }

            return sql;
        }
        #endregion

        #region transação

        /// <summary>
        /// Only the outermost call opens a connection level and starts TR; nested calls only raise
        /// the count.
        /// </summary>
        public void BeginTransaction()
        {
            if (nrTransaction == 0)
            {
                // This adds one to nrConnection. Neither CommitTransaction nor RollbackTransaction
                // calls CloseConection, so that level stays counted until the caller closes it.
                OpenConection();
                TR = CN.BeginTransaction();
                CM.Transaction = TR;

                m_IsTransactionRollBack = false;
            }

            ++nrTransaction;
        }

        /// <summary>
        /// Two begins bring the count to 2. The first commit leaves 1 and does nothing; the second
        /// reaches 0 and commits TR. A commit with no open transaction goes to -1 and throws.
        /// </summary>
        public void CommitTransaction()
        {
            --nrTransaction;

            if (nrTransaction == 0)
            {
                TR.Commit();
                CM.Transaction = null;
            }
            else if (nrTransaction < 0)
                throw new Exception("Quantidade inválida de transações registrada.");
        }

        /// <summary>
        /// A rollback at any depth undoes the whole transaction and sets the count to 0. The flag
        /// lets the outer levels find out through IsTransactionRollBack.
        /// </summary>
        public void RollbackTransaction()
        {
            if (nrTransaction > 0)
            {
                TR.Rollback();
                CM.Transaction = null;
                m_IsTransactionRollBack = true;
            }
            
            nrTransaction = 0;
        }

        public bool IsTransactionRollBack()
        {
            return m_IsTransactionRollBack;
        }

        #endregion

        #region Parameter

        /// <summary>
        /// The Execute methods other than the dbquery one keep CM's parameters, so this runs
        /// between unrelated commands.
        /// </summary>
        public void ParameterClear()
        {
            CM.Parameters.Clear();
        }

        /// <summary>
        /// Stores DBNull rather than null, so gerarQuery treats the filter as supplied.
        /// </summary>
        public void ParameterNull(String paramName)
        {
            CM.Parameters.Add(new OleDbParameter(paramName, DBNull.Value));
        }

        /// <summary>
        /// The Type passed to AddWithValue is only a first value; it is replaced at once by the
        /// cell's content, and that becomes the parameter's value. Row or column indexes out of
        /// range throw from DataTable.
        /// </summary>
        public void ParameterAdd(ref DataTable DT, int row, int fld)
        {
            // The name is empty, so this parameter can only be matched by position.
            CM.Parameters.AddWithValue("", DT.Rows[row][fld].GetType()).Value = DT.Rows[row][fld];
        }

        public void ParameterAdd(DataRow DR, String fld)
        {
            CM.Parameters.AddWithValue("", DR[fld].GetType()).Value = DR[fld];
        }

        public void ParameterAdd(Type paramType, Object paramValue)
        {
            CM.Parameters.AddWithValue("", paramType).Value = paramValue;
        }

        /// <summary>
        /// A null text becomes a VarChar parameter of size 60 whose value ends up as "". The DBNull
        /// set first is overwritten on the next line.
        /// </summary>
        public void ParameterAdd(string paramName, string Texto)
        {
            if (Texto != null)
                CM.Parameters.AddWithValue(paramName, typeof(System.String)).Value = Texto;
            else
            {
                CM.Parameters.Add(new OleDbParameter(paramName, OleDbType.VarChar, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = "";
            }
        }

        /// <summary>
        /// Routes long, int, DateTime and double, plain or nullable, to the typed overloads. valor
        /// has to be boxed as exactly that value type or be null; for example, type long with a
        /// boxed int throws InvalidCastException at the cast. Every other type goes in as given.
        /// </summary>
        public void ParameterAdd(string paramName, Type type, Object valor)
        {
            if (type == typeof(System.Nullable<long>) || type == typeof(long))
                this.ParameterAdd(paramName, (System.Nullable<long>)valor);
            else if (type == typeof(System.Nullable<int>) || type == typeof(int))
                this.ParameterAdd(paramName, (System.Nullable<int>)valor);
            else if (type == typeof(System.Nullable<DateTime>) || type == typeof(DateTime))
                this.ParameterAdd(paramName, (System.Nullable<DateTime>)valor);
            else if (type == typeof(System.Nullable<double>) || type == typeof(double))
                this.ParameterAdd(paramName, (System.Nullable<double>)valor);
            else
                CM.Parameters.AddWithValue(paramName, type).Value = valor;
        }

        /// <summary>
        /// Rebuilds the value to whole seconds: 10:15:30.750 becomes 10:15:30 and the result has an
        /// unspecified Kind. A null value stays null, which gerarQuery reads as a filter not
        /// supplied.
        /// </summary>
        public void ParameterAdd(string paramName, System.Nullable<DateTime> valor)
        {
            if (valor.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(System.DateTime)).Value = new DateTime(valor.Value.Year, valor.Value.Month, valor.Value.Day, valor.Value.Hour, valor.Value.Minute, valor.Value.Second);
            }
            else
            {
                CM.Parameters.AddWithValue(paramName, typeof(System.DateTime)).Value = valor;
            }
        }

        /// <summary>
        /// For null, an Integer parameter is declared and its value ends as null. The
        /// procedure-running methods turn null into DBNull before executing, and gerarQuery drops
        /// such a filter.
        /// </summary>
        public void ParameterAdd(string paramName, System.Nullable<int> Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(System.Int32)).Value = Number;
            }
            else
            {
                CM.Parameters.Add(new OleDbParameter(paramName, OleDbType.Integer, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }
        }

        /// <summary>
        /// Same null handling as the int overload, with OleDbType.Double.
        /// </summary>
        public void ParameterAdd(string paramName, System.Nullable<double> Number)
        {
            if (Number.HasValue)
                CM.Parameters.AddWithValue(paramName, typeof(System.Double)).Value = Number;
            else
            {

                CM.Parameters.Add(new OleDbParameter(paramName, OleDbType.Double, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }
        }

        /// <summary>
        /// typeof(Double) is only a first value; the decimal replaces it. A null decimal is
        /// declared as OleDbType.Double.
        /// </summary>
        public void ParameterAdd(string paramName, System.Nullable<decimal> Number)
        {
            if (Number.HasValue)
                CM.Parameters.AddWithValue(paramName, typeof(System.Double)).Value = Number;
            else
            {
                CM.Parameters.Add(new OleDbParameter(paramName, OleDbType.Double, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }
        }

        /// <summary>
        /// Same null handling as the int overload, with OleDbType.BigInt.
        /// </summary>
        public void ParameterAdd(string paramName, System.Nullable<long> Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(System.Int64)).Value = Number;
            }
            else
            {
                CM.Parameters.Add(new OleDbParameter(paramName, OleDbType.BigInt, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }
        }

        /// <summary>
        /// Same effect as ParameterNull.
        /// </summary>
        public void ParameterAdd(string paramName)
        {
            CM.Parameters.Add(new OleDbParameter(paramName, DBNull.Value));
        }

        /// <summary>
        /// Always declares an Integer return-value parameter, whatever paramType is.
        /// </summary>
        public void ParameterReturnAdd(String sName, Type paramType)
        {
            CM.Parameters.Add(sName, OleDbType.Integer).Direction = ParameterDirection.ReturnValue;
        }

        /// <summary>
        /// A VarChar output parameter; size limits how many characters come back.
        /// </summary>
        public void ParameterReturnAdd(String sName, Int32 size)
        {
            CM.Parameters.Add(sName, OleDbType.VarChar, size).Direction = ParameterDirection.Output;
        }

        /// <summary>
        /// The match on sReturnType is exact and case-sensitive; any other text, such as "integer",
        /// falls to Integer.
        /// </summary>
        public void ParameterReturnAdd(String sName, Type paramType, String sReturnType)
        {
            switch (sReturnType)
            {
                case "Integer":
                    CM.Parameters.Add(sName, OleDbType.Integer).Direction = ParameterDirection.ReturnValue;
                    break;
                case "VarChar":
                    CM.Parameters.Add(sName, OleDbType.VarChar).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Boolean":
                    CM.Parameters.Add(sName, OleDbType.Boolean).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Char":
                    CM.Parameters.Add(sName, OleDbType.Char).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Currency":
                    CM.Parameters.Add(sName, OleDbType.Currency).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Date":
                    CM.Parameters.Add(sName, OleDbType.Date).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Decimal":
                    CM.Parameters.Add(sName, OleDbType.Decimal).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Double":
                    CM.Parameters.Add(sName, OleDbType.Double).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Numeric":
                    CM.Parameters.Add(sName, OleDbType.Numeric).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Single":
                    CM.Parameters.Add(sName, OleDbType.Single).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Variant":
                    CM.Parameters.Add(sName, OleDbType.Variant).Direction = ParameterDirection.ReturnValue;
                    break;
                default:
                    CM.Parameters.Add(sName, OleDbType.Integer).Direction = ParameterDirection.ReturnValue;
                    break;
            }
        }

        #endregion

        #region Consulta

        /// <summary>
        /// The SQL is generated first because gerarQuery rebuilds CM.Parameters. The connection is
        /// opened and closed here only when nobody holds it; inside BeginTransaction it is reused
        /// and CM carries TR.
        /// </summary>
        public DataTable ExecuteQuery(dbquery Query)
        {
            String sQuery = gerarQuery(Query);

            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            DataTable dt = new DataTable();
            CM.CommandType = CommandType.Text;
            CM.CommandText = sQuery;
            // Each fill makes a new adapter over CM, replacing the one kept in DA.
            DA = new OleDbDataAdapter(CM);
            DA.Fill(dt);
            DA.Dispose();

            if (dbAberto)
            {
                CloseConection();
            }

            return dt;
        }

        /// <summary>
        /// Runs raw text with whatever parameters are already on CM, bound by position.
        /// </summary>
        public DataTable ExecuteQuery(string Query)
        {
            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            DataTable dt = new DataTable();
            CM.CommandType = CommandType.Text;
            CM.CommandText = Query;

            DA = new OleDbDataAdapter(CM);
            DA.Fill(dt);
            DA.Dispose();

            if (dbAberto)
            {
                CloseConection();
            }

            return dt;
        }

   

        /// <summary>
        /// Runs a stored procedure on a new SqlClient connection from the CON_SQL setting and joins
        /// every top-level XML node it returns into one string. It does not use CN or the counters.
        /// </summary>
        public String ExecuteProcedureXML(String sQuery)
        {
            CNSQL = new SqlConnection(ConfigurationManager.ConnectionStrings["CON_SQL"].ConnectionString);
            CMSQL.Connection = CNSQL;
            CMSQL.CommandTimeout = 4000;
            // The whole name is wrapped in a single pair of brackets: sp_x becomes [sp_x].
            sQuery = "[" + sQuery + "]";
            CNSQL.Open();
            CMSQL.Connection = CNSQL;
            CMSQL.CommandText = sQuery;
            CMSQL.CommandType = CommandType.StoredProcedure;

            CMSQL.CommandText = sQuery;

            XmlReader DRSQLxml = CMSQL.ExecuteXmlReader();

            string sLinha = "";
            DRSQLxml.Read();

            // ReadOuterXml returns the current node and moves past it, so the loop ends at end of
            // file. An empty result returns "".
            while ((DRSQLxml.ReadState != System.Xml.ReadState.EndOfFile))
            {
                sLinha = sLinha + DRSQLxml.ReadOuterXml();
            }

            DRSQLxml.Close();
            CNSQL.Close();

            return sLinha;
        }

        /// <summary>
        /// Runs a stored procedure on a new SqlClient connection with CMSQL's parameters and
        /// returns the first result set. It throws if the procedure returns no result set.
        /// </summary>
        public DataTable ExecuteProcSQL(String sQuery)
        {
            CNSQL = new SqlConnection(ConfigurationManager.ConnectionStrings["CON_SQL"].ConnectionString);
            CMSQL.Connection = CNSQL;
            CMSQL.CommandTimeout = 4000;

            DataSet DS = new DataSet();
            DataTable DT = new DataTable();

            sQuery = "[" + sQuery + "]";

            DS.Clear();
            DS.EnforceConstraints = false;

            // SqlClient does not send a parameter whose Value is null, so nulls become DBNull
            // before the call.
            for (int i = 0; i < CMSQL.Parameters.Count; i++)
            {
                if (CMSQL.Parameters[i].Value == null)
                {
                    CMSQL.Parameters[i].Value = DBNull.Value;
                }
            }

            CNSQL.Open();
            CMSQL.Connection = CNSQL;
            CMSQL.CommandText = sQuery;
            CMSQL.CommandType = CommandType.StoredProcedure;

            CMSQL.CommandText = sQuery;

            DASQL = new SqlDataAdapter(CMSQL);

            DASQL.Fill(DS);
            DT = DS.Tables[0];

            DS.Dispose();
            DS = null;

            DASQL.Dispose();
            DASQL = null;

            CNSQL.Close();

            return DT;
        }

        /// <summary>
        /// The SqlClient twin of ParameterClear, for CMSQL.
        /// </summary>
        public void ParameterClearSQL()
        {
            CMSQL.Parameters.Clear();
        }

        public void ParameterNullSQL(String paramName)
        {
            CMSQL.Parameters.Add(new SqlParameter(paramName, DBNull.Value));
        }

        /// <summary>
        /// Same approach as the OLE DB overload: the Type is only a first value, replaced by the
        /// cell.
        /// </summary>
        public void ParameterAddSQL(ref DataTable DT, int row, int fld)
        {
            CMSQL.Parameters.AddWithValue("", DT.Rows[row][fld].GetType()).Value = DT.Rows[row][fld];
        }

        public void ParameterAddSQL(DataRow DR, String fld)
        {
            CMSQL.Parameters.AddWithValue("", DR[fld].GetType()).Value = DR[fld];
        }

        public void ParameterAddSQL(Type paramType, Object paramValue)
        {
            CMSQL.Parameters.AddWithValue("", paramType).Value = paramValue;
        }

        /// <summary>
        /// As in the OLE DB version, a null text is sent as "" in a VarChar(60) parameter.
        /// </summary>
        public void ParameterAddSQL(string paramName, string Texto)
        {
            if (Texto != null)
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.String)).Value = Texto;
            else
            {
                CMSQL.Parameters.Add(new SqlParameter(paramName, SqlDbType.VarChar, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CMSQL.Parameters[paramName].Value = "";
            }
        }

        /// <summary>
        /// Routes like the OLE DB dispatcher, except that double is added here directly with no
        /// typed overload. valor must be boxed as exactly the matching type or be null.
        /// </summary>
        public void ParameterAddSQL(string paramName, Type type, Object valor)
        {
            if (type == typeof(System.Nullable<long>) || type == typeof(long))
                this.ParameterAddSQL(paramName, (System.Nullable<long>)valor);
            else if (type == typeof(System.Nullable<int>) || type == typeof(int))
                this.ParameterAddSQL(paramName, (System.Nullable<int>)valor);
            else if (type == typeof(System.Nullable<DateTime>) || type == typeof(DateTime))
                this.ParameterAddSQL(paramName, (System.Nullable<DateTime>)valor);
            else if (type == typeof(System.Nullable<double>) || type == typeof(double))
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.Double)).Value = (System.Nullable<double>)valor;
            else
                CMSQL.Parameters.AddWithValue(paramName, type).Value = valor;
        }

        /// <summary>
        /// Rounds the value down to whole seconds, as the OLE DB version does.
        /// </summary>
        public void ParameterAddSQL(string paramName, System.Nullable<DateTime> valor)
        {
            if (valor.HasValue)
            {
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.DateTime)).Value = new DateTime(valor.Value.Year, valor.Value.Month, valor.Value.Day, valor.Value.Hour, valor.Value.Minute, valor.Value.Second);
            }
            else
            {
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.DateTime)).Value = valor;
            }
        }

        /// <summary>
        /// A null leaves Value null; ExecuteProcSQL turns it into DBNull before running.
        /// </summary>
        public void ParameterAddSQL(string paramName, System.Nullable<int> Number)
        {
            if (Number.HasValue)
            {
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.Int32)).Value = Number;
            }
            else
            {
                CMSQL.Parameters.Add(new SqlParameter(paramName, SqlDbType.Int, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CMSQL.Parameters[paramName].Value = null;
            }
        }

        public void ParameterAddSQL(string paramName, System.Nullable<long> Number)
        {
            if (Number.HasValue)
            {
                CMSQL.Parameters.AddWithValue(paramName, typeof(System.Int64)).Value = Number;
            }
            else
            {
                CMSQL.Parameters.Add(new SqlParameter(paramName, SqlDbType.BigInt, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CMSQL.Parameters[paramName].Value = null;
            }
        }

        public void ParameterAddSQL(string paramName)
        {
            CMSQL.Parameters.Add(new SqlParameter(paramName, DBNull.Value));
        }

        public void ParameterAddSQL(String paramName, bool data)
        {
            CMSQL.Parameters.AddWithValue(paramName, typeof(System.Boolean)).Value = data;
        }

        /// <summary>
        /// With SqlClient, a DataTable value makes AddWithValue infer a Structured parameter, that
        /// is, a table-valued parameter.
        /// </summary>
        public void ParameterAddSQL(String paramName, DataTable data)
        {
            CMSQL.Parameters.AddWithValue(paramName, data);
        }

        /// <summary>
        /// Opens CN directly, without the counter, and runs sQuery as a stored procedure into DR.
        /// Calling it while CN is already open throws from OleDbConnection.Open. After it, callers
        /// loop on DR_Read and DR_Item, and call DR_finaliza if they stop early.
        /// </summary>
        public Boolean ExecuteQueryDR(string sQuery)
        {
            CN.Open();
            CM.Connection = CN;
            CM.CommandText = sQuery;
            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            DR = CM.ExecuteReader();

            return true;
        }

        /// <summary>
        /// Closes CN as soon as the rows run out, so a loop that reads to the end needs no
        /// DR_finaliza.
        /// </summary>
        public Boolean DR_Read()
        {
            if (DR.Read())
            {
                return true;
            }
            else
            {
                CN.Close();
                return false;
            }
        }

        /// <summary>
        /// Valid only after DR_Read has returned true.
        /// </summary>
        public Object DR_Item(String Campo)
        {
            return DR[Campo];
        }

        /// <summary>
        /// Closes CN only if it is open and leaves nrConnection unchanged.
        /// </summary>
        public void DR_finaliza()
        {
            if (CN.State == ConnectionState.Open)
            {
                CN.Close();
            }
        }

        #endregion

        #region Function

        /// <summary>
        /// Runs sQuery as a stored procedure without brackets and returns the count that
        /// ExecuteNonQuery reports.
        /// </summary>
        public Int32 ExecuteFunction(String sQuery)
        {
            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

        #endregion

        #region Procedure

        /// <summary>
        /// Runs a bracketed stored procedure with an extra P_RETORNO output parameter (VarChar
        /// 200). An empty P_RETORNO returns the affected-row count. Text containing RET has RET
        /// removed and the rest parsed: "RET42" gives 42, and "RET" alone makes Convert.ToInt32
        /// throw. Any other text closes the connection if it was opened here and is thrown as the
        /// exception message.
        /// </summary>
        public Int32 ExecuteProcedure(String sQuery)
        {
            sQuery = "[" + sQuery + "]";
            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.Parameters.Add("P_RETORNO", OleDbType.VarChar, 200).Direction = ParameterDirection.Output;

            // The provider does not send a null Value, so nulls become DBNull.
            for (int i = 0; i < CM.Parameters.Count; i++)
            {
                if (CM.Parameters[i].Value == null)
                {
                    CM.Parameters[i].Value = DBNull.Value;
                }
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            Int32 iRetorno = CM.ExecuteNonQuery();

            // A DBNull output converts to "", which takes the empty path.
            String _P_RETORNO = CM.Parameters["P_RETORNO"].Value.ToString();
            if (_P_RETORNO != "")
            {
                if (_P_RETORNO.IndexOf("RET") == -1)
                {
                    if (dbAberto)
                        CloseConection();
                    throw new Exception(_P_RETORNO);
                }

                iRetorno = Convert.ToInt32(_P_RETORNO.Replace("RET", ""));
            }

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

    
        /// <summary>
        /// Runs raw text with CM's current parameters and returns the affected-row count.
        /// </summary>
        public Int32 ExecuteNonQuery(String sQuery)
        {
            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.CommandType = CommandType.Text;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

        /// <summary>
        /// Each output name is optional (""). The integer output is declared Numeric and the text
        /// output VarChar(200). Unlike the other procedure runners, this one does not turn null
        /// values into DBNull.
        /// </summary>
        public Int32 ExecuteProcedure(String sQuery, String intParamRet, String strParamRet, ref String strMsgErro)
        {
            sQuery = "[" + sQuery + "]";
            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;

            if (intParamRet != "")
                CM.Parameters.Add(new OleDbParameter(intParamRet, OleDbType.Numeric)).Direction = ParameterDirection.Output;
            if (strParamRet != "")
            {
                CM.Parameters.Add(new OleDbParameter(strParamRet, OleDbType.VarChar)).Direction = ParameterDirection.Output;
                CM.Parameters[strParamRet].Size = 200;
            }

            CM.ExecuteNonQuery();

            int iRetorno;

            // Convert.ToInt32 on a DBNull output throws InvalidCastException, while
            // Convert.ToString on DBNull gives "".
            if (intParamRet != "")
                iRetorno = Convert.ToInt32(CM.Parameters[intParamRet].Value);
            else
                iRetorno = 0;

            if (strParamRet != "")
                strMsgErro = Convert.ToString(CM.Parameters[strParamRet].Value);
            else
                strMsgErro = "";

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

        /// <summary>
        /// Adds no parameters of its own. It switches parameters already on CM, found by name, to
        /// Output with size 200, so they have to exist or the indexer throws. The procedure name is
        /// not bracketed.
        /// </summary>
        public Int32 ExecuteProcedureAutBank(String sQuery, String strINParam1, ref String strOUTParam1, String strINParam2, ref String strOUTParam2)
        {

            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;

            if (strINParam1 != "")
            {
                CM.Parameters[strINParam1].Direction = ParameterDirection.Output;
                CM.Parameters[strINParam1].Size = 200;
            }
            if (strINParam2 != "")
            {
                CM.Parameters[strINParam2].Direction = ParameterDirection.Output;
                CM.Parameters[strINParam2].Size = 200;
            }

            int iRetorno = CM.ExecuteNonQuery();

            if (strINParam1 != "")
                strOUTParam1 = CM.Parameters[strINParam1].Value.ToString();

            if (strINParam2 != "")
                strOUTParam2 = CM.Parameters[strINParam2].Value.ToString();

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

        /// <summary>
        /// Decides whether to open from CN.State instead of the counter, so it reuses a connection
        /// held by any caller and otherwise opens and closes CN itself without touching
        /// nrConnection. P_RETORNO text without RET is thrown; text with RET is not parsed.
        /// </summary>
        public DataTable ExecuteProcedureDT(String sQuery)
        {
            DataSet DS = new DataSet();
            DataTable DT = new DataTable();

            Boolean dbAberto = false;

            sQuery = "[" + sQuery + "]";

            if (CN.State != ConnectionState.Open)
            {
                dbAberto = true;
                CN.Open();
            }

            DS.Clear();
            DS.EnforceConstraints = false;

            CM.Parameters.Add("P_RETORNO", OleDbType.VarChar, 200).Direction = ParameterDirection.Output;

            for (int i = 0; i < CM.Parameters.Count; i++)
            {
                if (CM.Parameters[i].Value == null)
                {
                    CM.Parameters[i].Value = DBNull.Value;
                }
            }

            CM.Connection = CN;
            CM.CommandText = sQuery;
            CM.CommandType = CommandType.StoredProcedure;

            DA = new OleDbDataAdapter(CM);
            DA.Fill(DS);


            // OLE DB output values are read here, after Fill has finished with the reader.
            String _P_RETORNO = CM.Parameters["P_RETORNO"].Value.ToString();
            if (_P_RETORNO != "" & _P_RETORNO.IndexOf("RET") == -1)
            {
                if (dbAberto)
                    CN.Close();
                throw new Exception(_P_RETORNO);
            }

            DT = DS.Tables[0];

            if (dbAberto)
            {
                CN.Close();
            }

            DS.Dispose();
            DS = null;

            DA.Dispose();
            DA = null;

            return DT;
        }

        /// <summary>
        /// For use inside an open scope: it opens CN only when the counter is 0 and never closes
        /// CN, so it relies on the caller's OpenConection or BeginTransaction to release the
        /// connection. It uses the same P_RETORNO rule as ExecuteProcedureDT.
        /// </summary>
        public DataTable ExecuteProcedureDTtrans(String sQuery)
        {
            sQuery = "[" + sQuery + "]";
            if (nrConnection == 0)
            {
                CN.Open();
            }

            DataSet DS = new DataSet();
            DataTable DT = new DataTable();
            DS.Clear();
            DS.EnforceConstraints = false;

            CM.Parameters.Add("P_RETORNO", OleDbType.VarChar, 200).Direction = ParameterDirection.Output;

            for (int i = 0; i < CM.Parameters.Count; i++)
            {
                if (CM.Parameters[i].Value == null)
                {
                    CM.Parameters[i].Value = DBNull.Value;
                }
            }

            CM.Connection = CN;
            CM.CommandText = sQuery;
            CM.CommandType = CommandType.StoredProcedure;

            DA = new OleDbDataAdapter(CM);
            DA.Fill(DS);

            String _P_RETORNO = CM.Parameters["P_RETORNO"].Value.ToString();
            if (_P_RETORNO != "" & _P_RETORNO.IndexOf("RET") == -1)
                throw new Exception(_P_RETORNO);

            DT = DS.Tables[0];
            DS.Dispose();
            DS = null;

            return DT;
        }

        /// <summary>
        /// Utilizado para consultar com obrigatoriedade de parametros na procedure
        /// </summary>
        /// <param name="sQuery"></param>
        /// <returns></returns>
        public DataTable ExecuteProc(String sQuery)
        {
            // Like ExecuteProcedureDT, but without P_RETORNO: only nulls become DBNull, and the
            // first result set is returned. It throws if there is none.
            DataSet DS = new DataSet();
            DataTable DT = new DataTable();

            Boolean dbAberto = false;

            sQuery = "[" + sQuery + "]";

            if (CN.State != ConnectionState.Open)
            {
                dbAberto = true;
                CN.Open();
            }

            DS.Clear();
            DS.EnforceConstraints = false;

            for (int i = 0; i < CM.Parameters.Count; i++)
            {
                if (CM.Parameters[i].Value == null)
                {
                    CM.Parameters[i].Value = DBNull.Value;
                }
            }

            CM.Connection = CN;
            CM.CommandText = sQuery;
            CM.CommandType = CommandType.StoredProcedure;

            DA = new OleDbDataAdapter(CM);
            DA.Fill(DS);

            DT = DS.Tables[0];

            if (dbAberto)
            {
                CN.Close();
            }

            DS.Dispose();
            DS = null;

            DA.Dispose();
            DA = null;

            return DT;
        }

        /// <summary>
        /// Utilizado para excluir com obrigatoriedade de parametros na procedure
        /// </summary>
        /// <param name="sQuery"></param>
        /// <returns></returns>
        public Int32 ExecuteNonQueryProc(String sQuery)
        {
            // Like ExecuteFunction, but the name is bracketed first; it returns the affected-row
            // count.
            sQuery = "[" + sQuery + "]";

            Boolean dbAberto = false;
            if (nrConnection == 0)
            {
                OpenConection();
                dbAberto = true;
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();

            if (dbAberto)
            {
                CloseConection();
            }

            return iRetorno;
        }

        #endregion

        /// <summary>
        /// Typed Boolean parameter; the name matters only for procedure calls, since text commands
        /// bind by position.
        /// </summary>
        public void ParameterAdd(String paramName, bool data)
        {
            CM.Parameters.AddWithValue(paramName, typeof(System.Boolean)).Value = data;
        }

        /// <summary>
        /// Hands the DataTable to AddWithValue as the value and leaves the type to OleDb's
        /// inference.
        /// </summary>
        public void ParameterAdd(String paramName, DataTable data)
        {
            CM.Parameters.AddWithValue(paramName, data);
        }
    }
}
