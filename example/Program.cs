using System;
using System.Data;
using ralvelin.com.conexao;
using ralvelin.portal.conexao;

namespace example
{
    /// <summary>
    /// A derived context needs no members of its own to reach ParameterAdd and ExecuteQuery.
    /// </summary>
    class ClienteContexto : DbContextcs
    {
        public DataTable Cliente(int id)
        {
            ParameterAdd("@id", (int?)id);
            return ExecuteQuery("select nome, cidade from cliente where id = @id");
        }
    }

    class Program
    {
        static void Main()
        {
            conection_i con = new conection().getconection("");
            con.ExecuteNonQuery("drop table if exists cliente; create table cliente (id integer, nome text, cidade text)");

            con.ParameterAdd("name", "cliente_novo");
            con.ParameterAdd("body", "insert into cliente values (@id, @nome, @cidade); select 'RET' || @id as P_RETORNO");
            con.ExecuteNonQuery("insert or replace into procedures (name, body) values (?, ?)");

            string[] nomes = { "Ana", "Bruno", "Carla", "Davi" };
            for (int i = 0; i < nomes.Length; i++)
            {
                // Cleared first, so each call sees only this name's id, nome and cidade.
                con.ParameterClear();
                con.ParameterAdd("id", (int?)(i + 1));
                con.ParameterAdd("nome", nomes[i]);
                // Even indexes go to Recife, so Ana (id 1) and Carla (id 3) are in Recife, and
                // Bruno (2) and Davi (4) are in Natal.
                con.ParameterAdd("cidade", i % 2 == 0 ? "Recife" : "Natal");
                Console.WriteLine("cliente_novo: " + con.ExecuteProcedure("cliente_novo"));
            }

            con.ParameterClear();
            var query = new dbquery();
            query.TabelaAdd("cliente");
            query.Campo_Add("id");
            query.Campo_Add("nome");
            query.filtroAdd("cidade", dbquery.tipoFiltro.igual);
            // Named table.field, matching the equality filter on cidade of table cliente, so the
            // result should list 1 Ana and 3 Carla.
            con.ParameterAdd("cliente.cidade", "Recife");
            Imprimir("filtro cidade = Recife", con.ExecuteQuery(query));

            con.ParameterClear();
            // In the tests, paginacao adds an RNUM row-number column; ordered by nome descending,
            // the rows come as Davi, Carla, Bruno, Ana.
            query = new dbquery { paginacao = true, paginacaoini = 1 };
            query.TabelaAdd("cliente");
            query.Campo_Add("nome");
            query.Ordenacao_Add("cliente.nome", "desc");
            Imprimir("paginação", con.ExecuteQuery(query));

            // Cliente 2 is Bruno, of Natal.
            Imprimir("contexto derivado de DbContextcs, cliente 2", new ClienteContexto().Cliente(2));
        }

        static void Imprimir(string titulo, DataTable dt)
        {
            Console.WriteLine(titulo + ":");
            foreach (DataRow linha in dt.Rows)
                Console.WriteLine("  " + string.Join(" | ", linha.ItemArray));
        }
    }
}
