/*
 * Exercises the dbquery builder against the database through conection_i. Each test fills a
 * dbquery with tables, fields, filters, joins or paging. It puts filter values on the connection
 * with ParameterAdd under a table.field name, runs the query with ExecuteQuery and checks the
 * rows. The static constructor rebuilds three small tables, and every expected value below is
 * worked out from their fixed rows.
 */
using System;
using System.Data;
using System.Linq;
using ralvelin.com.conexao;
using Xunit;

namespace tests
{
    public class DbqueryTests
    {
        /// <summary>
        /// Runs once before the class is first used, so every test sees the same rows. There are
        /// four products priced 2, 5, 12 and 5, and three stock rows, two of them for product 2.
        /// There are also 200 pagina rows, numbered 1 to 200 by the recursive select, each with
        /// valor 1.
        /// </summary>
        static DbqueryTests()
        {
            Banco.Sql("drop table if exists produto; create table produto (id integer, nome text, preco real); insert into produto values (1, 'lapis', 2), (2, 'caneta', 5), (3, 'caderno', 12), (4, 'regua', 5)");
            Banco.Sql("drop table if exists estoque; create table estoque (produto_id integer, deposito text, qtd integer); insert into estoque values (2, 'sul', 10), (2, 'norte', 20), (3, 'sul', 30)");
            Banco.Sql("drop table if exists pagina; create table pagina (id integer, valor integer); insert into pagina with recursive n(i) as (select 1 union all select i + 1 from n where i < 200) select i, 1 from n");
        }

        /// <summary>
        /// The ids of the products that the filters added by montar let through, in order of id.
        /// </summary>
        static string Ids(Action<dbquery, conection_i> montar)
        {
            var con = Banco.Con();
            var query = new dbquery();
            query.TabelaAdd("produto");
            query.Campo_Add("id");
            montar(query, con);
            // Ordering by id makes the joined ids a fixed string such as "2,4" that the tests can
            // compare.
            query.Ordenacao_Add("produto.id", "");
            return string.Join(",", con.ExecuteQuery(query).Rows.Cast<DataRow>().Select(r => r["id"]));
        }

        [Fact]
        public void CadaTipoDeFiltro()
        {
            Assert.Equal("2", Ids((q, c) => { q.filtroAdd("nome"); c.ParameterAdd("produto.nome", "caneta"); }));
            // The like filter with "Ca" is expected to match caneta and caderno, which are
            // lower-case in the table, so the match ignores case.
            Assert.Equal("2,3", Ids((q, c) => { q.filtroAdd("nome", dbquery.tipoFiltro.like); c.ParameterAdd("produto.nome", "Ca"); }));
            // With 5 as the value, maior keeps only price 12 and menor only price 2. diferente
            // keeps both and leaves out the two products priced 5.
            Assert.Equal("3", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.maior); c.ParameterAdd("produto.preco", (double?)5); }));
            Assert.Equal("1", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.menor); c.ParameterAdd("produto.preco", (double?)5); }));
            Assert.Equal("1,3", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.diferente); c.ParameterAdd("produto.preco", (double?)5); }));
            Assert.Equal("4", Ids((q, c) => { q.filtroAdd("id", dbquery.tipoFiltro.em); c.ParameterAdd("produto.id", (int?)4); }));
            // completo takes the whole condition as text and needs no parameter on the connection.
            Assert.Equal("2,4", Ids((q, c) => q.filtroAdd("preco", dbquery.tipoFiltro.completo, "produto.preco = 5")));
        }

        [Fact]
        public void FiltroEntreComDoisLimitesOuUm()
        {
            // entre reads its bounds from the parameter name with 1 and 2 appended. The range 2 to
            // 5 keeps prices 2, 5 and 5, so both bounds are inclusive.
            Assert.Equal("1,2,4", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.entre); c.ParameterAdd("produto.preco1", (double?)2); c.ParameterAdd("produto.preco2", (double?)5); }));
            // With the lower bound null and the upper bound 12, only product 3, priced exactly 12,
            // is expected.
            Assert.Equal("3", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.entre); c.ParameterAdd("produto.preco1", (double?)null); c.ParameterAdd("produto.preco2", (double?)12); }));
        }

        [Fact]
        public void FiltroConteudoSeguidoDeOutroFiltro()
        {
            Assert.Equal("4", Ids((q, c) =>
            {
                // The conteudo condition and the following name filter both apply, so of the two
                // products priced 5 only regua passes.
                q.filtroAdd("preco", dbquery.tipoFiltro.conteudo, "produto.preco = 5");
                q.filtroAdd("nome");
                c.ParameterAdd("produto.nome", "regua");
            }));
        }

        [Fact]
        public void FiltroSemValorOuSemParametro()
        {
            // A null value drops the filter, so all four ids come back. A missing parameter throws
            // instead, with the message checked next.
            Assert.Equal("1,2,3,4", Ids((q, c) => { q.filtroAdd("preco", dbquery.tipoFiltro.maior); c.ParameterAdd("produto.preco", (double?)null); }));
            Assert.Equal("Gerador de query - Parametro inválido.", Assert.Throws<Exception>(() => Ids((q, c) => q.filtroAdd("nome"))).Message);
        }

        [Fact]
        public void PaginacaoComSoma()
        {
            var query = new dbquery { paginacao = true, paginacaoini = 150, somar = "pagina.valor" };
            query.TabelaAdd("pagina");
            query.Campo_Add("id");
            query.Ordenacao_Add("pagina.id", "desc");
            var dt = Banco.Con().ExecuteQuery(query);
            Assert.Equal(51, dt.Rows.Count);
            var linha = dt.Rows[0];
            // Sorted by id descending, position 150 holds id 51, and positions 150 to 200 give 51
            // rows. The first row also carries paging columns. TOTAL counts all 200 rows, and SOMA
            // sums valor over them. RNUM and PRIMEIRO hold the starting position, QUANTIDADE is
            // 150, and ULTIMO is 299, which is PRIMEIRO plus QUANTIDADE minus one.
            Assert.Equal(new object[] { 150L, 299L, 200L, 150L, 200L, 150L, 51L }, new[] { "PRIMEIRO", "ULTIMO", "TOTAL", "QUANTIDADE", "SOMA", "RNUM", "id" }.Select(c => linha[c]));
        }

        [Fact]
        public void OrdenacaoPeloPrimeiroCampoEDistinct()
        {
            var query = new dbquery { distinct = true };
            query.TabelaAdd("produto");
            query.Campo_Add("preco");
            // Ordering by "1" sorts on the first field, and distinct folds the two prices of 5
            // into one row.
            query.Ordenacao_Add("1", "desc");
            Assert.Equal(new object[] { 12.0, 5.0, 2.0 }, Banco.Con().ExecuteQuery(query).Rows.Cast<DataRow>().Select(r => r["preco"]));
        }

        [Fact]
        public void JuncaoPorCampoJaAdicionadoEPorParametro()
        {
            var con = Banco.Con();
            var query = new dbquery();
            query.TabelaAdd("produto");
            query.Campo_Add("nome");
            // Keeps products priced above 4, using the produto.preco parameter added on the next
            // line.
            query.filtroAdd("preco", dbquery.tipoFiltro.maior, "", false);
            con.ParameterAdd("produto.preco", (double?)4);
            query.TabelaAdd("estoque");
            query.Campo_Add("produto_id");
            query.Campo_Add("qtd");
            // Joins estoque.produto_id to produto.id. The next call matches deposito against the
            // estoque.deposito parameter, so the norte row drops out. Ordered by qtd, the result
            // is caneta with 10, then caderno with 30.
            query.refer_Add("produto_id", "id", "produto");
            query.refer_Add("deposito", "?", "", "", false);
            con.ParameterAdd("estoque.deposito", "sul");
            query.Ordenacao_Add("estoque.qtd", "");
            var dt = con.ExecuteQuery(query);
            Assert.Equal(new object[] { "caneta", "caderno" }, dt.Rows.Cast<DataRow>().Select(r => r["nome"]));
            Assert.Equal(new object[] { 10L, 30L }, dt.Rows.Cast<DataRow>().Select(r => r["qtd"]));
        }

        [Fact]
        public void CampoRepetidoEFiltroSubstituido()
        {
            var query = new dbquery();
            query.TabelaAdd("produto");
            query.Campo_Add("id");
            // A second field under the name id is not added, so column outro never appears.
            query.Campo_Add("id", "produto.nome as outro");
            query.filtroAdd("preco", dbquery.tipoFiltro.completo, "produto.preco = 2");
            // The second completo filter on preco replaces the first, so only the product priced
            // 12 is returned.
            query.filtroAdd("preco", dbquery.tipoFiltro.completo, "produto.preco = 12");
            var dt = Banco.Con().ExecuteQuery(query);
            Assert.False(dt.Columns.Contains("outro"));
            Assert.Equal(3L, Assert.Single(dt.Rows.Cast<DataRow>())["id"]);
        }
    }
}
