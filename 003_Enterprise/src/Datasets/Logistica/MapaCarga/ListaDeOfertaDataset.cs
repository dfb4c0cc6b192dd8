/*
 * Builds the data behind report R002A: it wraps the raw report filters, turns them into display
 * parameters, then runs one SQL query over invoices, order items, customers, addresses, phones and
 * products and stores the rows in Dados. _InicializaFiltros must run before _InicializaParametros,
 * because the parameter step reads the filter properties, which stay null until the filter step
 * assigns them. _Carregar first reads a company setting that decides whether lot, shade and gauge
 * columns and joins are spliced into the query text. The query is then run with no SQL parameters.
 * A set of private helpers builds a second query, summarises an order's receivable documents as
 * one text line, formats money and reads typed values from result rows.
 */
using Enterprise.DB;
using Enterprise.Datasets.Lib;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;
using Enterprise.UseCases.Parametro;
using Enterprise.Utils;
using Parametros = Enterprise.Utils.Parametros;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Enterprise.Datasets.Logistica.MapaCarga;

[Relatorio("R002A")]
public class ListaDeOfertaDataset : Dataset<ListaDeOfertaDataset>
{
    /// <summary>
    /// Forwards the context, the R002A filter input and the immutable parameters to the base
    /// Dataset; the fourth base argument is passed as null.
    /// </summary>
    public ListaDeOfertaDataset(
        EnterpriseDBContext dbContext,
        FiltrosRelatorioR002A filtros,
        ParametrosImutaveis parametrosImutaveis) :
        base(dbContext, filtros, parametrosImutaveis, null)
    { }

    /// <summary>
    /// The three list filters receive dbContext when built, while the date and the two flag filters
    /// wrap only the raw input value.
    /// </summary>
    public FiltroIn<string[]> ListaOfertas { get; set; }
    public FiltroIn<string[]> ListaFornecedores { get; set; }
    public FiltroIn<string[]> Classes { get; set; }
    public FiltroMaiorOuIgual<DateTime> DataEntreValidadeInicialFinal { get; set; }
    public FiltroIgual<string> PrecoOfertaMaiorQueZero { get; set; }
    public FiltroIgual<string> ImprimirDescricaoLonga { get; set; }

    /// <summary>
    /// Every [Parametro] property holds display text, mostly "Sim" or "Não", filled in
    /// _InicializaParametros from the filter wrappers above.
    /// </summary>
    [Parametro]
    public string ParamSelecionouListaOfertas { get; set; }
    [Parametro]
    public string ParamSelecionouListaFornecedores { get; set; }
    [Parametro]
    public string ParamSelecionouClasses { get; set; }
    [Parametro]
    public string ParamListaOfertas { get; set; }
    [Parametro]
    public string ParamListaFornecedores { get; set; }
    [Parametro]
    public string ParamListaClasses { get; set; }
    [Parametro]
    public string ParamPrecoOfertaMaiorQueZero { get; set; }
    /// <summary>
    /// Despite its name, this holds the dd/MM/yyyy text of DataEntreValidadeInicialFinal or the
    /// placeholder __/__/____ when that filter is not defined.
    /// </summary>
    [Parametro]
    public string ParamListaOfertaPorAreaVendas { get; set; }
    [Parametro]
    public string ParamTrabalhaComComissaoParaGrupoProdOferta { get; set; }
    [Parametro]
    public string ParamEstrClasseProduto { get; set; }
    [Parametro]
    public string ParamImprimirDescricaoLonga { get; set; }

    /// <summary>
    /// No input is rejected: the method always reports success with a null error.
    /// </summary>
    protected override bool _ExecutarValidacoes(out ErroSistema erroSistema)
    {
        erroSistema = null;
        return true;
    }

    protected override void _InicializaFiltros()
    {
        // Direct cast of the base Filtros object; it throws InvalidCastException if Filtros holds
        // any type other than FiltrosRelatorioR002A.
        var filtros = (FiltrosRelatorioR002A)Filtros;

        ListaOfertas = new FiltroIn<string[]>(filtros.ListaOfertas, dbContext);
        ListaFornecedores = new FiltroIn<string[]>(filtros.ListaFornecedores, dbContext);
        Classes = new FiltroIn<string[]>(filtros.Classes, dbContext);
        DataEntreValidadeInicialFinal = new FiltroMaiorOuIgual<DateTime>(filtros.DataEntreValidadeInicialFinal);
        PrecoOfertaMaiorQueZero = new FiltroIgual<string>(filtros.PrecoOfertaMaiorQueZero);
        ImprimirDescricaoLonga = new FiltroIgual<string>(filtros.ImprimirDescricaoLonga);
    }

    protected override void _InicializaParametros()
    {
        // "Sim" requires both a filled filter and at least one element, so a filled filter holding
        // an empty array still gives "Não".
        ParamSelecionouListaOfertas =
            ListaOfertas.FiltroPreenchido() && ListaOfertas.Valor.Any()
                ? "Sim"
                : "Não";
        ParamSelecionouListaFornecedores =
            ListaFornecedores.FiltroPreenchido() && ListaFornecedores.Valor.Any()
                ? "Sim"
                : "Não";
        ParamSelecionouClasses =
            Classes.FiltroPreenchido() && Classes.Valor.Any()
                ? "Sim"
                : "Não";

        // In the custom pattern, '/' is replaced by the current culture's date separator, so the
        // text can differ from the literal placeholder's slashes.
        if (FiltroDefinido(DataEntreValidadeInicialFinal))
        {
            ParamListaOfertaPorAreaVendas =
                DataEntreValidadeInicialFinal.Valor.ToString("dd/MM/yyyy");
        }
        else
        {
            ParamListaOfertaPorAreaVendas = "__/__/____";
        }

        // This reads ParamSelecionouListaOfertas, so it must stay below the assignments above.
        // Names are looked up through MontarListaFiltro only when something was selected;
        // otherwise the literal "Não" is shown.
        ParamListaOfertas =
            ParamSelecionouListaOfertas == "Não"
                ? "Não"
                : MontarListaFiltro.NomesOfertas(dbContext, ListaOfertas);

        ParamListaFornecedores =
            ParamSelecionouListaFornecedores == "Não"
                ? "Não"
                : MontarListaFiltro.NomesFornecedores(dbContext, ListaFornecedores);
        ParamListaClasses =
            ParamSelecionouClasses == "Não"
                ? "Não"
                : MontarListaFiltro.NomesClassesProdutos(dbContext, Classes);

        // Only an exact uppercase "S" gives "Sim"; a lowercase "s", a null Valor or an unfilled
        // filter all give "Não".
        ParamPrecoOfertaMaiorQueZero =
            PrecoOfertaMaiorQueZero.FiltroPreenchido() && "S" == PrecoOfertaMaiorQueZero.Valor
                ? "Sim"
                : "Não";

        ParamImprimirDescricaoLonga =
            ImprimirDescricaoLonga.FiltroPreenchido() && "S" == ImprimirDescricaoLonga.Valor
                ? "Sim"
                : "Não";
    }

    /// <summary>
    /// Reads the company lot setting, builds the list of SELECT texts, runs the combined SQL with a
    /// null parameter list and replaces Dados with one ObjetoFinalListaDeOferta per returned row
    /// before reporting success.
    /// </summary>
    public override ResultadoOperacao<ListaDeOfertaDataset> _Carregar()
    {
        bool isLote =
            _ParamControleLoteTonalidade(
                ParametrosImutaveis.OidEmpresa,
                dbContext);

        var selects = new List<string>()
        {
            ObterConsultaPrincipal(isLote),
        };

        // With the single entry in selects, String.Join returns that query unchanged. With two
        // entries, they would be joined by a newline and " UNION ALL ", which keeps duplicate rows
        // across the parts while each part stays DISTINCT internally.
        var sql = String.Join(Environment.NewLine + " UNION ALL ", selects);

        var dados = ExecutarSQL
            .DictAsObject(sql, dbContext, null)
            .Select(
                row => new ObjetoFinalListaDeOferta()
                {
                })
            .ToList();

        Dados = dados;

        return ResultadoOperacao<ListaDeOfertaDataset>.Sucesso(this);
    }

    /// <summary>
    /// Returns the query for invoices whose TPO does not start with '9'. When isLote is true, the
    /// lot columns are inserted just before the address columns and the lot joins just before the
    /// WHERE; when it is false, both spots get empty strings and the column list still closes
    /// correctly.
    /// </summary>
    public string ObterConsultaPrincipal(bool isLote)
    {
        string joinLote = isLote ? AdicionarJoinControleLoteTonalidade() : "";
        string campoLote = isLote ? AdicionarCamposControleLoteTonalidade() : "";

        string sql = $@"           
            SELECT DISTINCT
                -- CAPA 
                NF.FILIAL, IFAT.NUMEROLISTA AS CARGA, T.NOME AS TRANSPORTADORA, COMPLNF.PLACA, 
                CLI.NOME AS CLIENTE, PA.RAZAOSOCIAL, IFAT.ORDEMENTREGA, NF.NUMNOTA, NF.SERIE,
                NF.DTEMIS, NF.VALCONTAB AS VALORNF, V.NOME AS VENDEDOR, NF.NUMPED,
                (SELECT SUM(I2.QUANT * P2.PESOUNIT) 
                    FROM ITNFSAICAD I2 
                    INNER JOIN PRODUTOCAD P2 ON I2.CODPRO = P2.CODPRO
                    WHERE I2.NUMORD = INF.NUMORD) AS PESOTOTAL,
                
                -- DADOS (ITENS/PRODUTOS)
                INF.CODPRO, INF.QUANT, INF.UNIDADE, PROD_P.DESCR, PROD_C.DESCRICAOLONGA,
                ROUND(CASE 
                    WHEN ISNULL(PROD_IFE.VENDAMINIMA, 0) > 0 THEN INF.QUANT / PROD_IFE.VENDAMINIMA
                    WHEN PROD_C.VENDAMINIMA <> 0 THEN INF.QUANT / PROD_C.VENDAMINIMA
                    ELSE 0 
                END, 2) AS VOLUME,
                INF.PRECO, (INF.PRECO * INF.QUANT) AS PRECOTOTAL, INF.VALDESC,
                ICLICOMP.OBSERVACAO AS OBSERVITEM,
                {campoLote}
                
                -- ENDEREÇO
                EN.RUA AS ENDERECO, EN.NUMERO, EN.COMPLEMENTO, EN.BAIRRO, CI.NOME AS CIDADE, PR.NOME AS ESTADO, EN.REFERENCIA,
                                
                -- TELEFONE FIXO
                COM_TEL.VALOR AS TELEFONE,
                                
                -- CELULAR
                COM_CEL.VALOR AS CELULAR,
                
                PC.OBSERV AS OBSEORC, PC.OBS AS OBSNF,
                
                TP_DOC.NOME AS TIPODOCUMENTO,
                
                -- CONDICAO PAGAMENTO 
                FP.NOME AS CONDPAGTO,
                                
                -- VENCIMENTO
                COALESCE(
                STUFF((
                    SELECT ' ' + CONVERT(VARCHAR(10), DTPREV, 103)
                    FROM PREVCLICAD
                    WHERE NUMPED = NF.NUMPED
                    FOR XML PATH('')
                ), 1, 1, ''), '') AS VENCIMENTOS
                                

                FROM NFSAIDACAD NF 
                JOIN COMPLNFFAT COMPLNF ON NF.NUMORD = COMPLNF.NUMORD
                JOIN PEDICLICAD PC ON NF.NUMPED = PC.NUMPED
                JOIN ITEMCLICAD ICLI ON NF.NUMPED = ICLI.NUMPED -- CONSOLIDANDO ITEMCLICAD
                JOIN ITEMCLICOMPLEMENTO ICLICOMP ON ICLICOMP.RITEM = ICLI.ITEM AND ICLICOMP.NUMPED = ICLI.NUMPED
                JOIN ITEMFATURADO IFAT ON ICLI.NUMPED = IFAT.PEDIDO AND ICLI.ITEM = IFAT.ITEM 
                JOIN VENDEDOCAD V ON NF.CODVEND = V.CODVEND  
                LEFT JOIN TABTRANFAT T ON NF.CODTRAN = T.CODTRAN 
                JOIN ITEM I ON NF.CODCLIE = I.OID  
                JOIN HISTENTCAD H ON NF.NUMORD = H.NUMORD 
                JOIN ITNFSAICAD INF ON NF.NUMORD = INF.NUMORD AND INF.ITEMPEDIDO = ICLI.ITEM
                LEFT JOIN CLIENTECAD CLI ON NF.CODCLIE = CLI.OID
                LEFT JOIN PESSOA_R PA ON NF.CODCLIE = PA.OID
                LEFT JOIN FORMADEPAGAR_R FP ON FP.OID = NF.CONDPAG

                -- JOIN PARA ENDERECO
                LEFT JOIN ENDERECO_R EN ON EN.OID = (CASE WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT THEN COMPLNF.CODENDENT ELSE PC.CODENDENT END)
                                        AND EN.RITEM = NF.CODCLIE
                LEFT JOIN CIDADE_R CI ON EN.RCIDADE = CI.OID
                LEFT JOIN PROVINCIA_R PR ON CI.RPROVINCIA = PR.OID

                -- JOIN PARA TELEFONE FIXO
                LEFT JOIN COMUNICACAO COM_TEL ON COM_TEL.RITEM = NF.CODCLIE 
                                        AND COM_TEL.RENDERECO = (CASE WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT THEN COMPLNF.CODENDENT ELSE PC.CODENDENT END)
                                        AND COM_TEL.RTIPO IN (SELECT OID FROM CATEGORIA WHERE NOMEINTERNO = 'COMUNICACAO_TELEFONE')
                                                    
                -- JOIN PARA CELULAR
                LEFT JOIN COMUNICACAO COM_CEL ON COM_CEL.RITEM = NF.CODCLIE 
                                        AND COM_CEL.RENDERECO = (CASE WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT THEN COMPLNF.CODENDENT ELSE PC.CODENDENT END)
                                        AND COM_CEL.RTIPO IN (SELECT OID FROM CATEGORIA WHERE NOMEINTERNO = 'COMUNICACAO_CELULAR')

                -- JOINS PARA OS PRODUTOS
                INNER JOIN PRODUTOCAD PROD_P ON INF.CODPRO = PROD_P.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO PROD_C ON PROD_P.CODPRO = PROD_C.CODPRO
                LEFT JOIN ITEMFILEST PROD_IFE ON PROD_IFE.CODPRO = INF.CODPRO 
                                            AND PROD_IFE.FILIAL = CASE WHEN ISNULL(ICLI.FILIALRETIRADA, '') = '' 
                                                                THEN ICLI.FILIAL 
                                                                ELSE ICLI.FILIALRETIRADA END
                
                LEFT JOIN PREVCLICAD PREV ON NF.NUMPED = PREV.NUMPED
                LEFT JOIN TIPODEDOCUMENTO_R TP_DOC ON PREV.TIPODOC = TP_DOC.OID                                                                
                
                {joinLote}
                {MontarWhere()}
                AND LEFT(NF.TPO,1) <> '9'
                AND NF.Atualiz = 1
                AND NF.Flagemit = 1
                AND NF.DtCancel IS NULL
                AND H.TipoHist <> '4'
                AND ICli.SitFat = '1'
                AND IFat.Faturado IS NOT NULL
                AND IFat.Cancelado IS NULL
                AND NOT EXISTS(SELECT 1 FROM HISTENTCAD H1 WHERE H1.NUMORD=NF.NUMORD AND H1.TIPOHIST='4')";

        return sql;
    }

    /// <summary>
    /// Builds the counterpart query for invoices whose TPO starts with '9' and whose NUMPED is 0 or
    /// 7. It starts from ITEMFATURADO and reaches the invoice through ICLI.NUMORDFAT. The CLIENTE
    /// column comes from the PESSOA_R of the branch in PC.DESTINO, and the address is taken
    /// directly from COMPLNFFAT.CODENDENT. Products are joined by ICLI.CODPRO instead of
    /// INF.CODPRO. The lot columns and joins are spliced in the same way as in
    /// ObterConsultaPrincipal.
    /// </summary>
    private string SelecionarTransferenciasNaoEmitirPedidoTrans(bool isLote)
    {
        var campoLote = isLote ? AdicionarCamposControleLoteTonalidade() : "";
        var joinLote = isLote ? AdicionarJoinControleLoteTonalidade() : "";

        string sql = $@"
        SELECT DISTINCT
            --CAPA
            NF.FILIAL, 
            IFAT.NUMEROLISTA AS CARGA, 
            T.NOME AS TRANSPORTADORA, 
            C.PLACA, 
            I.RAZAOSOCIAL AS CLIENTE, 
            PA.RAZAOSOCIAL,
            IFAT.ORDEMENTREGA, 
            NF.NUMNOTA, 
            NF.SERIE,
            NF.DTEMIS, 
            NF.VALCONTAB AS VALORNF, 
            V.NOME AS VENDEDOR, 
            NF.NUMPED,
            (SELECT SUM(I2.QUANT * P2.PESOUNIT)
                FROM ITNFSAICAD I2
                INNER JOIN PRODUTOCAD P2 ON I2.CODPRO = P2.CODPRO
                WHERE I2.NUMORD = INF.NUMORD) AS PESOTOTAL,


            --DADOS(ITENS / PRODUTOS)
            INF.CODPRO,
            INF.QUANT, 
            INF.UNIDADE, 
            P.DESCR, 
            CP.DESCRICAOLONGA,
            ROUND(CASE
            WHEN ISNULL(IFE.VENDAMINIMA, 0) > 0 THEN INF.QUANT / IFE.VENDAMINIMA
            WHEN CP.VENDAMINIMA<> 0 THEN INF.QUANT / CP.VENDAMINIMA
            ELSE 0
            END, 2) AS VOLUME,
            INF.PRECO, 
            (INF.PRECO * INF.QUANT) AS PRECOTOTAL,
            INF.VALDESC,
            ICLICOMP.OBSERVACAO AS OBSERVITEM,
            
            {campoLote}
            
            --ENDEREÇO
            EN.RUA AS ENDERECO, 
            EN.NUMERO, 
            EN.COMPLEMENTO, 
            EN.BAIRRO, 
            CI.NOME AS CIDADE, 
            PR.NOME AS ESTADO, 
            EN.REFERENCIA,
    
            --TELEFONE FIXO
            COM_TEL.VALOR AS TELEFONE,
    
            --CELULAR
            COM_CEL.VALOR AS CELULAR,
    
            --OBSERVAÇÕES
            PC.OBSERV AS OBSEORC, 
            PC.OBS AS OBSNF,
    
            --PAGAMENTO
            FP.NOME AS CONDPAGTO,
            TP_DOC.NOME AS TIPODOCUMENTO,

            COALESCE(
            STUFF((
                SELECT ' ' + CONVERT(VARCHAR(10), DTPREV, 103)
                FROM PREVCLICAD
                WHERE NUMPED = NF.NUMPED
                FOR XML PATH('')
            ), 1, 1, ''), '') AS VENCIMENTOS
            FROM ITEMFATURADO IFAT
                JOIN PEDICLICAD PC ON PC.NUMPED = IFAT.PEDIDO
                JOIN ITEMCLICAD ICLI ON PC.NUMPED = ICLI.NUMPED AND IFAT.ITEM = ICLI.ITEM
                JOIN ITEMCLICOMPLEMENTO ICLICOMP ON ICLI.ITEM = ICLICOMP.RITEM AND ICLICOMP.NUMPED = ICLI.NUMPED
                JOIN NFSAIDACAD NF ON ICLI.NUMORDFAT = NF.NUMORD
                JOIN ITNFSAICAD INF ON NF.NUMORD = INF.NUMORD AND INF.ITEMPEDIDO = ICLI.ITEM
                JOIN COMPLNFFAT C ON NF.NUMORD = C.NUMORD
                JOIN VENDEDOCAD V ON NF.CODVEND = V.CODVEND
                JOIN FILIALCAD F ON F.FILIAL = PC.DESTINO
                JOIN PESSOA_R I ON F.OID = I.OID
                LEFT JOIN TABTRANFAT T ON NF.CODTRAN = T.CODTRAN
                LEFT JOIN CLIENTECAD CLI ON NF.CODCLIE = CLI.OID

                -- JOINS PARA PRODUTOS(NECESSÁRIOS PARA DESCR, DESCRICAOLONGA)
                INNER JOIN PRODUTOCAD P ON ICLI.CODPRO = P.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO CP ON P.CODPRO = CP.CODPRO
                LEFT JOIN ITEMFILEST IFE ON IFE.CODPRO = INF.CODPRO
                                            AND IFE.FILIAL = CASE WHEN ISNULL(ICLI.FILIALRETIRADA, '') = ''
                                                                THEN ICLI.FILIAL
                                                                ELSE ICLI.FILIALRETIRADA END

                 --JOIN PARA ENDERECO
                 LEFT JOIN ENDERECO_R EN ON EN.OID = C.CODENDENT
                 LEFT JOIN CIDADE_R CI ON EN.RCIDADE = CI.OID
                 LEFT JOIN PROVINCIA_R PR ON CI.RPROVINCIA = PR.OID

                 LEFT JOIN PESSOA_R PA ON NF.CODCLIE = PA.OID

                -- - JOIN PARA TELEFONE FIXO
                LEFT JOIN COMUNICACAO COM_TEL ON COM_TEL.RITEM = NF.CODCLIE
                                        AND COM_TEL.RENDERECO = C.CODENDENT
                                        AND COM_TEL.RTIPO IN(SELECT OID FROM CATEGORIA WHERE NOMEINTERNO = 'COMUNICACAO_TELEFONE')


                 --JOIN PARA CELULAR
                LEFT JOIN COMUNICACAO COM_CEL ON COM_CEL.RITEM = NF.CODCLIE
                                        AND COM_CEL.RENDERECO = C.CODENDENT
                                        AND COM_CEL.RTIPO IN(SELECT OID FROM CATEGORIA WHERE NOMEINTERNO = 'COMUNICACAO_CELULAR')
                {joinLote}
                LEFT JOIN PREVCLICAD PREV ON NF.NUMPED = PREV.NUMPED
                LEFT JOIN TIPODEDOCUMENTO_R TP_DOC ON PREV.TIPODOC = TP_DOC.OID
                LEFT JOIN FORMADEPAGAR_R FP ON FP.OID = NF.CONDPAG
                {MontarWhere()}
                AND NF.Atualiz = 1 AND NF.DtCancel IS NULL AND NF.Flagemit = 1 
			    AND NF.TPO LIKE '9%' AND NF.NUMPED IN (0,7) 
			    AND IFat.Cancelado IS NULL 
			    AND ICli.SitFat = '1' 
			    AND IFat.Faturado IS NOT NULL";

        return sql;
    }

    /// <summary>
    /// The joins refer to the INF and NF aliases, so they can only be placed after both are joined.
    /// They are LEFT JOINs, so items without a lot still appear, but an item with several SAIDALOTE
    /// rows produces one row per lot. BITOLA and TONALIDADE are two aliases of the same ITEM table.
    /// </summary>
    private string AdicionarJoinControleLoteTonalidade()
    {
        return $@"
            LEFT JOIN SAIDALOTE SLOTE ON INF.CODPRO = SLOTE.CODPRO AND SLOTE.NUMORD = NF.NUMORD
            LEFT JOIN LOTE ON INF.CODPRO = LOTE.CODPRO AND SLOTE.LOTEINTERNO = LOTE.LOTEINTERNO
            LEFT JOIN ITEM AS BITOLA ON LOTE.BITOLA = BITOLA.OID
            LEFT JOIN ITEM AS TONALIDADE ON LOTE.TONALIDADE = TONALIDADE.OID ";
    }

    private string AdicionarCamposControleLoteTonalidade()
    {
        // The trailing comma is required because these columns are always followed by the address
        // columns in both queries.
        return @"
            LOTE.LOTE, 
            TONALIDADE.NOME AS TONALIDADE,
            BITOLA.NOME AS BITOLA, 
            SLOTE.QUANT AS QUANTLOTE,";
    }

    /// <summary>
    /// Starting the list with "1 = 1" keeps the clause valid with no other entries and lets both
    /// queries append their fixed conditions with AND. Any further entry would be joined with a
    /// newline and " AND ".
    /// </summary>
    private string MontarWhere()
    {
        List<string> filtros = new List<string>() { "1 = 1" };

        return "WHERE " + String.Join(Environment.NewLine + " AND ", filtros);
    }

    /// <summary>
    /// Sums, for one order, the installments flagged RecDocEntrega = 1 from four sources: document
    /// types outside rsuper 10307, administrators linked by oidcliente, categories under rsuper
    /// 10307 where oidcliente is 7, and finance companies linked by oidcliente. Each source is
    /// grouped by name, so one name can appear once per source.
    /// </summary>
    private List<ObjDocumentoRecebimentoEntrega> ObterDocumentosPorNumPed(int numPed)
    {
        // The outer query's column names come from the first branch's aliases; the later unaliased
        // branches line up with them by position only.
        var sql = @"
            SELECT nome, Quantidade, ValorReceber 
            FROM (
                SELECT t.nome, COUNT(p.tipodoc) AS Quantidade, SUM(p.ValPrev) AS ValorReceber 
                FROM tipodedocumento_r t
                INNER JOIN prevclicad p ON p.tipodoc = t.oid 
                WHERE p.numped = @numPed 
                    AND t.rsuper <> 10307 
                    AND p.RecDocEntrega = 1 
                GROUP BY t.nome

                UNION ALL

                SELECT a.nome, COUNT(p.tipodoc), SUM(p.ValPrev) 
                FROM administradora_r a
                INNER JOIN prevclicad p ON p.oidcliente = a.oid 
                WHERE p.numped = @numPed 
                    AND p.RecDocEntrega = 1 
                GROUP BY a.nome

                UNION ALL

                SELECT c.nome, COUNT(p.tipodoc), SUM(p.ValPrev) 
                FROM categoria_r c
                INNER JOIN prevclicad p ON p.tipodoc = c.oid AND p.oidcliente = 7 
                WHERE p.numped = @numPed 
                    AND c.rsuper = 10307 
                    AND p.RecDocEntrega = 1 
                GROUP BY c.nome

                UNION ALL

                SELECT f.nome, COUNT(p.tipodoc), SUM(p.ValPrev) 
                FROM financeira_r f
                INNER JOIN prevclicad p ON p.oidcliente = f.oid 
                WHERE p.numped = @numPed 
                    AND p.RecDocEntrega = 1 
                GROUP BY f.nome
            ) AS documentos";

        // numPed goes in as a SQL parameter rather than into the text, unlike the filter values in
        // the report queries.
        var parametros = new List<ParametroSQL>
        {
            new ParametroSQL { Nome = "@numPed", Valor = numPed }
        };

        return ExecutarSQL
            .DictAsObject(sql, dbContext, parametros)
            .Select(row => new ObjDocumentoRecebimentoEntrega
            {
                Nome = row["nome"].ToString(),
                Quantidade = Convert.ToInt32(row["Quantidade"]),
                ValorReceber = Convert.ToDecimal(row["ValorReceber"])
            })
            .ToList();
    }

    /// <summary>
    /// Returns one text line plus the summed value, or ("", 0) for an empty list. For example, A
    /// with 2 documents worth 100.5 and B with 1 worth 50 becomes "A (2) = R$ 100.50 / B (1) = R$
    /// 50.00 / Total a Receber = R$ 150.50".
    /// </summary>
    private (string Descricao, decimal TotalReceber) ProcessarDocumentos(List<ObjDocumentoRecebimentoEntrega> documentos)
    {
        if (!documentos.Any())
            return (string.Empty, 0);

        var documentosTexto = new StringBuilder();
        decimal totalReceber = 0;

        foreach (var doc in documentos)
        {
            // Names are cut to 30 characters before trimming, so a name with trailing spaces
            // inside the first 30 can end up shorter than 30.
            var nomeFormatado = doc.Nome.Length > 30 
                ? doc.Nome.Substring(0, 30).Trim() 
                : doc.Nome.Trim();

            documentosTexto.Append($"{nomeFormatado} ({doc.Quantidade}) = R$ {FormatarValor(doc.ValorReceber)} / ");
            totalReceber += doc.ValorReceber;
        }

        // Each document appends at least " / ", so once the list is non-empty, the three removed
        // characters are always that last separator.
        if (documentosTexto.Length > 0)
        {
            documentosTexto.Length -= 3;
            documentosTexto.Append($" / Total a Receber = R$ {FormatarValor(totalReceber)}");
        }

        return (documentosTexto.ToString(), totalReceber);
    }

    private string FormatarValor(decimal valor)
    {
        // N2 with the invariant culture uses ',' for thousands and '.' for decimals, and the
        // Replace then turns the commas into dots. For example, 1234.5 gives "1,234.50" and then
        // "1.234.50".
        return valor.ToString("N2", CultureInfo.InvariantCulture).Replace(",", ".");
    }

    /// <summary>
    /// The four Get*Value helpers share one rule: a missing key or a null value gives "", 0, 0 or
    /// null. Any other value is passed to ToString or Convert, and Convert throws on values it
    /// cannot convert.
    /// </summary>
    private string GetStringValue(Dictionary<string, object> row, string key)
    {
        if (!row.ContainsKey(key) || row[key] == null)
            return "";

        return row[key].ToString().Trim();
    }

    private decimal GetDecimalValue(Dictionary<string, object> row, string key)
    {
        if (!row.ContainsKey(key) || row[key] == null)
            return 0;

        return Convert.ToDecimal(row[key]);
    }

    private int GetIntValue(Dictionary<string, object> row, string key)
    {
        if (!row.ContainsKey(key) || row[key] == null)
            return 0;

        return Convert.ToInt32(row[key]);
    }

    private DateTime? GetDateTimeValue(Dictionary<string, object> row, string key)
    {
        if (!row.ContainsKey(key) || row[key] == null)
            return null;

        return Convert.ToDateTime(row[key]);
    }

    /// <summary>
    /// Looks up the CONTROLE_LOTE_TONALIDADE setting for the given company oid. A null result, a
    /// null Resultado or a null Valor all give false, and only an exact "S" gives true.
    /// </summary>
    private static bool _ParamControleLoteTonalidade(
        int oidEmpresaUsuario,
        EnterpriseDBContext dbContext)
    {
        var inputParametro = new ObterParametroInput()
        {
            NomeInterno = Parametros.SistemaVendas.Empresa.CONTROLE_LOTE_TONALIDADE,
            OidItem = oidEmpresaUsuario
        };

        var parametroControleLoteTonalidade =
            new ObterParametros()
                .Executar(
                    inputParametro,
                    dbContext,
                    true
                );

        var isLote = parametroControleLoteTonalidade?.Resultado?.Valor == "S";

        return isLote;
    }

    /// <summary>
    /// Same lookup pattern as the lot setting, keyed by a branch oid and the
    /// EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA name. The ternary returns the comparison's own value,
    /// so anything except an exact "S" is false.
    /// </summary>
    private static bool _ParamEmitirUmaNfPorPedidoTransferencia(
        int oidFilial,
        EnterpriseDBContext dbContext)
    {
        var inputParametro = new ObterParametroInput()
        {
            NomeInterno = Parametros.SistemaVendas.Filial.EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA,
            OidItem = oidFilial
        };

        bool paramEmitirUmaNfPorPedidoTransferencia =
            new ObterParametros()
                .Executar(
                    inputParametro,
                    dbContext,
                    true)
                ?.Resultado?.Valor == "S"
            ? true
            : false;

        return paramEmitirUmaNfPorPedidoTransferencia;
    }

    /// <summary>
    /// Element type stored in Dados by _Carregar; it declares only a parameterless constructor and
    /// no properties.
    /// </summary>
    public sealed class ObjetoFinalListaDeOferta
    {
        public ObjetoFinalListaDeOferta() { }
    }

    /// <summary>
    /// Holds one row of ObterDocumentosPorNumPed, which ProcessarDocumentos reads to build the
    /// summary line and the total.
    /// </summary>
    private class ObjDocumentoRecebimentoEntrega
    {
        public string Nome { get; set; }
        public int Quantidade { get; set; }
        public decimal ValorReceber { get; set; }
    }
}
