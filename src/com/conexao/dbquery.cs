/*
 * Builds an in-memory description of a query rather than SQL text: a list of tables, each holding
 * fields that can be returned, filtered or linked to another table, plus an ordering list and a
 * paging window. The field methods always act on the table added most recently, so TabelaAdd must
 * come before any Campo_Add, filtroAdd or refer_Add. Until then the current position is -1 and
 * those calls fail on the list lookup. The finished object is what
 * conection_i.ExecuteQuery(dbquery) receives.
 */
using System.Collections.Generic;

namespace ralvelin.com.conexao
{
    public class dbquery
    {
        public enum tipoFiltro { igual = 1, like = 2, maior = 3, menor = 4, diferente = 5, conteudo = 6, completo = 7, entre = 8, em = 9 }

        /// <summary>
        /// Position of the most recently added table in _conteudo.tabelas, or -1 when none has been
        /// added.
        /// </summary>
        int index = -1;
        public int _paginacaoini = 0;
        int indexOrdenacao = 0;
        public conteudo _conteudo { get; set; }
        public ordenacao _ordenacao { get; set; }
        public string cd_usuario { get; set; }
        public bool filtrar_alcada { get; set; }
        public string campo_nivel_alcada { get; set; }
        public bool paginacao { get; set; }
        /// <summary>
        /// Setting this also sets paginacaofim to a 150-row inclusive window, for example 0 gives
        /// 149 and 150 gives 299. To override the end, assign paginacaofim after this property.
        /// Writing _paginacaoini directly leaves paginacaofim unchanged.
        /// </summary>
        public int paginacaoini
        {
            get
            {
                return _paginacaoini;
            }
            set
            {
                paginacaofim = value + 149;
                _paginacaoini = value;
            }
        }
        public int paginacaofim { get; set; }
        public bool distinct { get; set; }
        public string somar { get; set; }

        /// <summary>
        /// Both lists start empty so the Add methods never meet a null list.
        /// </summary>
        public dbquery()
        {
            _conteudo = new conteudo();
            _conteudo.tabelas = new List<tabela>();
            _ordenacao = new ordenacao();
            _ordenacao.ordem = new List<ordem>();
            somar = "";           
        }

        public void TabelaAdd(string nome, string join = "")
        {
            // The first table always gets an empty join, whatever is passed. Later tables get "
            // join" appended, so "left" becomes "left join" and the default "" becomes " join".
            if (index == -1) { join = ""; } else { join += " join"; }
            _conteudo.tabelas.Add(new tabela { nome = nome, campos = null, relacionamento = null, join = join });
            index++;
            _conteudo.tabelas[index].campos = new List<campo>();
        }

        /// <summary>
        /// Linear search for the first field with exactly this name (case-sensitive); returns its
        /// zero-based position or -1.
        /// </summary>
        public int campo_existe(tabela tabela, string nome)
        {
            int index = 0;
            foreach (var item in tabela.campos)
            {
                if (item.nome == nome)
                {
                    return index;
                }
                index++;
            }

            return -1;
        }

        /// <summary>
        /// A match also needs the same tipoFiltro. Fields added by Campo_Add keep the default value
        /// 0, which is not a member of the enum, so filtering such a field adds a second entry for
        /// it.
        /// </summary>
        public int filtro_existe(tabela tabela, string nome, tipoFiltro tipo)
        {
            int index = 0;
            foreach (var item in tabela.campos)
            {
                if (item.nome == nome && item.tipoFiltro == tipo)
                {
                    return index;
                }
                index++;
            }

            return -1;
        }

        /// <summary>
        /// "1" or null is replaced by the first table's first field, for example table "cliente"
        /// with first field "id" gives "cliente.id"; that table and field must already exist.
        /// </summary>
        public void Ordenacao_Add(string campo, string tipo)
        {
            if (campo == "1" || campo == null)
                campo = _conteudo.tabelas[0].nome + "." + _conteudo.tabelas[0].campos[0].nome;
                        
            _ordenacao.ordem.Add(new ordem { campo = campo, tipo = tipo });
            indexOrdenacao++;
        }

        /// <summary>
        /// A name already present in the current table is ignored.
        /// </summary>
        public void Campo_Add(string nome)
        {
            if (campo_existe(_conteudo.tabelas[index], nome) == -1)
            {
                _conteudo.tabelas[index].campos.Add(new campo { filtro = false, nome = nome, referencia = false, refnome = "", retorna = true });
            }
        }

        /// <summary>
        /// If the name is already present, the textolivre value is dropped rather than stored.
        /// </summary>
        public void Campo_Add(string nome, string textolivre)
        {
            if (campo_existe(_conteudo.tabelas[index], nome) == -1)
            {
                _conteudo.tabelas[index].campos.Add(new campo { filtro = false, nome = nome, referencia = false, refnome = "", textolivre = textolivre, retorna = true });
            }
        }

        public void filtroAdd(string nome, tipoFiltro tipo = tipoFiltro.igual, string conteudo = "", bool retorna = true)
        {
            var i = filtro_existe(_conteudo.tabelas[index], nome, tipo);
            if (i == -1)
            {
                _conteudo.tabelas[index].campos.Add(new campo { filtro = true, nome = nome, referencia = false, refnome = "", tipoFiltro = tipo, conteudo = conteudo, retorna = retorna });
            }
            else
            {
                _conteudo.tabelas[index].campos[i].filtro = true;
                _conteudo.tabelas[index].campos[i].tipoFiltro = tipo;
                _conteudo.tabelas[index].campos[i].conteudo = conteudo;
                
            }
        }

        public void refer_Add(string nome, string refnome, string reftabela, string tipo = "", bool retorna = true)
        {
            // Matches by name only. An existing field keeps its tipoRef and retorna.
            var i = campo_existe(_conteudo.tabelas[index], nome);
            if (i == -1)
            {
                // New reference entries start with filtro false, while existing ones keep their
                // filter settings, so one field can be both a filter and a reference.
                _conteudo.tabelas[index].campos.Add(new campo { filtro = false, nome = nome, referencia = true, refnome = refnome, reftabela = reftabela, tipoRef = tipo, retorna = retorna });
            }
            else
            {
                _conteudo.tabelas[index].campos[i].referencia = true;
                _conteudo.tabelas[index].campos[i].refnome = refnome;
                _conteudo.tabelas[index].campos[i].reftabela = reftabela;

            }
        }
    }

    public class conteudo
    {
        public IList<tabela> tabelas { get; set; }
    }

    public class ordenacao
    {
        public IList<ordem> ordem { get; set; }
    }

    public class ordem
    {
        public string campo { get; set; }
        public string tipo { get; set; }
    }

    public class tabela
    {
        public string nome { get; set; }
        public string join { get; set; }
        public IList<campo> campos { get; set; }
        /// <summary>
        /// Nothing in this class ever sets relacionamento, so it stays null.
        /// </summary>
        public IList<campo> relacionamento { get; set; }
    }

    public class campo
    {
        public string nome { get; set; }
        public string refnome { get; set; }
        public bool filtro { get; set; }
        public bool referencia { get; set; }
        public dbquery.tipoFiltro tipoFiltro { get; set; }
        public string conteudo { get; set; }
        public string reftabela { get; set; }
        public string textolivre { get; set; }
        public string tipoRef { get; set; }
        public bool retorna { get; set; }
    }
}
