/*
 * Checks conection_i calls made without dbquery. These cover stored procedures run with SQL-typed
 * parameters or returning XML, a read inside an open transaction, and a data reader stopped early
 * and followed by another query on the same connection.
 */
using System;
using Xunit;

namespace tests
{
    public class MetodosSQLTests
    {
        [Fact]
        public void ProcedureSQLRecebeOsParametrosSQL()
        {
            Banco.Proc("soma_sql", "select @a + @b as total, @nome as nome");
            var con = Banco.Con();
            // Clears earlier SQL parameters first. a is given with an explicit type, while b and
            // nome are given by value, and 2 plus 3 comes back as total 5 in a long.
            con.ParameterClearSQL();
            con.ParameterAddSQL("a", typeof(int), 2);
            con.ParameterAddSQL("b", (long?)3);
            con.ParameterAddSQL("nome", "x");
            var linha = con.ExecuteProcSQL("soma_sql").Rows[0];
            Assert.Equal(5L, linha["total"]);
            Assert.Equal("x", linha["nome"]);
        }

        [Fact]
        public void ProcedureXMLDevolveOXMLDasLinhas()
        {
            Assert.Equal("<item id=\"1\">a</item><item id=\"2\">b</item>", Banco.Con().ExecuteProcedureXML("itens_xml"));
        }

        [Fact]
        public void ConsultaDentroDaTransacaoLeOQueInseriu()
        {
            Banco.Sql("drop table if exists lancamento; create table lancamento (id integer)");
            var con = Banco.Con();
            con.BeginTransaction();
            con.ExecuteNonQuery("insert into lancamento values (1)");
            // The select runs in the same open transaction, so it sees the insert before the
            // commit.
            Assert.Equal(1, con.ExecuteQuery("select id from lancamento").Rows.Count);
            con.CommitTransaction();
            con.CloseConection();
        }

        [Fact]
        public void LeituraInterrompidaEOutraConsulta()
        {
            var con = Banco.Con();
            con.ParameterAdd("min", (int?)1);
            con.ExecuteQueryDR("itens");
            Assert.True(con.DR_Read());
            Assert.Equal("a", con.DR_Item("nome"));
            // Ends the reader after one row. The next ExecuteQuery on the same connection is
            // expected to still work.
            con.DR_finaliza();
            Assert.Equal(2, con.ExecuteQuery("select id from item where id <= 2").Rows.Count);
        }
    }
}
