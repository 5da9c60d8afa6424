/*
 * Declares the contract for a database connection: opening and closing, transactions, collecting
 * named parameters, and running commands that return row counts, tables, XML text or a row-by-row
 * reader. The execute methods take only a command string, or a dbquery, and no parameters, so an
 * implementation has to keep the parameters added earlier and use them on a later call. The
 * methods ending in SQL form a second, separate parameter set with its own execute method,
 * ExecuteProcSQL.
 */
using System;
using System.Data;

namespace ralvelin.com.conexao
{
    public interface conection_i
    {
        void OpenConection();

        void CloseConection();

        void BeginTransaction();

        void CommitTransaction();

        void RollbackTransaction();

        void ParameterClear();

        /// <summary>
        /// General form that takes the value's Type explicitly; the typed overloads below cover
        /// common nullable types.
        /// </summary>
        void ParameterAdd(string paramName, Type type, object valor);

        void ParameterAdd(string paramName, DateTime? data);

        void ParameterAdd(string paramName, string Texto);

        void ParameterNull(string paramName);

        void ParameterAdd(string paramName, int? Number);

        void ParameterAdd(string paramName, Nullable<double> Number);

        void ParameterAdd(string paramName, Nullable<decimal> Number);

        void ParameterAdd(string paramName, long? Number);

        void ParameterReturnAdd(string sName, Type paramType);

        void ParameterReturnAdd(string sName, int size);

        int ExecuteNonQuery(string sQuery);

        int ExecuteProcedure(string sQuery);

        /// <summary>
        /// Takes the names of two parameters as strings, and can pass a message back to the caller
        /// through the ref argument.
        /// </summary>
        int ExecuteProcedure(string sQuery, string intParamRet, string strParamRet, ref string strMsgErro);

        /// <summary>
        /// Takes the structured description built by dbquery instead of command text.
        /// </summary>
        DataTable ExecuteQuery(dbquery Query);

        DataTable ExecuteQuery(string Query);

        string ExecuteProcedureXML(string sQuery);

        /// <summary>
        /// Works together with DR_Read, DR_Item and DR_finaliza, which take no command of their
        /// own, so they act on whatever ExecuteQueryDR last opened.
        /// </summary>
        bool ExecuteQueryDR(string sQuery);

        bool DR_Read();

        object DR_Item(string Campo);

        void DR_finaliza();

        DataTable ExecuteProcedureDTtrans(string sQuery);

        DataTable ExecuteProcedureDT(string sQuery);

        DataTable ExecuteProc(string sQuery);

        int ExecuteNonQueryProc(string sQuery);

        void ParameterAdd(string paramName, bool data);

        void ParameterAdd(string paramaName, DataTable dt);

        /// <summary>
        /// Unlike the first set, the SQL set has no double or decimal overloads.
        /// </summary>
        void ParameterClearSQL();

        void ParameterAddSQL(string paramName, Type type, object valor);

        void ParameterAddSQL(string paramName, DateTime? data);

        void ParameterAddSQL(string paramName, string Texto);

        void ParameterNullSQL(string paramName);

        void ParameterAddSQL(string paramName, int? Number);

        void ParameterAddSQL(string paramName, long? Number);

        void ParameterAddSQL(string paramName, bool data);

        void ParameterAddSQL(string paramaName, DataTable dt);

        DataTable ExecuteProcSQL(string sQuery);
    }
}
