/*
 * Wraps one SQL Server connection, built from the DB_STRING2 app setting, and one shared
 * SqlCommand for derived data-access classes. Callers queue parameters on that command with the
 * Parameter methods. They then run it through an Execute method as text, as a stored procedure, or
 * as a select that gerarQuery builds from a dbquery. OpenConection/CloseConection and the
 * transaction methods keep nesting counters, so only the outermost call opens, closes, begins or
 * commits. Parameters stay on the command after execution until ParameterClear or gerarQuery
 * clears them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using ralvelin.com.conexao;
namespace ralvelin.portal.conexao
{
    public abstract class DbContextcs
    {
        /// <summary>
        /// The single connection shared by CM, the transaction and the reader; it is fixed for the
        /// object's lifetime, so only its open/closed state changes.
        /// </summary>
        private readonly SqlConnection CN = null;
        /// <summary>
        /// Adapter kept between calls; OpenConection creates one, each Fill replaces it, and the
        /// final CloseConection disposes whichever one is left.
        /// </summary>
        private SqlDataAdapter DA = null;
        private string ConString = "";
        /// <summary>
        /// Shared command: every ParameterAdd appends to its parameter list, and every Execute
        /// method except ExecuteProcedureXML and execStoredProcedure runs it. Parameters from one
        /// command are therefore still present for the next unless ParameterClear runs in between.
        /// </summary>
        public SqlCommand CM = null;
        private SqlTransaction TR = null;
        /// <summary>
        /// Copy of the caller's parameters that gerarQuery takes before clearing CM; filter values
        /// are looked up here by their 'table.field' names.
        /// </summary>
        public SqlCommand CMtemp = null;
        /// <summary>
        /// Second snapshot, used by gerarQuery when it rebuilds CM's list to insert a join value at
        /// a given position.
        /// </summary>
        public SqlCommand CMtempref = null;
        /// <summary>
        /// Reader left open by ExecuteQueryDR and walked by DR_Read and DR_Item.
        /// </summary>
        private SqlDataReader DR = null;
        /// <summary>
        /// Nesting depth of OpenConection; the connection opens when the count goes from 0 to 1 and
        /// closes when it goes from 1 to 0.
        /// </summary>
        private int nrConnection = 0;
        /// <summary>
        /// Nesting depth of BeginTransaction; RollbackTransaction and the first OpenConection both
        /// reset it to 0.
        /// </summary>
        private int nrTransaction = 0;
        /// <summary>
        /// Set by a rollback and cleared by the next outermost BeginTransaction or first
        /// OpenConection, so outer code can tell that an inner level rolled back.
        /// </summary>
        private bool m_IsTransactionRollBack = false;
        /// <summary>
        /// Command and connection of their own, created afresh on each ExecuteProcedureXML call so
        /// that call never touches CM or CN.
        /// </summary>
        public SqlCommand CMSQL = null;
        public SqlConnection CNSQL = null; 
        public SqlDataReader DRSQL = null;

        /// <summary>
        /// The connection is created here but not opened; CM is bound to it now and bound again on
        /// every counted open.
        /// </summary>
        public DbContextcs()
        {
            ConString = System.Configuration.ConfigurationManager.AppSettings["DB_STRING2"];
            CN = new SqlConnection(ConString);
            CM = new SqlCommand();
            CM.Connection = CN;
        }

        /// <summary>
        /// Counted open: only the first call opens CN and starts with no transactions and a cleared
        /// rollback flag. Later calls only raise the count, so each call must be paired with one
        /// CloseConection.
        /// </summary>
        public void OpenConection()
        {
            if (nrConnection == 0)
            {
                DA = new SqlDataAdapter();
                // CN.Open throws if CN was already opened directly by ExecuteQueryDR,
                // ExecuteProcedureDT or ExecuteProcedureDTtrans while the count was 0.
                CN.Open();
                CM.Connection = CN;
                nrTransaction = 0;
                m_IsTransactionRollBack = false;
            }
            nrConnection = nrConnection + 1;
        }

        /// <summary>
        /// Counted close: CN is closed and the adapter disposed only when the count returns to 0;
        /// after Open, Open, Close the connection is still open.
        /// </summary>
        public void CloseConection()
        {
            nrConnection = nrConnection - 1;
            if (nrConnection == 0)
            {
                CN.Close();
                if (DA != null)
                {
                    DA.Dispose();
                    DA = null;
                }

                // This check runs after the close, so the connection is already closed by the time
                // the pending-transaction exception is thrown.
                if (nrTransaction != 0)
                {
                    throw new Exception("Conexão com banco de dados foi fechada, mas existe(m) " + nrTransaction + " transação(ões) pendente(s).");
                }
            }
        }

        string gerarQuery(dbquery query)
        {
            string Query = "";
            string sCampos = "";
            string vsDes = "";
            string sWhere = "";
            string sWhereCampos = "where";
            string vsDe = "from";
            string vsOn = "on";
            int nroparam = 1;
            int p = 0;
            // Snapshot first, then clear: everything below reads values from CMtemp and appends
            // them to the emptied CM.
            CMtemp = CM.Clone();
            CM.Parameters.Clear();
            // ir counts parameters appended by the join pass, and p counts join values placed;
            // together they tell whether CM already holds filter values from earlier tables.
            int ir = 0;
            foreach (tabela tab in query._conteudo.tabelas)
            {
                // Turns 'db.table' or 'db..table' into 'db..table', while parameter keys keep the
                // single-dot form. For example, tab.nome 'db.pedido' becomes 'db..pedido', and its
                // field id is looked up as 'db.pedido.id'.
                tab.nome = tab.nome.Replace("..", ".").Replace(".", "..");

                // vsDe starts as 'from' and gains ' <join> <table>' for each table, so the first
                // table's join text lands right after 'from'.
                vsDe += " " + tab.join + " " + tab.nome;
                // Each table's ON clause starts with 'on' and chains its further reference fields
                // with 'and'.
                vsOn = "on";
                foreach (campo cpo in tab.campos)
                {
                    if (cpo.referencia)
                    {
                        if (cpo.reftabela != "")
                        {
                            // With a referenced table, the condition compares two columns and
                            // binds no parameter.
                            vsDe += " " + vsOn + " " + tab.nome + "." + cpo.nome + " = " + cpo.reftabela + "." + cpo.refnome;
                            vsOn = "and";
                        }
                        else
                        {
                            // Without one, cpo.refnome is written as-is on the right side. The
                            // value stored under 'table.field' is carried into CM under its
                            // original name, not under an @pN name.
                            vsDe += " " + vsOn + " " + tab.nome + "." + cpo.nome + " = " + cpo.refnome;
                            vsOn = "and";

                            // If CM already holds more than the ir parameters added by this pass,
                            // the list is rebuilt from a clone. Those extra parameters are filter
                            // values from earlier tables. k counts down from p, so the join value
                            // goes in at index p; for example, p = 1 puts it second. For a range
                            // field, each existing entry is also duplicated under its name with
                            // '1' appended.
                            if (CM.Parameters.Count > ir)
                            {
                                CMtempref = CM.Clone();
                                CM.Parameters.Clear();
                                int k = p;
                                foreach (SqlParameter par in CMtempref.Parameters)
                                {
                                    if (k == 0)
                                    {
                                        CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].Value);
                                    }

                                    k = k - 1;
                                    if (cpo.tipoFiltro == dbquery.tipoFiltro.entre)
                                    {
                                        CM.Parameters.AddWithValue(par.ParameterName + "1", par.Value);
                                    }
                                    CM.Parameters.AddWithValue(par.ParameterName, par.Value);
                                }
                            }
                            else
                            {
                                // Otherwise the value is appended directly; a range field carries
                                // both its '1' and '2' values and raises ir by two.
                                if (cpo.tipoFiltro == dbquery.tipoFiltro.entre)
                                {
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value);
                                    ir = ir + 1;
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value);
                                    ir = ir + 1;
                                }
                                else
                                {
                                    CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].Value);
                                    ir = ir + 1;
                                }
                            }
                            p = p + 1;
                        }
                    }
                }

                // A second pass over the same fields builds the select list and the WHERE clause.
                foreach (campo cpo in tab.campos)
                {
                    if (cpo.textolivre != null)
                    {
                        // textolivre is appended verbatim as a raw select expression.
                        sCampos = sCampos + vsDes + cpo.textolivre;
                    }
                    else if (cpo.referencia | cpo.filtro)
                    {
                        // Join and filter fields are listed only when retorna is set and no
                        // '.FIELD' of that name is listed yet. The comparison ignores case, so a
                        // same-named field from another table is also left out.
                        if (cpo.retorna && sCampos.ToUpper().IndexOf("." + cpo.nome.ToUpper()) == -1)
                        {
                            sCampos = sCampos + vsDes + tab.nome + "." + cpo.nome;
                        }
                    }
                    else if (sCampos.ToUpper().IndexOf((tab.nome + "." + cpo.nome + ",").ToUpper()) == -1)
                    {
                        // Plain fields are added unless 'table.field,' already appears in the
                        // list, compared without regard to case.
                        sCampos = sCampos + vsDes + tab.nome + "." + cpo.nome;
                    }
                    // Once the list has an item, every later item is prefixed with a comma.
                    if (sCampos != "")
                        vsDes = ",";

                    if (cpo.filtro)
                    {
                        // test decides whether the filter produces a condition. Free-text
                        // (conteudo, completo) and range (entre) filters always do; the others do
                        // only when their CMtemp value is not null.
                        bool test = true;
                        // A missing 'table.field' key makes the CMtemp indexer throw, and every
                        // failure inside this block surfaces as the generic 'Parametro inválido'
                        // exception.
                        try
                        {
                            if (cpo.tipoFiltro == dbquery.tipoFiltro.conteudo || cpo.tipoFiltro == dbquery.tipoFiltro.completo)
                            {
                                test = true;
                            }
                            else
                            {
                                if (cpo.tipoFiltro == dbquery.tipoFiltro.entre)
                                {
                                    test = true;
                                }
                                else
                                {
                                    test = CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].Value != null;
                                }
                                if (test == true)
                                {
                                    if (cpo.tipoFiltro == dbquery.tipoFiltro.entre)
                                    {
                                        // Each end of a range is copied only when non-null and
                                        // renamed @pN_1 or @pN_2; for example, the third filter's
                                        // lower bound becomes @p3_1.
                                        if (CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value != null)
                                        {
                                            CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value);
                                            CM.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].ParameterName = "@p" + nroparam + "_1";
                                        }

                                        if (CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value != null)
                                        {
                                            CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value);
                                            CM.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].ParameterName = "@p" + nroparam + "_2";
                                        }
                                    }
                                    else
                                    {
                                        // The value is copied under the caller's name, then found
                                        // by that name and renamed @pN so it matches the WHERE
                                        // text.
                                        CM.Parameters.AddWithValue(CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].ParameterName, CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].Value);
                                        CM.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome].ParameterName = "@p" + nroparam;
                                    }
                                }
                            }
                        }
                        catch
                        {
                            throw new Exception("Gerador de query - Parametro inválido.");
                        }
                        if (test == true)
                        {
                            string sOperador = "";
                            if (cpo.tipoFiltro == dbquery.tipoFiltro.igual)
                            {
                                sOperador = "=";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.like)
                            {
                                sOperador = "like";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.maior)
                            {
                                sOperador = ">";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.menor)
                            {
                                sOperador = "<";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.diferente)
                            {
                                sOperador = "<>";
                            }

                            if (cpo.tipoFiltro == dbquery.tipoFiltro.like)
                            {
                                // like upper-cases the column and wraps the upper-cased value in
                                // '%', so it matches anywhere and ignores case; for example, 'ana'
                                // matches 'MARIANA'.
                                sWhere = sWhere + " " + sWhereCampos + "  upper(" + tab.nome + "." + cpo.nome + ") " + sOperador + " '%' + UPPER(@p" + nroparam + ") + '%'";
                                sWhereCampos = "and";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.entre)
                            {
                                // With both bounds, the range gives an inclusive >= / <= pair.
                                // With only one bound, it gives an equality on that bound; for
                                // example, lower 10 with upper null yields 'col = @p3_1'. With
                                // neither bound, no condition is written, but nroparam still
                                // advances.
                                if ((CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value != null & CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value != null))
                                {
                                    sWhere = sWhere + " " + sWhereCampos + " " + tab.nome + "." + cpo.nome + " >= @p" + nroparam + "_1 and " + tab.nome + "." + cpo.nome + " <= @p" + nroparam + "_2";
                                    sWhereCampos = "and";
                                }

                                if ((CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value == null & CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value != null))
                                {
                                    sWhere = sWhere + " " + sWhereCampos + " " + tab.nome + "." + cpo.nome + " = @p" + nroparam + "_2 ";
                                    sWhereCampos = "and";
                                }

                                if ((CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "1"].Value != null & CMtemp.Parameters[tab.nome.Replace("..", ".") + "." + cpo.nome + "2"].Value == null))
                                {
                                    sWhere = sWhere + " " + sWhereCampos + " " + tab.nome + "." + cpo.nome + " = @p" + nroparam + "_1 ";
                                    sWhereCampos = "and";
                                }

                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.em)
                            {
                                // The whole value is bound as a single parameter inside the
                                // parentheses.
                                sWhere = sWhere + " " + sWhereCampos + " " + tab.nome + "." + cpo.nome + " in (@p" + nroparam + ")";
                                sWhereCampos = "and";

                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.completo)
                            {
                                // Free-text filters put cpo.conteudo into the WHERE clause
                                // verbatim and bind nothing.
                                sWhere = sWhere + " " + sWhereCampos + " " + cpo.conteudo;
                                sWhereCampos = "and";
                            }
                            else if (cpo.tipoFiltro == dbquery.tipoFiltro.conteudo)
                            {
                                sWhere = sWhere + " " + sWhereCampos + " " + cpo.conteudo;
                                sWhereCampos = "and";
                            }
                            else
                            {
                                sWhere = sWhere + " " + sWhereCampos + " " + tab.nome + "." + cpo.nome + " " + sOperador + " @p" + nroparam;
                                sWhereCampos = "and";
                            }


                            // The number advances once per emitted filter, free-text ones
                            // included, so @p numbers can skip. For example, a conteudo filter
                            // followed by an igual filter gives the igual filter @p2.
                            nroparam = nroparam + 1;
                        }


                    }
                }
            }
            // Paged queries number rows by the first ordering entry only, so ordem needs at least
            // one entry. Every row also gets the total row count, plus the window SUM of somar as
            // SOMA when somar is set.
            if (query.paginacao)
            {
                if (query.somar.Length == 0)
                {
                    sCampos = " ROW_NUMBER() OVER(ORDER BY " + query._ordenacao.ordem[0].campo + " " + query._ordenacao.ordem[0].tipo + ") AS RNUM , " + sCampos;
                    sCampos = " COUNT(*) OVER() AS QTDE_REGISTROS, " + sCampos;
                }
                else
                {
                    sCampos = " ROW_NUMBER() OVER(ORDER BY " + query._ordenacao.ordem[0].campo + " " + query._ordenacao.ordem[0].tipo + ") AS RNUM , " + sCampos;
                    sCampos = " SUM(" + query.somar + ") OVER() SOMA, COUNT(*) OVER() AS QTDE_REGISTROS, " + sCampos;
                }
            }
            else if (query.distinct)
            {
                // distinct is applied only to unpaged queries.
                sCampos = " distinct " + sCampos;
            }
            Query = "select " + sCampos + " " + vsDe + sWhere;

            if (query.paginacao)
            {
                // Wraps the numbered query and keeps rows paginacaoini through paginacaofim
                // inclusive; for example, 151 and 300 return rows 151 to 300, which is 150 rows.
                // Each row also carries both bounds, the total, and a literal 150 as QUANTIDADE.
                Query = "SELECT " + query.paginacaoini.ToString() + " AS PRIMEIRO, " + query.paginacaofim.ToString() + " AS ULTIMO, QTDE_REGISTROS AS TOTAL,150 QUANTIDADE, RST.* FROM (" + Query;
                Query = Query + ") RST WHERE RNUM BETWEEN " + query.paginacaoini.ToString() + " AND " + query.paginacaofim.ToString();
            }
            else
            {
                // Unpaged queries get an ORDER BY from every ordering entry in turn. The loop
                // leaves a trailing comma that Substring removes; for example, 'nome asc,id desc,'
                // becomes 'nome asc,id desc'.
                if (query._ordenacao.ordem.Count > 0)
                {
                    string s_ord = "";
                    for (int o = 0; o < query._ordenacao.ordem.Count; o++)
                    {
                        s_ord = s_ord + query._ordenacao.ordem[o].campo + " " + query._ordenacao.ordem[o].tipo + ",";
                    }
                    s_ord = s_ord.Substring(0, s_ord.Length - 1);
                    Query = Query + " ORDER BY " + s_ord + " ";
                }
            }
            return Query;
        }

        /// <summary>
        /// Only the outermost call opens the connection (through the counted OpenConection), starts
        /// TR and attaches it to CM. Nested calls only raise the count and share the same database
        /// transaction.
        /// </summary>
        public void BeginTransaction()
        {
            if (nrTransaction == 0)
            {
                OpenConection();
                TR = CN.BeginTransaction();
                CM.Transaction = TR;
                m_IsTransactionRollBack = false;
            }
            nrTransaction = nrTransaction + 1;
        }

        /// <summary>
        /// Only the call that brings the count back to 0 commits. The connection is not closed
        /// here: the OpenConection made by BeginTransaction stays counted until the caller's
        /// CloseConection.
        /// </summary>
        public void CommitTransaction()
        {
            nrTransaction = nrTransaction - 1;
            if (nrTransaction == 0)
            {
                TR.Commit();
                CM.Transaction = null;
            }
            else if (nrTransaction < 0)
            {
                throw new Exception("Quantidade inválida de transações registrada.");
            }
        }

        /// <summary>
        /// Rolls back the whole transaction at any depth and zeroes the count. Outer levels' later
        /// CommitTransaction calls therefore drive the count below zero and throw; the flag set
        /// here is what IsTransactionRollBack reports.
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

        /// <summary>
        /// This is the only way to empty CM between commands other than gerarQuery, because no
        /// Execute method clears parameters afterwards.
        /// </summary>
        public void ParameterClear()
        {
            CM.Parameters.Clear();
        }

        public void ParameterNull(string paramName)
        {
            CM.Parameters.Add(new SqlParameter(paramName, DBNull.Value));
        }

        public void ParameterAdd(ref DataTable DT, int row, int fld)
        {
            // These three overloads add an unnamed parameter. AddWithValue receives the value's
            // Type only as a placeholder, and the Value assignment replaces it with the actual
            // cell or object.
            CM.Parameters.AddWithValue("", DT.Rows[row][fld].GetType()).Value = DT.Rows[row][fld];
        }

        public void ParameterAdd(DataRow DR, string fld)
        {
            CM.Parameters.AddWithValue("", DR[fld].GetType()).Value = DR[fld];
        }

        public void ParameterAdd(Type paramType, object paramValue)
        {
            CM.Parameters.AddWithValue("", paramType).Value = paramValue;
        }

        public void ParameterAdd(string paramName, string Texto)
        {
            if (Texto != null)
            {
                CM.Parameters.AddWithValue(paramName, typeof(string)).Value = Texto;
            }
            else
            {
                // A null text is registered as a nullable VarChar(60), but the next line
                // overwrites its DBNull value with an empty string, so the command receives ''
                // instead of NULL.
                CM.Parameters.Add(new SqlParameter(paramName, SqlDbType.VarChar, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = "";
            }
        }

        /// <summary>
        /// Dispatches boxed values to the typed overloads. The casts need valor to be null or boxed
        /// as exactly that type; for example, a boxed int passed with typeof(long) throws
        /// InvalidCastException. Other types, decimal included, go straight onto CM with the Type
        /// as a placeholder value.
        /// </summary>
        public void ParameterAdd(string paramName, Type type, object valor)
        {
            if (type == typeof(long?) || type == typeof(long))
                ParameterAdd(paramName, (long?)valor);
            else if (type == typeof(int?) || type == typeof(int))
                ParameterAdd(paramName, (int?)valor);
            else if (type == typeof(DateTime?) || type == typeof(DateTime))
                ParameterAdd(paramName, (DateTime?)valor);
            else if (type == typeof(double?) || type == typeof(double))
                ParameterAdd(paramName, (double?)valor);
            else
                CM.Parameters.AddWithValue(paramName, type).Value = valor;
        }

        /// <summary>
        /// Rebuilds the date from its parts, dropping fractions of a second, so 10:15:30.987 is
        /// sent as 10:15:30. A null stays a null Value, which ExecuteProcedure and
        /// ExecuteProcedureDT/DTtrans turn into DBNull before running.
        /// </summary>
        public void ParameterAdd(string paramName, DateTime? valor)
        {
            if (valor.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(System.DateTime)).Value = new DateTime(valor.Value.Year, valor.Value.Month, valor.Value.Day, valor.Value.Hour, valor.Value.Minute, valor.Value.Second);
            }
            else
            {
                CM.Parameters.AddWithValue(paramName, typeof(DateTime)).Value = valor;
            }
        }
        public void ParameterAdd(string paramName, int? Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(Int32)).Value = Number;
            }
            else
            {
                // Declares a typed nullable parameter, then the next line replaces its DBNull with
                // null. SqlClient treats a null Value as not supplied, so it is sent as NULL only
                // by the Execute methods that swap null for DBNull.
                CM.Parameters.Add(new SqlParameter(paramName, SqlDbType.Int, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }

        }
        public void ParameterAdd(string paramName, double? Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(Double)).Value = Number;
            }
            else
            {
                // Same null handling as the int? overload, typed Decimal.
                CM.Parameters.Add(new SqlParameter(paramName, SqlDbType.Decimal, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }

        }
        /// <summary>
        /// Same shape as the double? overload: a decimal value goes in over a Double placeholder,
        /// and a null becomes a Decimal parameter.
        /// </summary>
        public void ParameterAdd(string paramName, decimal? Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(Double)).Value = Number;
            }
            else
            {
                CM.Parameters.Add(new SqlParameter(paramName, SqlDbType.Decimal, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }

        }
        public void ParameterAdd(string paramName, long? Number)
        {
            if (Number.HasValue)
            {
                CM.Parameters.AddWithValue(paramName, typeof(Int64)).Value = Number;
            }
            else
            {
                // Same null handling, typed BigInt.
                CM.Parameters.Add(new SqlParameter(paramName, SqlDbType.BigInt, 60, ParameterDirection.Input, true, 10, 0, paramName, DataRowVersion.Original, null)).Value = DBNull.Value;
                CM.Parameters[paramName].Value = null;
            }
        }


        public void ParameterAdd(string paramName)
        {
            CM.Parameters.Add(new SqlParameter(paramName, DBNull.Value));
        }

        /// <summary>
        /// Always registers the return value as Int.
        /// </summary>
        public void ParameterReturnAdd(string sName, Type paramType)
        {
            CM.Parameters.Add(sName, SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
        }

        public void ParameterReturnAdd(string sName, int size)
        {
            // Adds a VarChar output parameter of the given size, not a return value.
            CM.Parameters.Add(sName, SqlDbType.VarChar, size).Direction = ParameterDirection.Output;
        }

        public void ParameterReturnAdd(string sName, Type paramType, string sReturnType)
        {
            // Maps a type name to the SqlDbType of the return-value parameter. The match is
            // case-sensitive, and unlisted names fall back to Int; for example, 'date' in lower
            // case ends up Int.
            switch (sReturnType)
            {

                case "Integer":
                    CM.Parameters.Add(sName, SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    break;
                case "VarChar":
                    CM.Parameters.Add(sName, SqlDbType.VarChar).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Boolean":
                    CM.Parameters.Add(sName, SqlDbType.Bit).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Char":
                    CM.Parameters.Add(sName, SqlDbType.Char).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Currency":
                    CM.Parameters.Add(sName, SqlDbType.Money).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Date":
                    CM.Parameters.Add(sName, SqlDbType.Date).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Decimal":
                    CM.Parameters.Add(sName, SqlDbType.Decimal).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Double":
                    CM.Parameters.Add(sName, SqlDbType.Decimal).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Numeric":
                    CM.Parameters.Add(sName, SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Single":
                    CM.Parameters.Add(sName, SqlDbType.VarChar).Direction = ParameterDirection.ReturnValue;
                    break;
                case "Variant":
                    CM.Parameters.Add(sName, SqlDbType.Variant).Direction = ParameterDirection.ReturnValue;
                    break;
                default:
                    CM.Parameters.Add(sName, SqlDbType.Int).Direction = ParameterDirection.ReturnValue;
                    break;
            }
        }

        public DataTable ExecuteQuery(dbquery Query)
        {
            // gerarQuery runs before the connection opens, so a build error leaves nothing open;
            // it also replaces CM's parameters with the @pN set.
            string sqlQuery = gerarQuery(Query);
            bool bFecha = false;
            // The connection is opened and closed here only when no counted one is open. Inside an
            // outer OpenConection or transaction, the query runs on that connection and under TR.
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            DataTable DT = new DataTable();
            CM.CommandType = CommandType.Text;
            CM.CommandText = sqlQuery;
            DA = new SqlDataAdapter(CM);
            DA.Fill(DT);
            DA.Dispose();

            if (bFecha)
            {
                CloseConection();
            }
            return DT;
        }

        public DataTable ExecuteQuery(string Query)
        {
            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            DataTable DT = new DataTable();
            CM.CommandType = CommandType.Text;
            // The text runs with whatever parameters CM holds, and they remain on CM afterwards.
            CM.CommandText = Query;
            DA = new SqlDataAdapter(CM);
            DA.Fill(DT);
            DA.Dispose();

            if (bFecha)
            {
                CloseConection();
            }
            return DT;
        }
        
        public string ExecuteProcedureXML(string sQuery)
        {
            // Runs an XML-returning procedure on a fresh connection with a 4000-second timeout,
            // outside CN, TR and CM's parameters.
            CNSQL = new SqlConnection(ConString);
            CMSQL = new SqlCommand();
            CMSQL.Connection = CNSQL;
            CMSQL.CommandTimeout = 4000;
            // The brackets quote the name as a single identifier, so only a bare name without
            // schema dots resolves.
            sQuery = "[" + sQuery + "]";
                        
            CNSQL.Open();
            CMSQL.Connection = CNSQL;
            CMSQL.CommandText = sQuery;
            CMSQL.CommandType = CommandType.StoredProcedure;
            CMSQL.CommandText = sQuery;
            System.Xml.XmlReader sDR = CMSQL.ExecuteXmlReader();

            string saida = "";
            // Read positions the reader on the first node. Each ReadOuterXml returns the current
            // element with its content and moves past it, so the loop concatenates every top-level
            // fragment until end of file.
            sDR.Read();
            while (sDR.ReadState != System.Xml.ReadState.EndOfFile)
            {
                saida += sDR.ReadOuterXml();
            }

            sDR.Close();
            CNSQL.Close();
            return saida;
        }

        public bool ExecuteQueryDR(string sQuery)
        {
            // Opens CN directly, outside the counter, and throws if CN is already open, as inside
            // OpenConection or a transaction. The reader and the connection stay open for DR_Read
            // and DR_Item.
            CN.Open();
            CM.Connection = CN;
            CM.CommandText = sQuery;
            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            DR = CM.ExecuteReader();
            return true;
        }

        public bool DR_Read()
        {
            // CN is closed once the rows run out, so a full read needs no DR_finaliza; only a read
            // stopped early does.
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

        public Object DR_Item(string Campo)
        {
            return DR[Campo];
        }

        public void DR_finaliza()
        {
            // Closes a connection left open by a reader that was abandoned before its last row.
            if (CN.State == ConnectionState.Open)
                CN.Close();
        }

        public int ExecuteFunction(string sQuery)
        {

            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            // The name is used unbracketed, and the result is the affected-row count reported by
            // ExecuteNonQuery.
            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();
            if (bFecha)
            {
                CloseConection();
            }
            return iRetorno;
        }

        public int ExecuteProcedure(string sQuery)
        {

            // The name is bracketed as one identifier, so only a bare name without schema dots
            // resolves.
            sQuery = "[" + sQuery + "]";
            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            // P_RETORNO is appended on every call and never removed here.
            CM.Parameters.Add("P_RETORNO", SqlDbType.VarChar, 200).Direction = ParameterDirection.Output;

            // A null Value would count as a parameter not supplied; DBNull sends it as NULL.
            for (int i = 0; i < CM.Parameters.Count; i++)
            {
                if (CM.Parameters[i].Value == null)
                {
                    CM.Parameters[i].Value = DBNull.Value;
                }
            }


            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();
            // A NULL P_RETORNO reads as "", the same as an empty one.
            string rtn = CM.Parameters["P_RETORNO"].Value.ToString();
            // An empty value returns the affected-row count. Text containing 'RET' is parsed after
            // every 'RET' is removed; for example, 'RET15' gives 15, and 'RET' alone fails to
            // parse. Any other text becomes the exception message, and the connection is closed
            // first only if this call opened it.
            if (rtn != "")
            {
                if (rtn.IndexOf("RET") == -1)
                {
                    if (bFecha)
                        CloseConection();
                    throw new Exception(rtn);
                }
                else
                {
                    iRetorno = Convert.ToInt32(rtn.Replace("RET", ""));
                }
            }

            if (bFecha)
            {
                CloseConection();
            }
            return iRetorno;
        }

        public int ExecuteNonQuery(string sQuery)
        {
            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            CM.CommandType = CommandType.Text;
            CM.CommandText = sQuery;
            int iRetorno = CM.ExecuteNonQuery();

            if (bFecha)
            {
                CloseConection();
            }
            return iRetorno;
        }

        /// <summary>
        /// Adds an Int output under intParamRet and a VarChar(200) output under strParamRet when
        /// their names are non-empty, then returns their values; an empty name yields 0 or ''.
        /// Unlike the one-argument overload, it neither adds P_RETORNO nor turns null values into
        /// DBNull.
        /// </summary>
        public int ExecuteProcedure(string sQuery, string intParamRet, string strParamRet, ref string strMsgErro)
        {
            sQuery = "[" + sQuery + "]";
            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
            }

            CM.CommandType = CommandType.StoredProcedure;
            CM.CommandText = sQuery;

            if (intParamRet != "")
            {
                CM.Parameters.Add(new SqlParameter(intParamRet, SqlDbType.Int)).Direction = ParameterDirection.Output;
            }

            if (strParamRet != "")
            {
                CM.Parameters.Add(new SqlParameter(strParamRet, SqlDbType.VarChar)).Direction = ParameterDirection.Output;
                CM.Parameters[strParamRet].Size = 200;
            }

            CM.ExecuteNonQuery();
            int iRetorno;
            if (intParamRet != "")
            {
                iRetorno = Convert.ToInt32(CM.Parameters[intParamRet].Value);
            }
            else
            {
                iRetorno = 0;
            }

            if (strParamRet != "")
            {
                // Convert.ToString turns a NULL output into ''.
                strMsgErro = Convert.ToString(CM.Parameters[strParamRet].Value);
            }
            else
            {
                strMsgErro = "";
            }
            if (bFecha)
            {
                CloseConection();
            }
            return iRetorno;
        }

        /// <summary>
        /// Both named parameters must already be on CM, or the name indexer throws. They are
        /// switched to output with size 200, and their returned values are written back through the
        /// ref strings. An empty name leaves its ref string untouched. The procedure name is not
        /// bracketed, and nulls are not swapped for DBNull.
        /// </summary>
        public int ExecuteProcedureAutBank(string sQuery, string strINParam1, ref string strOUTParam1, string strINParam2, ref string strOUTParam2)
        {
            bool bFecha = false;
            if (nrConnection == 0)
            {
                OpenConection();
                bFecha = true;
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
            {
                strOUTParam1 = CM.Parameters[strINParam1].Value.ToString();
            }

            if (strINParam2 != "")
            {
                strOUTParam2 = CM.Parameters[strINParam2].Value.ToString();
            }
            if (bFecha)
            {
                CloseConection();
            }
            return iRetorno;
        }

        public DataTable ExecuteProcedureDT(string sQuery)
        {
            DataSet DS = new DataSet();
            DataTable DT = new DataTable();

            bool bFecha = false;
            sQuery = "[" + sQuery + "]";

            // Checks CN's actual state rather than the counter. A connection that is already open,
            // counted or not, is reused, and CN is opened here, uncounted, only when it is closed.
            if (CN.State != ConnectionState.Open)
            {
                bFecha = true;
                CN.Open();
            }

            DS.Clear();
            DS.EnforceConstraints = false;
            CM.Parameters.Add("P_RETORNO", SqlDbType.VarChar, 200).Direction = ParameterDirection.Output;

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
            DA = new SqlDataAdapter(CM);
            DA.Fill(DS);

            // Output parameters are read after Fill finishes. A value containing 'RET' is accepted
            // and ignored here; only other non-empty text is thrown.
            string rtn = CM.Parameters["P_RETORNO"].Value.ToString();
            if (rtn != "")
            {
                if (rtn.IndexOf("RET") == -1)
                {
                    if (bFecha)
                        CN.Close();
                    throw new Exception(rtn);
                }
            }

            // Only the first result set is returned, so the procedure must produce at least one;
            // Tables[0] throws otherwise.
            DT = DS.Tables[0];

            if (bFecha)
                CN.Close();

            DS.Dispose();
            DS = null;
            DA.Dispose();
            DA = null;
            return DT;
        }

            // ESSA FUNÇÃO EXECUTE PROCEDURE DT TRANSACIONADA OBRIGATORIAMENTE TEM QUE ESTAR COM A TRANSAÇÃO ABERTA
        public DataTable ExecuteProcedureDTtrans(string sQuery)
        {
            // Opens CN directly only when no counted connection exists, and never closes the
            // connection or disposes the adapter. Unlike ExecuteProcedureDT, it throws an error
            // text without closing anything.
            sQuery = "[" + sQuery + "]";
           
            if (nrConnection == 0)
            {
                CN.Open();
            }

            DataSet DS = new DataSet();
            DataTable DT = new DataTable();
            DS.Clear();
            DS.EnforceConstraints = false;
            CM.Parameters.Add("P_RETORNO", SqlDbType.VarChar, 200).Direction = ParameterDirection.Output;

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
            DA = new SqlDataAdapter(CM);
            DA.Fill(DS);

            string rtn = CM.Parameters["P_RETORNO"].Value.ToString();
            if (rtn != "")
            {
                if (rtn.IndexOf("RET") == -1)
                {
                    throw new Exception(rtn);
                }
            }

            DT = DS.Tables[0];
            
            DS.Dispose();
            DS = null;

            return DT;
        }

        /// <summary>
        /// Runs a parameterless procedure on a fresh command from CN, so CM's parameters and TR do
        /// not apply. CN.Open throws if CN is already open, which rules out use inside
        /// OpenConection or a transaction. bFecha is set only after a successful Open, so the
        /// finally closes CN only when this call opened it.
        /// </summary>
        public int execStoredProcedure(string spName)
        {
            int result = 0;
            bool bFecha = false;
            try
            {
                CN.Open();
                bFecha = true;
                SqlCommand sqlAperC = CN.CreateCommand();
                sqlAperC.CommandType = CommandType.StoredProcedure;
                sqlAperC.CommandText = spName;
                result = sqlAperC.ExecuteNonQuery();
            }
            finally
            {
                if (bFecha)
                    CN.Close();
            }
            return result;
        }


    }
}
