/*
 * Runs the same scenarios as the conection_sql tests through a context class derived from
 * DbContextcs. The scenarios are text and dbquery queries, P_RETORNO and output-column procedures,
 * procedures returning rows, row-by-row reads that finish or stop early, an XML-producing
 * procedure, a rolled-back transaction and execStoredProcedure. Every test relies on the item
 * table and the procedures that Banco's static constructor creates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ralvelin.com.conexao;
using ralvelin.portal.conexao;
using Xunit;

namespace tests
{
    public class DbContextcsTests
    {
        /// <summary>
        /// Calling Banco.Con runs Banco's static constructor, so the item table and the procedures
        /// exist before any test here uses the context.
        /// </summary>
        static DbContextcsTests() => Banco.Con();

        class Contexto : DbContextcs
        {
        }

        [Fact]
        public void ConsultaDeTexto()
        {
            var ctx = new Contexto();
            ctx.ParameterAdd("@id", (int?)2);
            Assert.Equal("b", ctx.ExecuteQuery("select nome from item where id = @id").Rows[0]["nome"]);
        }

        [Fact]
        public void ConsultaMontadaComFiltros()
        {
            var ctx = new Contexto();
            var query = new dbquery();
            query.TabelaAdd("item");
            // The conteudo filter takes its literal text, here item.id > 0; the equality filter on
            // nome is bound through item.nome = 'b', leaving one row.
            query.filtroAdd("id", dbquery.tipoFiltro.conteudo, "item.id > 0", false);
            query.Campo_Add("nome");
            query.filtroAdd("nome", dbquery.tipoFiltro.igual, "", false);
            ctx.ParameterAdd("item.nome", "b");
            Assert.Equal("b", ((DataRow)Assert.Single(ctx.ExecuteQuery(query).Rows))["nome"]);
        }

        [Fact]
        public void ProcedureRespondePorP_RETORNO()
        {
            var ctx = new Contexto();
            ctx.ParameterAdd("texto", "RET3");
            Assert.Equal(3, ctx.ExecuteProcedure("retorno"));
        }

        [Fact]
        public void ProcedureComParametrosDeSaida()
        {
            var ctx = new Contexto();
            ctx.ParameterAdd("a", (int?)4);
            string msg = "";
            Assert.Equal(8, ctx.ExecuteProcedure("saida", "cod", "msg", ref msg));
            Assert.Equal("ok 4", msg);
        }

        [Fact]
        public void ProcedureQueDevolveLinhas()
        {
            var ctx = new Contexto();
            ctx.ParameterAdd("min", (int?)2);
            Assert.Equal("b", ((DataRow)Assert.Single(ctx.ExecuteProcedureDT("itens").Rows))["nome"]);
            ctx.BeginTransaction();
            ctx.ParameterClear();
            ctx.ParameterAdd("min", (int?)1);
            Assert.Equal(2, ctx.ExecuteProcedureDTtrans("itens").Rows.Count);
            ctx.CommitTransaction();
            ctx.CloseConection();
        }

        [Fact]
        public void LeituraLinhaALinhaCompletaEInterrompida()
        {
            var ctx = new Contexto();
            ctx.ParameterAdd("min", (int?)1);
            ctx.ExecuteQueryDR("itens");
            var nomes = new List<object>();
            while (ctx.DR_Read())
                nomes.Add(ctx.DR_Item("nome"));
            Assert.Equal(new object[] { "a", "b" }, nomes);
            // The second read stops after one row, and DR_finaliza must end it so the following
            // query can run; that query returns ids 1 and 2.
            ctx.ExecuteQueryDR("itens");
            Assert.True(ctx.DR_Read());
            ctx.DR_finaliza();
            Assert.Equal(2, ctx.ExecuteQuery("select id from item where id <= 2").Rows.Count);
        }

        [Fact]
        public void ProcedureXML()
        {
            // itens_xml yields one element per row of item, and the result is those elements
            // joined in id order.
            Assert.Equal("<item id=\"1\">a</item><item id=\"2\">b</item>", new Contexto().ExecuteProcedureXML("itens_xml"));
        }

        [Fact]
        public void TransacaoInsereLeEDesfaz()
        {
            Banco.Sql("drop table if exists movimento; create table movimento (id integer)");
            var ctx = new Contexto();
            ctx.OpenConection();
            ctx.BeginTransaction();
            ctx.ExecuteNonQuery("insert into movimento values (1)");
            Assert.Equal(1, ctx.ExecuteQuery("select id from movimento").Rows.Count);
            ctx.RollbackTransaction();
            ctx.CloseConection();
            ctx.CloseConection();
            Assert.True(ctx.IsTransactionRollBack());
            // A fresh connection sees none of the rolled-back insert.
            Assert.Equal(0, Banco.Consulta("select id from movimento").Rows.Count);
        }

        [Fact]
        public void ExecutaStoredProcedure()
        {
            Banco.Sql("drop table if exists agenda; create table agenda (id integer)");
            Banco.Proc("agenda_nova", "insert into agenda values (1), (2)");
            var ctx = new Contexto();
            Assert.Equal(2, ctx.execStoredProcedure("agenda_nova"));
            ctx.OpenConection();
            // With the connection opened first, a second run is expected to throw, and agenda
            // still holds only the two rows from the first run.
            Assert.ThrowsAny<Exception>(() => ctx.execStoredProcedure("agenda_nova"));
            Assert.Equal(2, ctx.ExecuteQuery("select id from agenda").Rows.Count);
            ctx.CloseConection();
        }
    }
}
