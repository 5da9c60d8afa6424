/*
 * Creates the connection object: getconection fills an info with the DB_STRING app setting plus
 * the session, client and page arguments, then hands it to conection_sql, returned as conection_i.
 */
using System.Configuration;

namespace ralvelin.com.conexao
{

    /// <summary>
    /// Settings handed to conection_sql; getconection sets provider, sessao, cliente and pagina,
    /// and leaves the three flags false.
    /// </summary>
    public class info
    {
        public string provider { get; set; }
        public string sessao { get; set; }
        public int cliente { get; set; }
        public string pagina { get; set; }
        public bool paginação { get; set; }
        public bool minhaAprovacao { get; set; }
        public bool distinct { get; set; }
    }
    public class conection
    {
        public conection_i getconection(string Base, string sessao = "", int cliente = 0, string pagina = "")
        {
            info conexao = getinfo(Base);
            conexao.sessao = sessao;
            conexao.cliente = cliente;
            conexao.pagina = pagina;
            return new conection_sql(conexao);
         }

        private info getinfo(string sBase)
        {
            return new info { provider = ConfigurationManager.AppSettings["DB_STRING"] };
        }

    }
}
