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
            query.Campo_Add("nome");
            query.filtroAdd("id", dbquery.tipoFiltro.conteudo, "item.id > 0", false);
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
            ctx.ExecuteQueryDR("itens");
            Assert.True(ctx.DR_Read());
            ctx.DR_finaliza();
            Assert.Equal(2, ctx.ExecuteQuery("select id from item where id <= 2").Rows.Count);
        }

        [Fact]
        public void ProcedureXML()
        {
            Assert.Equal("<item id=\"1\">a</item><item id=\"2\">b</item>", new Contexto().ExecuteProcedureXML("itens_xml"));
        }

        [Fact]
        public void TransacaoInsereLeEDesfaz()
        {
            Banco.Sql("drop table if exists movimento; create table movimento (id integer)");
            var ctx = new Contexto();
            ctx.BeginTransaction();
            ctx.ExecuteNonQuery("insert into movimento values (1)");
            Assert.Equal(1, ctx.ExecuteQuery("select id from movimento").Rows.Count);
            ctx.RollbackTransaction();
            ctx.CloseConection();
            Assert.True(ctx.IsTransactionRollBack());
            Assert.Equal(0, Banco.Consulta("select id from movimento").Rows.Count);
        }

        [Fact]
        public void ExecutaStoredProcedure()
        {
            Banco.Sql("drop table if exists agenda; create table agenda (id integer)");
            Banco.Proc("agenda_nova", "insert into agenda values (1), (2)");
            Assert.Equal(2, new Contexto().execStoredProcedure("agenda_nova"));
        }
    }
}
