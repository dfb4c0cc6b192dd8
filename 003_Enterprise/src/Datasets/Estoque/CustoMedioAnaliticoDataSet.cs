/*
 * Builds average-cost stock rows for each product stock record in the selected branch. Each
 * product gets an opening-balance row, then its entry and exit invoice items in the period, with
 * running quantity and value balances carried down those rows. _InicializaFiltros wraps the raw
 * filter input, and _InicializaParametros derives header values from those wrappers. _Carregar
 * runs four queries (branch, products, entries, exits) and matches movements to products in memory
 * by product code and branch. It then accumulates balances on ObjetoFinalRelatorio instances and
 * passes each row to Adicionar as a dictionary.
 */
using System;
using System.Collections.Generic;
using Enterprise.DB;
using Enterprise.Datasets.Lib;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;
using System.Linq;
using Enterprise.Utils;

namespace Enterprise.Datasets.Estoque;

/// <summary>
/// Each instance serves one run: the filter wrappers, header parameters and series are all filled
/// on this object, and _Carregar returns the object itself inside its success result.
/// </summary>
[Relatorio("R0007")]
public class CustoMedioAnaliticoDataSet: Dataset<CustoMedioAnaliticoDataSet>
{
    /// <summary>
    /// Declared with new, so it hides the base class's member of the same name: code typed against
    /// the base sees the base one, while every query here reads this one. It is null until
    /// _InicializaFiltros runs.
    /// </summary>
    public new FiltroIgual<string> FilialFiltro { get; set; }
    /// <summary>
    /// Both date bounds become SQL conditions, on the emission date for exits and the arrival date
    /// for entries; DataInicial's value also dates each opening row.
    /// </summary>
    public FiltroMaiorOuIgual<DateTime?> DataInicial { get; set; }
    public FiltroMenorOuIgual<DateTime?> DataFinal { get; set; }
    public FiltroIn<string[]> Produtos { get; set; }
    public FiltroIgual<string> Moeda { get; set; }
    public FiltroIgual<string> ComIcms { get; set; }
    /// <summary>
    /// The value "N" keeps products with no movement in the period; any other value, including
    /// none, drops them.
    /// </summary>
    public FiltroIgual<string> SoItensMovimentacao { get; set; }
    public FiltroIgual<string> Modelo { get; set; }

    /// <summary>
    /// Header values copied or derived from the filters; they are set only in
    /// _InicializaParametros.
    /// </summary>
    [Parametro] public string FilialSelecionada { get; set; }
    [Parametro] public string ProdutoSelecionado { get; set; }
    [Parametro] public DateTime? PeriodoInicio { get; set; }
    [Parametro] public DateTime? PeriodoFim { get; set; }
    [Parametro] public string ComIcmsSelecionado { get; set; }
    [Parametro] public string ComMovimentacao { get; set; }
    [Parametro] public string MoedaSelecionada { get; set; }
    [Parametro] public string Sistema { get; set; }
    [Parametro] public string Caminho { get; set; }

    /// <summary>
    /// One series per output column; the dictionary keys built in _Carregar spell these property
    /// names, one key per series, so a rename has to be made in both places to keep them aligned.
    /// </summary>
    [EhSeries] public Series<string> Filial { get; set; } = new ();
    [EhSeries] public Series<string> NomeFilial { get; set; } = new ();
    [EhSeries] public Series<string> CodigoInterno { get; set; } = new ();
    [EhSeries] public Series<string> Descricao { get; set; } = new ();
    [EhSeries] public Series<string> NumeroNota { get; set; } = new ();
    [EhSeries] public Series<string> NomeClienteFornecedor { get; set; } = new ();
    [EhSeries] public Series<string> Codigo { get; set; } = new ();
    [EhSeries] public Series<string> Tpo { get; set; } = new ();
    [EhSeries] public Series<string> Cfo { get; set; } = new ();
    [EhSeries] public Series<DateTime> Data { get; set; } = new ();
    [EhSeries] public Series<decimal> ValorContabil { get; set; } = new ();
    [EhSeries] public Series<decimal> AliquotaIpi { get; set; } = new ();
    [EhSeries] public Series<decimal> Icms { get; set; } = new ();
    [EhSeries] public Series<decimal> Custo { get; set; } = new ();
    [EhSeries] public Series<decimal> EntradaQuantidade { get; set; } = new ();
    [EhSeries] public Series<decimal> EntradaValorUnitario { get; set; } = new ();
    [EhSeries] public Series<decimal> SaidaQuantidade { get; set; } = new ();
    [EhSeries] public Series<decimal> SaidaValorUnitario { get; set; } = new ();
    [EhSeries] public Series<decimal> SaidaValorTotal { get; set; } = new ();
    [EhSeries] public Series<decimal> SFQuantidade { get; set; } = new ();
    [EhSeries] public Series<decimal> SFValorUnitario { get; set; } = new ();
    [EhSeries] public Series<decimal> SFValorTotal { get; set; } = new ();

    public CustoMedioAnaliticoDataSet(EnterpriseDBContext dbContext,
    FiltrosRelatorioR0007 filtros, ParametrosImutaveis parametrosImutaveis) : base(dbContext, filtros, parametrosImutaveis)
    {
        CodigoMenuAcesso = "6";
    }

    /// <summary>
    /// Accepts every filter combination: it always succeeds with a null error, so missing dates or
    /// branch are not rejected here.
    /// </summary>
    protected override bool _ExecutarValidacoes(out ErroSistema erroSistema)
    {
        erroSistema = null;
        return true;
    }

    protected override void _InicializaFiltros()
    {
        // The cast assumes Filtros holds a FiltrosRelatorioR0007; any other type throws
        // InvalidCastException before any wrapper is built.
        FiltrosRelatorioR0007 filtrosRelatorio = (FiltrosRelatorioR0007)Filtros;

        FilialFiltro = new FiltroIgual<string>(filtrosRelatorio.FilialFiltro);
        DataInicial = new FiltroMaiorOuIgual<DateTime?>(filtrosRelatorio.DataInicial);
        DataFinal = new FiltroMenorOuIgual<DateTime?>(filtrosRelatorio.DataFinal);
        Produtos = new FiltroIn<string[]>(filtrosRelatorio.Produtos, dbContext);
        Moeda = new FiltroIgual<string>(filtrosRelatorio.Moeda);
        ComIcms = new FiltroIgual<string>(filtrosRelatorio.ComIcms);
        SoItensMovimentacao = new FiltroIgual<string>(filtrosRelatorio.SoItensMovimentacao);
        Modelo = new FiltroIgual<string>(filtrosRelatorio.Modelo);
    }
    /// <summary>
    /// Reads the filter wrappers, so _InicializaFiltros must have run first. ProdutoSelecionado
    /// only says whether a product list was given, not which products, and FilialSelecionada falls
    /// back to "Não" without a branch.
    /// </summary>
    protected override void _InicializaParametros()
    {
        FilialSelecionada = FilialFiltro.FiltroPreenchido() ? FilialFiltro.Valor : "Não";
        ProdutoSelecionado = Produtos.FiltroPreenchido() ? "Sim" : "Não";
        PeriodoInicio = DataInicial.Valor;
        PeriodoFim = DataFinal.Valor;
        ComIcmsSelecionado = ComIcms.Valor;
        ComMovimentacao = SoItensMovimentacao.Valor;
        MoedaSelecionada = Moeda.Valor;
        Sistema = "Sistema de Usuário";
        Caminho = "Controle de Estoques / Relatório / Entradas e Saídas / Custo Médio";
    }

    /// <summary>
    /// Loads everything in four queries up front, then works in memory in three passes: build rows
    /// in list order per product, accumulate balances over that list, and hand each row to
    /// Adicionar. The only return is a success; query or conversion errors surface as exceptions.
    /// </summary>
    public override ResultadoOperacao<CustoMedioAnaliticoDataSet> _Carregar()
    {
        // When no branch row matches, filial is null: the null-conditional gives a null name,
        // Convert.ToInt32 of a null string gives 0, so oidFilial is 0 and ObterProdutos adds no
        // company condition.
        var filial = ObterFilial();
        var nomeFilial = filial?["NOME"];
        var oidFilial = Convert.ToInt32(filial?["OID"]);
        var empresaAtividade = Convert.ToInt32(filial?["CODEMPRESA"]);

        // Entries and exits are fetched for every branch and product in the date range; only
        // ObterProdutos applies the branch and product filters, so a movement whose product and
        // branch pair has no product row is never shown.
        var produtos = ObterProdutos(oidFilial, empresaAtividade);
        var entradas = ObterEntradas(dbContext);
        var saidas = ObterSaidas(dbContext);

        var objetoFinalRelatorioLst = new List<ObjetoFinalRelatorio>();

        foreach (var produto in produtos)
        {
            var codigoProduto = produto["CODPRO"];
            var codigoFilial = produto["FILIAL"];

            // Deferred Where queries, enumerated once by Any and again by the loops below. Where
            // keeps the list order from SQL, so each pair's movements stay sorted by date, invoice
            // number, series, order and item.
            var entradasProduto = entradas.Where(p => p["CODPRO"] == codigoProduto && p["FILIAL"] == codigoFilial);
            var saidasProduto = saidas.Where(p => p["CODPRO"] == codigoProduto && p["FILIAL"] == codigoFilial);
            
            // A product with no movement in the period produces no rows at all, not even the
            // opening line, unless the user asked for items without movement too ("N"). Products
            // that are listed always get an opening line first, followed by all of their entries
            // and then all of their exits, so entries and exits are not interleaved by date.
            if (SoItensMovimentacao.Valor == "N" || entradasProduto.Any() || saidasProduto.Any())
            {
                // SFValorTotal is initial quantity times initial unit cost, e.g. SALDOINIC 10 and
                // CUSTOINIC 2 give 20. Data is the filter's start date, which may be null.
                objetoFinalRelatorioLst.Add(new ObjetoFinalRelatorio
                    {
                        Filial = codigoFilial,
                        NomeFilial = nomeFilial,
                        CodigoInterno = produto["CODINTERNO"],
                        Codigo = codigoProduto,
                        Descricao = produto["DESCR"],
                        NomeClienteFornecedor = "Saldo Inicial",
                        SFQuantidade = Convert.ToDecimal(produto["SALDOINIC"]),
                        SFValorUnitario = Convert.ToDecimal(produto["CUSTOINIC"]),
                        SFValorTotal = Convert.ToDecimal(produto["SALDOINIC"]) * Convert.ToDecimal(produto["CUSTOINIC"]),
                        Data = DataInicial.Valor
                    }
                );

                // Query values are strings parsed by Convert.ToDecimal and Convert.ToDateTime with
                // the current culture, so text in a format that culture cannot parse throws
                // FormatException.
                foreach (var entrada in entradasProduto)
                {
                    // A TPO starting with '9' is shown as a transfer naming the other branch from
                    // FILTRANSF. ValorContabil is unit cost less unit ICMS, times quantity, plus
                    // IPI and substitution tax: CUSTTRAN 10, ICMTRAN 1.2, QUANT 5, VALORIPI 2,
                    // VALSUBSTRIITEM 0.5 give 8.8 × 5 + 2 + 0.5 = 46.5. Custo, which feeds the
                    // running value, is PRECOTOTAL plus that tax.
                    objetoFinalRelatorioLst.Add(new ObjetoFinalRelatorio
                        {
                            Filial = codigoFilial,
                            NomeFilial = nomeFilial,
                            CodigoInterno = produto["CODINTERNO"],
                            Codigo = codigoProduto,
                            Descricao = produto["DESCR"],
                            NumeroNota = entrada["NUMNOTA"],
                            Data = Convert.ToDateTime(entrada["DTCHEG"]),
                            NomeClienteFornecedor = entrada["TPO"].StartsWith('9') ? "Transf. da Filial " + entrada["FILTRANSF"] : entrada["NOMECLIFOR"],
                            Tpo = entrada["TPO"],
                            Cfo = entrada["CFO"],
                            ValorContabil = (Convert.ToDecimal(entrada["CUSTTRAN"]) - Convert.ToDecimal(entrada["ICMTRAN"])) * Convert.ToDecimal(entrada["QUANT"]) + Convert.ToDecimal(entrada["VALORIPI"]) + Convert.ToDecimal(entrada["VALSUBSTRIITEM"]),
                            AliquotaIpi = Convert.ToDecimal(entrada["ALIQIPI"]),
                            Icms =  Convert.ToDecimal(entrada["ALIQICMS"]),
                            Custo = Convert.ToDecimal(entrada["PRECOTOTAL"]) + Convert.ToDecimal(entrada["VALSUBSTRIITEM"]),
                            EntradaQuantidade = Convert.ToDecimal(entrada["QUANT"]),
                            SFValorUnitario = Convert.ToDecimal(entrada["CUSTOATU"]),
                            EntradaValorUnitario = Convert.ToDecimal(entrada["CUSTOATU"])
                        }
                    );
                }

                // Exit rows leave Custo and Icms at 0 and value the exit at CUSTTRAN: QUANT 3 at
                // CUSTTRAN 2.5 gives SaidaValorTotal 7.5. SFValorUnitario takes the same unit cost
                // and the balance pass does not recalculate it.
                foreach (var saida in saidasProduto)
                {
                    objetoFinalRelatorioLst.Add(new ObjetoFinalRelatorio
                        {
                            Filial = codigoFilial,
                            NomeFilial = nomeFilial,
                            CodigoInterno = produto["CODINTERNO"],
                            Codigo = codigoProduto,
                            Descricao = produto["DESCR"],
                            NumeroNota = saida["NUMNOTA"],
                            Data = Convert.ToDateTime(saida["DTEMIS"]),
                            NomeClienteFornecedor = saida["TPO"].StartsWith('9') ? "Transf. da Filial " + saida["FILTRANSF"] : saida["NOMECLIFOR"],
                            Tpo = saida["TPO"],
                            Cfo = saida["CFO"],
                            ValorContabil = 0,
                            AliquotaIpi = Convert.ToDecimal(saida["ALIQIPI"]),
                            SaidaQuantidade = Convert.ToDecimal(saida["QUANT"]),
                            SaidaValorUnitario = Convert.ToDecimal(saida["CUSTTRAN"]),
                            SFValorUnitario = Convert.ToDecimal(saida["CUSTTRAN"]),
                            SaidaValorTotal = Convert.ToDecimal(saida["CUSTTRAN"]) * Convert.ToDecimal(saida["QUANT"])
                        }
                    );
                }
            }
        }

        // Key-change detection relies on each product-and-branch group being contiguous and
        // starting with its opening row, as the loop above builds it. The branch is part of the
        // key because one product can have stock records in several branches.
        string chaveAnterior = null;
        decimal saldoQuantidade = 0;
        decimal saldoValor = 0;
        foreach (var objetoFinalRelatorio in objetoFinalRelatorioLst)
        {
            // The balance columns are accumulated per product and branch, starting from the
            // opening line's initial balance: each row adds its entry quantity minus its exit
            // quantity, and its Custo minus its SaidaValorTotal.
            var chave = objetoFinalRelatorio.Filial + "|" + objetoFinalRelatorio.Codigo;
            // The reset takes the opening row's own balances, and the additions below are zero for
            // that row, so it keeps its initial values. With the figures above: 10 and 20 open, an
            // entry of 5 with Custo 15 gives 15 and 35, and the exit of 3 valued 7.5 gives 12 and
            // 27.5.
            if (chave != chaveAnterior)
            {
                saldoQuantidade = objetoFinalRelatorio.SFQuantidade;
                saldoValor = objetoFinalRelatorio.SFValorTotal;
                chaveAnterior = chave;
            }
            saldoQuantidade += objetoFinalRelatorio.EntradaQuantidade - objetoFinalRelatorio.SaidaQuantidade;
            saldoValor += objetoFinalRelatorio.Custo - objetoFinalRelatorio.SaidaValorTotal;
            // The running totals overwrite the row's own SF fields, so this pass has to finish
            // before the rows are handed to Adicionar.
            objetoFinalRelatorio.SFQuantidade = saldoQuantidade;
            objetoFinalRelatorio.SFValorTotal = saldoValor;                
        }

        // One dictionary per row, with one key per [EhSeries] property under the same name. Data
        // may be null for opening rows because it comes from the optional start date.
        foreach (var objetoFinalRelatorio in objetoFinalRelatorioLst)
        {
            Adicionar(new Dictionary<string, object>
                {
                    { "Filial", objetoFinalRelatorio.Filial},
                    { "NomeFilial", objetoFinalRelatorio.NomeFilial },
                    { "CodigoInterno", objetoFinalRelatorio.CodigoInterno },
                    { "Descricao", objetoFinalRelatorio.Descricao },
                    { "NumeroNota", objetoFinalRelatorio.NumeroNota },
                    { "NomeClienteFornecedor", objetoFinalRelatorio.NomeClienteFornecedor },
                    { "Codigo", objetoFinalRelatorio.Codigo },
                    { "Tpo", objetoFinalRelatorio.Tpo },
                    { "Cfo", objetoFinalRelatorio.Cfo },
                    { "Data", objetoFinalRelatorio.Data },
                    { "ValorContabil", objetoFinalRelatorio.ValorContabil },
                    { "AliquotaIpi", objetoFinalRelatorio.AliquotaIpi },
                    { "Icms", objetoFinalRelatorio.Icms },
                    { "Custo", objetoFinalRelatorio.Custo },
                    { "EntradaQuantidade", objetoFinalRelatorio.EntradaQuantidade },
                    { "EntradaValorUnitario", objetoFinalRelatorio.EntradaValorUnitario },
                    { "SaidaQuantidade", objetoFinalRelatorio.SaidaQuantidade },
                    { "SaidaValorUnitario", objetoFinalRelatorio.SaidaValorUnitario },
                    { "SaidaValorTotal", objetoFinalRelatorio.SaidaValorTotal },
                    { "SFQuantidade", objetoFinalRelatorio.SFQuantidade },
                    { "SFValorUnitario", objetoFinalRelatorio.SFValorUnitario },
                    { "SFValorTotal", objetoFinalRelatorio.SFValorTotal }
                }
            );
        }
        
        return ResultadoOperacao<CustoMedioAnaliticoDataSet>.Sucesso(this);
    }
    
    /// <summary>
    /// Exit invoice items whose invoice has ATUALIZ 1, EST '1' or '3' and no cancellation date, and
    /// whose item has ATUAITEM and ATUCUSTO both 1, within the DTEMIS bounds. The customer is left
    /// joined, so a row can lack NOMECLIFOR; ALIQIPI is the literal 0.
    /// </summary>
    private List<Dictionary<string, string>> ObterSaidas(EnterpriseDBContext dbContext)
    {
        // Only the date conditions are produced by the filter objects and spliced in as text; the
        // rest of the statement is fixed.
        var sql = $@"SELECT ITNF.CODPRO,
                                ITNF.ITEM,
                                NF.DTEMIS,
                                ITNF.ATUCUSTO,
                                ITNF.ATUAITEM,
                                ITNF.FILIAL AS FILIAL,
                                NF.FILTRANSF,
                                F.OID AS OIDFILIAL,
                                ITNF.NUMORD,
                                ITNF.PRECO,
                                0 as ALIQIPI,
                                ITNF.QUANT,
                                ITNF.UNIDADE,
                                ITNF.NUMORDDEV,
                                ITNF.CUSTTRAN,
                                ITNF.ICMTRAN,
                                ITNF.C2MOETRAN,
                                NF.ATUALIZ,
                                NF.EST,
                                NF.DTCANCEL,
                                ITNF.CFO,
                                NF.TPO,
                                ITNF.FACONV,
                                NF.NUMNOTA,
                                NF.SERIE,
                                NF.CODCLIE,
                                C.NOME NOMECLIFOR
                         FROM NFSAIDACAD NF
                            JOIN ITNFSAICAD ITNF ON NF.NUMORD = ITNF.NUMORD
                            JOIN FILIALCAD F ON NF.FILIAL = F.FILIAL
                            LEFT JOIN ITEM C ON NF.CODCLIE = C.OID
                         WHERE NF.ATUALIZ = 1
                         AND NF.EST IN ('1', '3')
                         AND NF.DTCANCEL IS NULL
                         AND ITNF.ATUAITEM = 1
                         AND ITNF.ATUCUSTO = 1
                         AND {DataInicial.ToSqlWhere("NF.DTEMIS")}
                         AND {DataFinal.ToSqlWhere("NF.DTEMIS")}
                         ORDER BY FILIAL, ITNF.CODPRO, NF.DTEMIS, NF.NUMNOTA, NF.SERIE, NF.NUMORD, ITNF.ITEM";

        var saida = ExecutarSQL.Dict(sql, dbContext);
        return saida;
    }

    /// <summary>
    /// Same selection rules as ObterSaidas but on entry invoices, bounded by DTCHEG. The complement
    /// table is left joined on order and item, so CUSTOATU can be absent for an item; the supplier
    /// comes from CODFOR, and ALIQICMS and ALIQIPI are the literal 0.
    /// </summary>
    private List<Dictionary<string, string>> ObterEntradas(EnterpriseDBContext dbContext)
    {
        var sql = $@"SELECT ITNF.CODPRO,
                                ITNF.ITEM,
                                NF.DTCHEG,
                                ITNF.ATUCUSTO,
                                ITNF.ATUAITEM,
                                ITNF.FILIAL AS FILIAL,
                                NF.FILTRANSF,
                                F.OID AS OIDFILIAL,
                                ITNF.NUMORD,
                                ITNF.PRECO,
                                0 as ALIQICMS,
                                ITNF.QUANT,
                                ITNF.VALORIPI,
                                0 AS ALIQIPI,
                                ITNF.UNIDADE,
                                ITNF.NUMORDDEV,
                                ITNF.CUSTTRAN,
                                ITNF.ICMTRAN,
                                ITNF.C2MOETRAN,
                                ITNFC.CUSTOATU,
                                ITNFC.ICMATU,
                                ITNF.BASEICMS,
                                ITNF.PRECOTOTAL,
                                ITNF.VALSUBSTRI VALSUBSTRIITEM,
                                ITNFC.VALTRIBANTECIPADA,
                                NF.ATUALIZ,
                                NF.EST,
                                NF.DTCANCEL,
                                ITNF.CFO,
                                NF.TPO,
                                ITNF.FACONV,
                                NF.NUMNOTA,
                                NF.SERIE,
                                NF.CODFOR,
                                C.NOME NOMECLIFOR,
                                ITNF.ITEMDEV
                         FROM NFENTRACAD NF
                            JOIN ITNFENTCAD ITNF ON NF.NUMORD = ITNF.NUMORD
                            LEFT JOIN ITNFENTCOMPLEMENTO ITNFC ON ITNF.NUMORD = ITNFC.NUMORD AND ITNF.ITEM = ITNFC.ITEM
                            JOIN FILIALCAD F ON NF.FILIAL = F.FILIAL
                            LEFT JOIN ITEM C ON NF.CODFOR = C.OID
                         WHERE NF.ATUALIZ = 1
                         AND NF.EST IN ('1', '3')
                         AND NF.DTCANCEL IS NULL
                         AND ITNF.ATUAITEM = 1
                         AND ITNF.ATUCUSTO = 1
                         AND  {DataInicial.ToSqlWhere("NF.DTCHEG")}
                         AND  {DataFinal.ToSqlWhere("NF.DTCHEG")}
                         ORDER BY FILIAL, ITNF.CODPRO, NF.DTCHEG, NF.NUMNOTA, NF.SERIE,  NF.NUMORD,  ITNF.ITEM ";
        var entradas = ExecutarSQL.Dict(sql, dbContext);
        return entradas;
    }

    /// <summary>
    /// Conditions come from two sources: the company of the branch found by ObterFilial, applied
    /// only when its OID is positive, and the raw branch and product filters. Tables are joined
    /// through WHERE conditions rather than JOIN clauses.
    /// </summary>
    private List<Dictionary<string, string>> ObterProdutos(int oidFilial, int empresaAtividade)
    {
        // One row per product and branch stock record. The initial balance columns are read here
        // and copied into the opening line.
        var sql = @"SELECT P.CODPRO,
                                       P.DESCR,
                                       P.CODINTERNO,
                                       P.UNID1,
                                       P.FACONV,
                                       I.FILIAL,
                                       I.SALDOINIC,
                                       I.CUSTOINIC,
                                       I.ICMINIC,
                                       I.CMED2INIC,
	                                   F.OID OIDFILIAL,
                                       P.UNID2,
                                       P.UNID3,
                                       P.FACONV3
                                FROM PRODUTOCAD P, ITEMFILEST I, FILIALCAD F
                                WHERE P.CODPRO = I.CODPRO
                                AND I.FILIAL = F.FILIAL ";

        // Limits rows to branches of the selected branch's company; with no branch found,
        // oidFilial is 0 and records from every company are returned.
        if (oidFilial > 0)
        {
            sql += $" AND F.CODEMPRESA = '{empresaAtividade}' ";
        }
        

        if (!string.IsNullOrEmpty(FilialFiltro.Valor))
        {
            // Single quotes are doubled so the branch code stays inside its SQL string literal.
            sql += " AND F.FILIAL = '" + FilialFiltro.Valor.Replace("'", "''") + "' ";
        }

        // Without a product list no product condition is added, so every product with a stock
        // record in the allowed branches is included.
        if (Produtos.FiltroPreenchido())
        {
            sql += " AND " + Produtos.ToSqlWhere("P.CODPRO");
        }

        // Ordering only by product code leaves the order of one product's branches to the
        // database; the balance pass copes because it keys on branch and product together.
        sql += " ORDER BY P.CODPRO";

        var produtos = ExecutarSQL.Dict(sql, dbContext);

        return produtos;
    }

    /// <summary>
    /// Looks up the selected branch's OID, company and name. It returns null when no row matches
    /// and only the first row when several do.
    /// </summary>
    private Dictionary<string, string> ObterFilial()
    {
        // The branch code has its single quotes doubled before it is placed inside the SQL
        // literal.
        var sql = @"SELECT OID,
                                CODEMPRESA,
                                NOME
                        FROM FILIALCAD
                        WHERE FILIAL = '" + FilialFiltro.Valor?.Replace("'", "''") + "'";

        var saida = ExecutarSQL.Dict(sql, dbContext).FirstOrDefault();
        return saida;
    }
    
    /// <summary>
    /// Mutable buffer for one output row: _Carregar fills the movement fields, the balance pass
    /// rewrites SFQuantidade and SFValorTotal, and only the fields with a matching series are
    /// passed to Adicionar.
    /// </summary>
    public class ObjetoFinalRelatorio
    {
        public string Filial { get; set; }
        public string NomeFilial { get; set; }
        public string CodigoInterno { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
        public string NumeroNota { get; set; }
        public string NomeClienteFornecedor { get; set; }
        public string Tpo { get; set; }
        public string Cfo { get; set; }
        public decimal ValorContabil { get; set; }
        public decimal AliquotaIpi { get; set; }
        public decimal Icms { get; set; }
        /// <summary>
        /// Nullable because opening rows take the optional start date; movement rows get a parsed
        /// invoice date.
        /// </summary>
        public DateTime? Data { get; set; }
        public decimal Custo { get; set; }
        public decimal EntradaQuantidade { get; set; }
        public decimal EntradaValorUnitario { get; set; }
        public decimal SaidaQuantidade { get; set; }
        public decimal SaidaValorUnitario { get; set; }
        public decimal SaidaValorTotal { get; set; }
        public decimal SFQuantidade { get; set; }
        public decimal SFValorUnitario { get; set; }
        public decimal SFValorTotal { get; set; }
        public decimal TotalTransferencia { get; set; }
        public decimal TotalTransito { get; set; }
        public decimal TotalSIQuantidade { get; set; }
        public decimal TotalSICusto { get; set; }
        public decimal TotalSIValor { get; set; }
        public decimal TotalEntradaQuantidade { get; set; }
        public decimal TotalEntradaValor { get; set; }
        public decimal TotalSaidaQuantidade { get; set; }
        public decimal TotalSaidaValor { get; set; }
        public decimal TotalSFQuantidade { get; set; }
        public decimal TotalSFCusto { get; set; }
        public decimal TotalSFValor { get; set; }
        public decimal TotalGeralQuantidadeEntrada { get; set; }
        public decimal TotalGeralQuantidadeSaida { get; set; }
        public decimal TotalGeralSaida { get; set; }
        public decimal TotalGeralTransferencia { get; set; }
    }
}
