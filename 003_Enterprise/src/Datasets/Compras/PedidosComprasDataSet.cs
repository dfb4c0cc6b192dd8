/*
 * Builds the purchase-order report dataset by running one SQL query over order headers joined to
 * their items, products, representatives and operation types. Filters are built from the report
 * input, shown as header text in the Param properties, and turned into a WHERE clause and an ORDER
 * BY clause that are appended to ConsultaBase. _Carregar then runs a second query per result row
 * to fill up to six installment slots, converts every column, and adds one row per record to the
 * series. The filter properties are only assigned in _InicializaFiltros, so the later members
 * assume it has already run.
 */
using Enterprise.Datasets.Lib;
using Enterprise.DB;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;

namespace Enterprise.Datasets.Compras;

[Relatorio("R001E")]
public class PedidosComprasDataSet : Dataset<PedidosComprasDataSet>
{
    /// <summary>
    /// The query ends at the last join with no WHERE, so ClausulaWhere must supply the WHERE
    /// keyword itself. Derived columns are computed per item: with QUANT 10, QUANTREC 6, QUANTCAN 1
    /// and PRECOUNITFINAL 2.50, ARECEBER is 3, VALORITEM is 25.00 and VALOREMABERTO is 7.50.
    /// VALORIPI is always 0. The DATAPAGTO and VALORPAGTO columns are placeholders (a space and 0)
    /// that _Carregar overwrites from PREVFORCAD. LOCALIZ takes the largest CLASLOC for the product
    /// in the order's own branch, so several locations still yield a single value.
    /// </summary>
    private const string ConsultaBase = @"SELECT PD.FILIAL,
                     PD.NUMPED,
                     PD.DTPEDIDO,
                     PD.DTPREVREC,
                     PD.CODFOR,
                     PD.VALPED,
                     PD.VALENTRAD,
                     PD.TPO,
                     TPO.NOME as DESCRICAO_TPO,
                     PD.CODREP,
                     RC.NOME AS REPRESENTANTE,
                     PD.OBS,
                     PD.OBS2,
                     PD.OBS3,
                     PR.MODELO,
                     CP.DESCRICAOLONGA,
                     CP.CODPROFABRICANTE,
	                 (SELECT NOME
                      FROM FORNECECAD
                      WHERE OID=PD.CODFOR) AS NOMEFOR,
                     (SELECT MAX(CLASLOC)
                      FROM PRODUTOLOCALFILIAL
                      WHERE PRODUTOLOCALFILIAL.CODPRO = PR.CODPRO
                      AND PRODUTOLOCALFILIAL.FILIAL = PD.FILIAL) LOCALIZ,
	                 IT.UNID,
                     IT.QUANT,
                     IT.QUANTREC,
                     IT.QUANTCAN,
                     (IT.QUANT-IT.QUANTREC-IT.QUANTCAN) ARECEBER,
                     IT.VALDESC,
                     IT.PRECO,
                     IT.PRECOUNITFINAL,
                     (IT.QUANT * IT.PRECOUNITFINAL) as VALORITEM,
                     ((IT.QUANT-IT.QUANTREC-IT.QUANTCAN) * IT.PRECOUNITFINAL) as VALOREMABERTO,
                     0 VALORIPI,
                     PR.CODPRO,
                     PR.DV,
                     PR.DESCR,
                     PR.CODINTERNO,
                     PR.FACONV3,
                     ' ' as DATAPAGTO1, ' ' as DATAPAGTO2, ' ' as DATAPAGTO3, ' ' as DATAPAGTO4, ' ' as DATAPAGTO5, ' ' as DATAPAGTO6,
                     0 as VALORPAGTO1, 0 as VALORPAGTO2, 0 as VALORPAGTO3, 0 as VALORPAGTO4, 0 as VALORPAGTO5, 0 as VALORPAGTO6
            FROM PEDIFORCAD PD
                LEFT JOIN ITEMFORCAD IT ON IT.NUMPED = PD.NUMPED
                LEFT JOIN PRODUTOCAD PR ON PR.CODPRO = IT.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO CP ON CP.CODPRO = PR.CODPRO
                LEFT JOIN REPRESECAD RC ON PD.CODREP = RC.CODREP
                left join TPO_R TPO on pd.TPO = TPO.HIERARQUIANUMERO ";

    /// <summary>
    /// Filter wrappers built from the FiltrosRelatorioR00E1 input. OpcaoRelatorio picks the sort
    /// order, RelatorioAnalitico with "S" switches on item-level conditions, and SituacaoDoItem
    /// picks which item state to keep.
    /// </summary>
    public FiltroIgual<int>? OpcaoRelatorio { get; set; }
    public FiltroIgual<string>? CodigoFilial { get; set; }
    public FiltroIn<string[]>? Fornecedores { get; set; }
    public FiltroIn<string[]>? Representantes { get; set; }
    public FiltroMaiorOuIgual<DateTime?>? DataInicial { get; set; }
    public FiltroMenorOuIgual<DateTime?>? DataFinal { get; set; }
    public FiltroIgual<string>? RelatorioAnalitico { get; set; }
    public FiltroIgual<int?>? NumeroPedido { get; set; }
    public FiltroIn<string[]>? Tpos { get; set; }
    public FiltroIgual<string>? SituacaoDoItem { get; set; }
    public FiltroIgual<string>? ImprimirReferenciaModeloCodigoFabricante { get; set; }
    public FiltroIgual<string>? ImprimirDescricaoLonga { get; set; }

    /// <summary>
    /// Text versions of the filters, filled by _InicializaParametros. Fornecedores,
    /// representatives, order number and TPOs are reduced to "Sim" or "Não", telling only whether
    /// the filter was filled, not what it held.
    /// </summary>
    [Parametro] public string? ParamFilial { get; set; }
    [Parametro] public string? ParamFornecedores { get; set; }
    [Parametro] public string? ParamRepresentantes { get; set; }
    [Parametro] public string? ParamDataInicial { get; set; }
    [Parametro] public string? ParamDataFinal { get; set; }
    [Parametro] public string? ParamNumeroPedido { get; set; }
    [Parametro] public string? ParamTpos { get; set; }
    [Parametro] public string? ParamSituacaoDoItem { get; set; }
    [Parametro] public string? ParamImprimirReferenciaModeloCodigoFabricante { get; set; }
    [Parametro] public string? ParamImprimirDescricaoLonga { get; set; }

    /// <summary>
    /// One series per output column; _Carregar appends one value to each per record. The dictionary
    /// keys there are built with nameof on these properties, so renaming a property keeps the key
    /// in step automatically.
    /// </summary>
    [EhSeries] public Series<string?> Filial { get; set; } = new();
    [EhSeries] public Series<int> Pedido { get; set; } = new();
    [EhSeries] public Series<DateTime?> DataPedido { get; set; } = new();
    [EhSeries] public Series<int> CodigoFornecedor { get; set; } = new();
    [EhSeries] public Series<decimal> ValorPedido { get; set; } = new();
    [EhSeries] public Series<decimal> ValorEntrada { get; set; } = new();
    [EhSeries] public Series<string?> Tpo { get; set; } = new();
    [EhSeries] public Series<string?> DescricaoTpo { get; set; } = new();
    [EhSeries] public Series<DateTime?> DataPrevisaoRecebimento { get; set; } = new();
    [EhSeries] public Series<string?> CodigoRepresentante { get; set; } = new();
    [EhSeries] public Series<string?> NomeRepresentante { get; set; } = new();
    [EhSeries] public Series<string?> Observacao { get; set; } = new();
    [EhSeries] public Series<string?> SegudaObservacao { get; set; } = new();
    [EhSeries] public Series<string?> TerceiraObservacao { get; set; } = new();
    [EhSeries] public Series<string?> Modelo { get; set; } = new();
    [EhSeries] public Series<string?> DescricaoLonga { get; set; } = new();
    [EhSeries] public Series<string?> CodgoProdutoNoFabricante { get; set; } = new();
    [EhSeries] public Series<string?> NomeFornecedor { get; set; } = new();
    [EhSeries] public Series<string?> Localizacao { get; set; } = new();
    [EhSeries] public Series<string?> Unidade { get; set; } = new();
    [EhSeries] public Series<decimal> Quantidade { get; set; } = new();
    [EhSeries] public Series<decimal> QuantidadeRecebida { get; set; } = new();
    [EhSeries] public Series<decimal> QuantidadeCancelada { get; set; } = new();
    [EhSeries] public Series<decimal> QuantidadeAReceber { get; set; } = new();
    [EhSeries] public Series<decimal> ValorDesconto { get; set; } = new();
    [EhSeries] public Series<decimal> Preco { get; set; } = new();
    [EhSeries] public Series<decimal> PrecoUnidadeFinal { get; set; } = new();
    [EhSeries] public Series<decimal> ValorItem { get; set; } = new();
    [EhSeries] public Series<decimal> ValorEmAberto { get; set; } = new();
    [EhSeries] public Series<decimal> ValorIpi { get; set; } = new();
    [EhSeries] public Series<string?> CodigoProduto { get; set; } = new();
    [EhSeries] public Series<string?> DigitoVerificador { get; set; } = new();
    [EhSeries] public Series<string?> Descricao { get; set; } = new();
    [EhSeries] public Series<string?> CodigoInterno { get; set; } = new();
    [EhSeries] public Series<decimal> FatorConversao { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela1 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela1 { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela2 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela2 { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela3 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela3 { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela4 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela4 { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela5 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela5 { get; set; } = new();
    [EhSeries] public Series<string?> DataParcela6 { get; set; } = new();
    [EhSeries] public Series<decimal> ValorParcela6 { get; set; } = new();


    /// <summary>
    /// Passes the filter object to the base as Filtros; _InicializaFiltros casts it back to
    /// FiltrosRelatorioR00E1, so it must be of that type.
    /// </summary>
    public PedidosComprasDataSet(EnterpriseDBContext dbContext, FiltrosRelatorioR00E1 filtros,
        ParametrosImutaveis parametrosImutaveis) : base(dbContext, filtros, parametrosImutaveis)
    {
    }

    /// <summary>
    /// Performs no checks: the error is always null and the result always true, so any input
    /// reaches the query.
    /// </summary>
    protected override bool _ExecutarValidacoes(out ErroSistema? erroSistema)
    {
        erroSistema = null;
        return true;
    }

    protected override void _InicializaFiltros()
    {
        // A direct cast, which throws InvalidCastException if Filtros is of another type.
        var param = (FiltrosRelatorioR00E1)Filtros;

        OpcaoRelatorio = new FiltroIgual<int>(param.OpcaoRelatorio);
        CodigoFilial = new FiltroIgual<string>(param.CodigoFilial);
        // The In filters also receive the database context, unlike the equality and range filters.
        Fornecedores = new FiltroIn<string[]>(param.Fornecedores, dbContext);
        Representantes = new FiltroIn<string[]>(param.Representantes, dbContext);
        DataInicial = new FiltroMaiorOuIgual<DateTime?>(param.DataInicial);
        DataFinal = new FiltroMenorOuIgual<DateTime?>(param.DataFinal);
        RelatorioAnalitico = new FiltroIgual<string>(param.RelatorioAnalitico);
        NumeroPedido = new FiltroIgual<int?>(param.NumeroPedido);
        Tpos = new FiltroIn<string[]>(param.Tpos, dbContext);
        SituacaoDoItem = new FiltroIgual<string>(param.SituacaoDoItem);
        ImprimirReferenciaModeloCodigoFabricante = new FiltroIgual<string>(param.ImprimirReferenciaModeloCodigoFabricante);
        ImprimirDescricaoLonga = new FiltroIgual<string>(param.ImprimirDescricaoLonga);
    }

    protected override void _InicializaParametros()
    {
        // Reads the filters' Valor directly, so this needs _InicializaFiltros to have assigned
        // them or it throws on null.
        ParamFilial = CodigoFilial.Valor;
        ParamFornecedores = Fornecedores.FiltroPreenchido() ? "Sim" : "Não";
        ParamRepresentantes = Representantes.FiltroPreenchido() ? "Sim" : "Não";
        // Keeps only the first ten characters of the date's default, culture-dependent string
        // form, dropping the time part that follows in that form; a null date gives a null
        // parameter.
        ParamDataInicial = DataInicial.Valor?.ToString().Substring(0, 10);
        ParamDataFinal = DataFinal.Valor?.ToString().Substring(0, 10);
        ParamNumeroPedido = NumeroPedido.FiltroPreenchido() ? "Sim" : "Não";
        ParamTpos = Tpos.FiltroPreenchido() ? "Sim" : "Não";
        ParamSituacaoDoItem = SituacaoDoItem.Valor;
    }

    public override ResultadoOperacao<PedidosComprasDataSet> _Carregar()
    {
        // The single space separators matter: ClausulaWhere and ClausulaOrdenacao return fragments
        // that are concatenated straight after the last join.
        var consulta = $"{ConsultaBase} {ClausulaWhere()} {ClausulaOrdenacao()}";
        var resultado = ExecutarSQL.Dict(consulta, dbContext);

        // First pass: for every returned row, looks up that order's installments and writes them
        // into the placeholder columns. This runs one extra query per row, so an order with
        // several items is looked up once per item row.
        foreach (var linha in resultado)
        {
            // NUMPED is taken from the row just read and inserted as text into the statement. The
            // installments come back sorted by NUMPARC.
            var consultaParcelas = $"SELECT NUMPARC, DTPREV, VALPREV FROM PREVFORCAD WHERE NUMPED = {linha["NUMPED"]} order by NUMPARC ";
            var parcelas = ExecutarSQL.Dict(consultaParcelas, dbContext);

            foreach (var parcela in parcelas)
            {
                // NUMPARC is compared as text to "1" through "6". Any other number, such as 7,
                // matches no case and is dropped, and a slot with no installment keeps its space
                // and 0.
                switch (parcela["NUMPARC"])
                {
                    case "1":
                        linha["DATAPAGTO1"] = parcela["DTPREV"];
                        linha["VALORPAGTO1"] = parcela["VALPREV"];
                        break;
                    case "2":
                        linha["DATAPAGTO2"] = parcela["DTPREV"];
                        linha["VALORPAGTO2"] = parcela["VALPREV"];
                        break;
                    case "3":
                        linha["DATAPAGTO3"] = parcela["DTPREV"];
                        linha["VALORPAGTO3"] = parcela["VALPREV"];
                        break;
                    case "4":
                        linha["DATAPAGTO4"] = parcela["DTPREV"];
                        linha["VALORPAGTO4"] = parcela["VALPREV"];
                        break;
                    case "5":
                        linha["DATAPAGTO5"] = parcela["DTPREV"];
                        linha["VALORPAGTO5"] = parcela["VALPREV"];
                        break;
                    case "6":
                        linha["DATAPAGTO6"] = parcela["DTPREV"];
                        linha["VALORPAGTO6"] = parcela["VALPREV"];
                        break;
                }
            }
        }

        // Second pass: converts each row, now holding its installment values, into typed values
        // and appends them to the series.
        foreach (var registro in resultado)
        {
            // When the expected receipt date is empty, the order date is used instead. If both are
            // empty, Convert.ToDateTime receives an empty string and throws.
            var dataPrevisaoRecebimento = string.IsNullOrEmpty(registro["DTPREVREC"])
                ? Convert.ToDateTime(registro["DTPEDIDO"])
                : Convert.ToDateTime(registro["DTPREVREC"]);

            // The code is trimmed only for the emptiness test; a non-blank code is kept untrimmed.
            // A blank or whitespace-only code becomes "N/I", and a blank first note becomes "-/-".
            var repre = string.IsNullOrEmpty(registro["CODREP"]?.Trim()) ? "N/I" : registro["CODREP"];

            var obs1 = string.IsNullOrEmpty(registro["OBS"]?.Trim()) ? "-/-" : registro["OBS"];

            // Each key must name an [EhSeries] property. The Convert calls throw on text that does
            // not parse, for example a null QUANT left by the LEFT JOIN for an order without
            // items, which is only possible outside the analytic mode.
            var parametros = new Dictionary<string, object?>
            {
                { nameof(Filial), Convert.ToString(registro["FILIAL"]) },
                { nameof(Pedido), Convert.ToInt32(registro["NUMPED"]) },
                { nameof(DataPedido), string.IsNullOrEmpty(registro["DTPEDIDO"]) ? null : Convert.ToDateTime(registro["DTPEDIDO"]) },
                { nameof(CodigoFornecedor), Convert.ToInt32(registro["CODFOR"]) },
                { nameof(ValorPedido), Convert.ToDecimal(registro["VALPED"]) },
                { nameof(ValorEntrada), Convert.ToDecimal(registro["VALENTRAD"]) },
                { nameof(Tpo), Convert.ToString(registro["TPO"]) },
                { nameof(DescricaoTpo), Convert.ToString(registro["DESCRICAO_TPO"]) },
                { nameof(DataPrevisaoRecebimento), dataPrevisaoRecebimento },
                { nameof(CodigoRepresentante), repre },
                { nameof(NomeRepresentante), string.IsNullOrEmpty(registro["REPRESENTANTE"]) ? "Não Informado" : Convert.ToString(registro["REPRESENTANTE"]) },
                { nameof(Observacao), obs1 },
                { nameof(SegudaObservacao), Convert.ToString(registro["OBS2"]) },
                { nameof(TerceiraObservacao), Convert.ToString(registro["OBS3"]) },
                { nameof(Modelo), Convert.ToString(registro["MODELO"]) },
                { nameof(DescricaoLonga), Convert.ToString(registro["DESCRICAOLONGA"]) },
                { nameof(CodgoProdutoNoFabricante), Convert.ToString(registro["CODPROFABRICANTE"]) },
                { nameof(NomeFornecedor), Convert.ToString(registro["NOMEFOR"]) },
                { nameof(Localizacao), Convert.ToString(registro["LOCALIZ"]) },
                { nameof(Unidade), Convert.ToString(registro["UNID"]) },
                { nameof(Quantidade), Convert.ToDecimal(registro["QUANT"]) },
                { nameof(QuantidadeRecebida), Convert.ToDecimal(registro["QUANTREC"]) },
                { nameof(QuantidadeCancelada), Convert.ToDecimal(registro["QUANTCAN"]) },
                { nameof(QuantidadeAReceber), Convert.ToDecimal(registro["ARECEBER"]) },
                { nameof(ValorDesconto), Convert.ToDecimal(registro["VALDESC"]) },
                { nameof(Preco), Convert.ToDecimal(registro["PRECO"]) },
                { nameof(PrecoUnidadeFinal), Convert.ToDecimal(registro["PRECOUNITFINAL"]) },
                { nameof(ValorItem), Convert.ToDecimal(registro["VALORITEM"]) },
                { nameof(ValorEmAberto), Convert.ToDecimal(registro["VALOREMABERTO"]) },
                { nameof(ValorIpi), Convert.ToDecimal(registro["VALORIPI"]) },
                { nameof(CodigoProduto), Convert.ToString(registro["CODPRO"]) },
                { nameof(DigitoVerificador), Convert.ToString(registro["DV"]) },
                { nameof(Descricao), Convert.ToString(registro["DESCR"]) },
                { nameof(CodigoInterno), Convert.ToString(registro["CODINTERNO"]) },
                { nameof(FatorConversao), Convert.ToDecimal(registro["FACONV3"]) },
                { nameof(DataParcela1), Convert.ToString(registro["DATAPAGTO1"]) },
                { nameof(ValorParcela1), Convert.ToDecimal(registro["VALORPAGTO1"]) },
                { nameof(DataParcela2), Convert.ToString(registro["DATAPAGTO2"]) },
                { nameof(ValorParcela2), Convert.ToDecimal(registro["VALORPAGTO2"]) },
                { nameof(DataParcela3), Convert.ToString(registro["DATAPAGTO3"]) },
                { nameof(ValorParcela3), Convert.ToDecimal(registro["VALORPAGTO3"]) },
                { nameof(DataParcela4), Convert.ToString(registro["DATAPAGTO4"]) },
                { nameof(ValorParcela4), Convert.ToDecimal(registro["VALORPAGTO4"]) },
                { nameof(DataParcela5), Convert.ToString(registro["DATAPAGTO5"]) },
                { nameof(ValorParcela5), Convert.ToDecimal(registro["VALORPAGTO5"]) },
                { nameof(DataParcela6), Convert.ToString(registro["DATAPAGTO6"]) },
                { nameof(ValorParcela6), Convert.ToDecimal(registro["VALORPAGTO6"]) },
            };

            // Adicionar receives the row keyed by series name, so the series stay aligned row by
            // row.
            Adicionar(parametros);
        }

        // Always reports success; failures in the queries or conversions surface as exceptions
        // rather than as a failed result.
        return ResultadoOperacao<PedidosComprasDataSet>.Sucesso(this);
    }

    private string ClausulaWhere()
    {
        var clausulaWhere = string.Empty;
        // Single quotes in the branch code are doubled because the value is placed inside a quoted
        // SQL literal. A null branch gives PD.FILIAL = '', which matches only rows with an empty
        // branch.
        var filial = CodigoFilial.Valor?.Replace("'", "''");

        // In analytic mode the extra equalities reject rows where the LEFT JOINs found no item or
        // product, so only orders with real items remain. Otherwise an order without items still
        // appears once with null item columns.
        if (RelatorioAnalitico.FiltroPreenchido() && RelatorioAnalitico.Valor! == "S")
        {
            clausulaWhere = $@"WHERE PD.FILIAL = '{filial}'
                           AND IT.NUMPED = PD.NUMPED
                           AND PR.CODPRO = IT.CODPRO ";
        }
        else
        {
            clausulaWhere = $"WHERE PD.FILIAL='{filial}'";
        }

        // Each optional filter adds an AND condition only when it is filled, leaving the branch
        // condition as the only mandatory one.
        if (Fornecedores.FiltroPreenchido())
        {
            clausulaWhere += $" AND {Fornecedores.ToSqlWhere("PD.CODFOR")}";
        }

        if (Representantes.FiltroPreenchido())
        {
            clausulaWhere += $" AND {Representantes.ToSqlWhere("PD.CODREP")}";
        }

        if (DataInicial.FiltroPreenchido())
        {
            // Both date bounds apply to the order date, giving an inclusive range when both are
            // filled: a start of 01/03 and an end of 31/03 keep orders from the first to the last
            // of the month.
            clausulaWhere += $" AND {DataInicial.ToSqlWhere("PD.DTPEDIDO")} ";
        }

        if (DataFinal?.FiltroPreenchido() ?? false)
        {
            clausulaWhere += $" AND {DataFinal.ToSqlWhere("PD.DTPEDIDO")} ";
        }

        if (Tpos.FiltroPreenchido())
        {
            clausulaWhere += $" AND {Tpos.ToSqlWhere("PD.TPO")}";
        }

        if (NumeroPedido.FiltroPreenchido())
        {
            // The order number is inserted as a bare number with no quotes.
            clausulaWhere += $" AND PD.NUMPED = {NumeroPedido.Valor!}";
        }

        // Item-state conditions apply only in analytic mode, where every row is an item. Each
        // applies to a single value of SituacaoDoItem, and an unrecognised value adds no
        // condition.
        if (RelatorioAnalitico.FiltroPreenchido() && RelatorioAnalitico.Valor == "S")
        {
            if (SituacaoDoItem.FiltroPreenchido() && SituacaoDoItem.Valor == "EM ABERTO")
            {
                // Keeps items with quantity still to receive: 10 ordered, 6 received, 1 cancelled
                // leaves 3, so the item passes.
                clausulaWhere += " AND (IT.QUANT - IT.QUANTREC - IT.QUANTCAN > 0) ";
            }

            if (SituacaoDoItem.FiltroPreenchido() && SituacaoDoItem.Valor == "ENTREGUES")
            {
                // Keeps items whose received plus cancelled quantity equals the ordered quantity;
                // 10 ordered with 9 received and 1 cancelled gives 0 and passes.
                clausulaWhere += " AND (IT.QUANT - (IT.QUANTREC + IT.QUANTCAN)) = 0 ";
            }

            if (SituacaoDoItem.FiltroPreenchido() && SituacaoDoItem.Valor == "CANCELADOS")
            {
                // Keeps any item with some cancelled quantity, even if it is also partly open or
                // received.
                clausulaWhere += " AND IT.QUANTCAN > 0 ";
            }
        }

        return clausulaWhere;
    }

    private string ClausulaOrdenacao()
    {
        var ordenacao = string.Empty;

        // Option 1 sorts by order, 2 by supplier then order, and 3 by representative then order.
        // Any other value, including 0, leaves the string empty, so the query has no ORDER BY and
        // the database decides the row order.
        switch (OpcaoRelatorio.Valor)
        {
            case 1:
                ordenacao = " ORDER BY PD.NUMPED ";
                break;

            case 2:
                ordenacao = " ORDER BY PD.CODFOR,PD.NUMPED ";
                break;

            case 3:
                ordenacao = " ORDER BY PD.CODREP,PD.NUMPED ";
                break;

        }

        return ordenacao;
    }
}
