using System.Data;
using ralvelin.com.conexao;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Connections as a caller gets them, and the rows and procedures the tests share: table item
    /// (1 'a', 2 'b'), and the procedures itens (the rows whose id is at least @min), retorno
    /// (answers @texto through P_RETORNO), saida (cod = @a * 2, msg = 'ok ' || @a) and itens_xml
    /// (an XML element a row).
    /// </summary>
    static class Banco
    {
        static Banco()
        {
            Sql("drop table if exists item; create table item (id integer, nome text); insert into item values (1, 'a'), (2, 'b')");
            Proc("itens", "select id, nome from item where id >= @min order by id");
            Proc("retorno", "select @texto as P_RETORNO");
            Proc("saida", "select @a * 2 as cod, 'ok ' || @a as msg");
            Proc("itens_xml", "select '<item id=\"' || id || '\">' || nome || '</item>' from item order by id");
        }

        public static conection_sql Con() => (conection_sql)new conection().getconection("");

        public static void Sql(string comandos) => Con().ExecuteNonQuery(comandos);

        public static void Proc(string nome, string corpo)
        {
            var con = Con();
            con.ParameterAdd("name", nome);
            con.ParameterAdd("body", corpo);
            con.ExecuteNonQuery("insert or replace into procedures (name, body) values (?, ?)");
        }

        public static DataTable Consulta(string sql) => Con().ExecuteQuery(sql);
    }
}
