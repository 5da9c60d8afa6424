/*
 * Tests conection_sql as Banco.Con hands it out, against the item rows and the procedures Banco
 * registers. They cover text commands with ? markers, queries built with dbquery, and procedures
 * that answer through P_RETORNO, through output columns or through rows. Further tests cover
 * row-by-row reading, a DataTable passed as a parameter, and nested, committed and rolled-back
 * transactions. Tests that need their own rows first drop and recreate their tables, because every
 * test shares the same database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ralvelin.com.conexao;
using Xunit;

namespace tests
{
    public class ConectionSqlTests
    {
        [Fact]
        public void ComandoDeTextoComParametros()
        {
            Banco.Sql("drop table if exists texto; create table texto (id integer, nome text, ativo integer, obs text)");
            var con = Banco.Con();
            // SQLite binds the bool as an integer, so ativo reads back as 1L; obs, set by
            // ParameterNull, reads back as DBNull.
            con.ParameterAdd("id", typeof(long), 7L);
            con.ParameterAdd("nome", "Ana");
            con.ParameterAdd("ativo", true);
            con.ParameterNull("obs");
            // The four ? markers take the parameters in the order they were added: 7, Ana, true,
            // null.
            Assert.Equal(1, con.ExecuteNonQuery("insert into texto values (?, ?, ?, ?)"));
            con.ParameterClear();
            con.ParameterAdd("id", (int?)7);
            var linha = con.ExecuteQuery("select nome, ativo, obs from texto where id = ?").Rows[0];
            Assert.Equal("Ana", linha["nome"]);
            Assert.Equal(1L, linha["ativo"]);
            Assert.Equal(DBNull.Value, linha["obs"]);
        }

        [Fact]
        public void ConsultaMontadaComFiltroJuncaoEPaginacao()
        {
            // Item 1 has pedidos 10 and 40, and item 2 has 20 and 30.
            Banco.Sql("drop table if exists pedido; create table pedido (item_id integer, valor real); insert into pedido values (1, 10), (2, 20), (2, 30), (1, 40)");
            var con = Banco.Con();
            var query = new dbquery { paginacao = true, paginacaoini = 1 };
            query.TabelaAdd("item");
            query.filtroAdd("id", dbquery.tipoFiltro.igual, "", false);
            query.Campo_Add("nome");
            con.ParameterAdd("item.id", (int?)2);
            query.TabelaAdd("pedido");
            // Joins pedido.item_id to item.id. With item.id = 2, two rows remain, ordered by valor
            // descending (30, then 20); the second row is b with RNUM 2.
            query.refer_Add("item_id", "id", "item", "", false);
            query.Campo_Add("valor");
            query.Ordenacao_Add("pedido.valor", "desc");
            var dt = con.ExecuteQuery(query);
            Assert.Equal(2, dt.Rows.Count);
            Assert.Equal(30.0, dt.Rows[0]["valor"]);
            Assert.Equal("b", dt.Rows[1]["nome"]);
            Assert.Equal(2L, dt.Rows[1]["RNUM"]);
        }

        [Fact]
        public void ProcedureRespondePorP_RETORNO()
        {
            var con = Banco.Con();
            con.ParameterAdd("texto", "RET5");
            // RET5 comes back as 5; text without that shape comes back as an Exception carrying
            // the text as its message.
            Assert.Equal(5, con.ExecuteProcedure("retorno"));
            con.ParameterClear();
            con.ParameterAdd("texto", "Saldo insuficiente");
            Assert.Equal("Saldo insuficiente", Assert.Throws<Exception>(() => con.ExecuteProcedure("retorno")).Message);
        }

        [Fact]
        public void ProcedureComParametrosDeSaida()
        {
            var con = Banco.Con();
            con.ParameterAdd("a", (int?)21);
            string msg = "";
            // cod = 21 * 2 = 42 is returned, and msg arrives through the ref argument as "ok 21".
            Assert.Equal(42, con.ExecuteProcedure("saida", "cod", "msg", ref msg));
            Assert.Equal("ok 21", msg);
        }

        [Fact]
        public void ProceduresQueDevolvemLinhas()
        {
            var con = Banco.Con();
            con.ParameterAdd("min", (int?)2);
            Assert.Equal("b", con.ExecuteProcedureDT("itens").Rows[0]["nome"]);
            con.ParameterClear();
            con.ParameterAdd("min", (int?)1);
            Assert.Equal(2, con.ExecuteProc("itens").Rows.Count);
            // Row 3 exists only inside the transaction, and the trans variant sees it; the
            // rollback removes it again.
            con.BeginTransaction();
            con.ExecuteNonQuery("insert into item values (3, 'c')");
            con.ParameterClear();
            con.ParameterAdd("min", (int?)3);
            Assert.Equal("c", con.ExecuteProcedureDTtrans("itens").Rows[0]["nome"]);
            con.RollbackTransaction();
            con.CloseConection();
        }

        [Fact]
        public void ProceduresQueAlteramLinhas()
        {
            Banco.Sql("drop table if exists fila; create table fila (id integer, conta text); insert into fila values (1, ''), (2, ''), (3, '')");
            Banco.Proc("apaga", "delete from fila where id = @id");
            Banco.Proc("apaga_todos", "delete from fila where id > 1");
            Banco.Proc("autoriza", "update fila set conta = @conta; select 'A' || @conta as conta, 'P1' as protocolo");
            Banco.Proc("conta", "select count(*) as RETURN from fila where conta = @conta");
            var con = Banco.Con();
            con.ParameterAdd("id", (int?)3);
            // apaga removes id 3 (one row), then apaga_todos removes id 2, leaving only row 1 for
            // autoriza to update.
            Assert.Equal(1, con.ExecuteNonQueryProc("apaga"));
            Assert.Equal(1, con.ExecuteFunction("apaga_todos"));
            con.ParameterClear();
            con.ParameterAdd("conta", "9");
            con.ParameterReturnAdd("protocolo", 20);
            string conta = "", protocolo = "";
            Assert.Equal(1, con.ExecuteProcedureAutBank("autoriza", "conta", ref conta, "protocolo", ref protocolo));
            Assert.Equal("A9", conta);
            Assert.Equal("P1", protocolo);
            con.ParameterClear();
            con.ParameterAdd("conta", "9");
            con.ParameterReturnAdd("total", typeof(int));
            con.ExecuteNonQueryProc("conta");
            Assert.Equal(1, con.CM.Parameters["total"].Value);
        }

        [Fact]
        public void LeituraLinhaALinha()
        {
            var con = Banco.Con();
            con.ParameterAdd("min", (int?)1);
            con.ExecuteQueryDR("itens");
            var nomes = new List<object>();
            while (con.DR_Read())
                nomes.Add(con.DR_Item("nome"));
            con.DR_finaliza();
            Assert.Equal(new object[] { "a", "b" }, nomes);
        }

        [Fact]
        public void TabelaComoParametroDeProcedure()
        {
            Banco.Proc("soma_lista", "select sum(valor) as total from lista");
            var lista = new DataTable();
            lista.Columns.Add("valor", typeof(int));
            lista.Rows.Add(2);
            lista.Rows.Add(3);
            var con = Banco.Con();
            con.ParameterAdd("@lista", lista);
            Assert.Equal(5L, con.ExecuteProc("soma_lista").Rows[0]["total"]);
        }

        [Fact]
        public void TransacoesAninhadasEDesfeitas()
        {
            Banco.Sql("drop table if exists conta; create table conta (id integer)");
            var con = Banco.Con();
            con.OpenConection();
            // Begin and Commit are called twice each, and so is Close. The row from this pair of
            // commits is expected to survive, while row 2 from the later transaction is rolled
            // back, leaving one row.
            con.BeginTransaction();
            con.BeginTransaction();
            con.ExecuteNonQuery("insert into conta values (1)");
            con.CommitTransaction();
            con.CommitTransaction();
            con.CloseConection();
            con.CloseConection();
            con.BeginTransaction();
            con.ExecuteNonQuery("insert into conta values (2)");
            con.RollbackTransaction();
            Assert.Single(con.ExecuteQuery("select id from conta").Rows);
            con.CloseConection();
            Assert.True(con.IsTransactionRollBack());
            Assert.Equal(1, Banco.Consulta("select id from conta").Rows.Count);
        }

        [Fact]
        public void TransacaoPendenteOuAusente()
        {
            var con = Banco.Con();
            con.BeginTransaction();
            // Closing with a transaction still open throws, and so does committing on a connection
            // that never began one.
            Assert.Equal("Conexão com banco de dados foi fechada, mas existe(m) 1 transação(ões) pendente(s).", Assert.Throws<Exception>(() => con.CloseConection()).Message);
            Assert.Equal("Quantidade inválida de transações registrada.", Assert.Throws<Exception>(() => Banco.Con().CommitTransaction()).Message);
        }
    }
}
