/*
 * Loads the rows of report R0024: one row per invoiced item on a load, with invoice header,
 * product, lot, delivery address, phone, payment and due-date data, plus an optional summary of
 * documents to collect on delivery. _InicializaFiltros wraps the raw FiltrosRelatorioR0024 values
 * in filter objects, and _InicializaParametros dereferences those objects, so it has to run first.
 * _Carregar reads two company parameters and builds the main sales-invoice SELECT. When transfers
 * are requested it adds one or two transfer SELECTs, joins them with UNION ALL and one ORDER BY,
 * and maps each dictionary row to ObjetoFinalMapaCarga. When the delivery alert flag is "S", it
 * runs one extra query per order number and copies the formatted document summary onto every row
 * of that order.
 */
using System.Data.Common;
using Enterprise.Datasets.Lib;
using Enterprise.DB;
using Enterprise.UseCases.CentralDeRelatorios.Filtros;
using Enterprise.UseCases.CentralDeRelatorios.Filtros.Contratos.Inputs;
using Enterprise.UseCases.Parametro;
using Enterprise.Utils.Parametros.ControleDeEstoque;
using Enterprise.Utils.Parametros.SistemaVendas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Enterprise.Datasets.Logistica.MapaCarga
{
    /// <summary>
    /// Dataset bound to report code R0024. It works on FiltrosRelatorioR0024 input and exposes its
    /// rows through Dados as a list of ObjetoFinalMapaCarga built in _Carregar.
    /// </summary>
    [Relatorio("R0024")]
    public class MapaCargaEnderecoEntregaDataSet : Dataset<MapaCargaEnderecoEntregaDataSet>
    {
        /// <summary>
        /// Hands the database context, the filter input and the immutable session parameters to the
        /// base class; OidEmpresa and OidFilial from ParametrosImutaveis are later used for the
        /// parameter lookups.
        /// </summary>
        public MapaCargaEnderecoEntregaDataSet(
                EnterpriseDBContext dbContext,
                FiltrosRelatorioR0024 filtros,
                ParametrosImutaveis parametrosImutaveis) : base(dbContext, filtros, parametrosImutaveis)
        {
            CodigoMenuAcesso = "12";
        }

        /// <summary>
        /// Each filter property wraps one field of FiltrosRelatorioR0024. MontarWhere turns a
        /// filled one into a SQL condition through ToSqlWhere, and _InicializaParametros turns it
        /// into display text.
        /// </summary>
        public FiltroIgual<string> Filial { get; set; }
        /// <summary>
        /// The carrier list is matched against NF.CODTRAN in MontarWhere, and its names are
        /// resolved for display through MontarListaFiltro.NomesTransportadoras.
        /// </summary>
        public FiltroIn<string[]> ListaTransportadoras { get; set; }
        /// <summary>
        /// The load number is compared with IFAT.NUMEROLISTA and also brings in an extra
        /// item-matching condition in MontarWhere.
        /// </summary>
        public FiltroIgual<int?> NumeroDaCarga { get; set; }
        public FiltroIgual<string> Placa { get; set; }
        /// <summary>
        /// EmissaoInicial and EmissaoFinal are an inclusive lower and upper bound, both applied to
        /// NF.DTEMIS; either one can be left empty to get an open-ended range.
        /// </summary>
        public FiltroMaiorOuIgual<DateTime?> EmissaoInicial { get; set; }
        public FiltroMenorOuIgual<DateTime?> EmissaoFinal { get; set; }
        /// <summary>
        /// The delivery forecast bounds are applied to PC.DTPREVENT, the order's forecast date, not
        /// to the invoice date.
        /// </summary>
        public FiltroMaiorOuIgual<DateTime?> PrevisaoEntregaInicial { get; set; }
        public FiltroMenorOuIgual<DateTime?> PrevisaoEntregaFinal { get; set; }
        /// <summary>
        /// Observacao is not part of any WHERE clause; it only feeds the ParamObservacao display
        /// text.
        /// </summary>
        public FiltroIgual<string> Observacao { get; set; }
        /// <summary>
        /// The flags from here down are read as strings; only the exact value "S" switches a
        /// feature on, so "s" or "Sim" count as off.
        /// </summary>
        public FiltroIgual<string> ImprimirAlertaRecebimentoEntrega { get; set; }
        /// <summary>
        /// Holds "N" or "T". Only "T" changes the sort in MontarOrderBy, putting the carrier name
        /// first; "N" and any other value sort by invoice.
        /// </summary>
        public FiltroIgual<string> QuebrarPaginaPorTransportadoraOuNotaFiscal { get; set; }
        /// <summary>
        /// When "S", _Carregar adds the transfer SELECTs to the union; any other value keeps the
        /// report to the main sales query.
        /// </summary>
        public FiltroIgual<string> SelecionarTransferencias { get; set; }
        public FiltroIgual<string> ImprimirObsOrcamento { get; set; }
        public FiltroIgual<string> InibirImpressaoPrecos { get; set; }
        /// <summary>
        /// Chooses DESCRICAOLONGA instead of DESCR both for DescricaoProduto and for the
        /// description column in the ORDER BY.
        /// </summary>
        public FiltroIgual<string> ImprimirDescricaoLonga { get; set; }
        /// <summary>
        /// When "S", each row's physical location shows the lot location if it is not blank,
        /// otherwise the product's location; any other value leaves it empty.
        /// </summary>
        public FiltroIgual<string> ImprimirDescricaoLocalFisico { get; set; }

        // Parâmetros do Relatório
        [Parametro]
        public string ParamSelecionouFilial { get; set; }
        /// <summary>
        /// Is "Sim" only when the carrier filter is filled and its array has at least one entry.
        /// Otherwise it is "Não", and that "Não" also makes ParamListaDeTransportadora "Não"
        /// without a name lookup.
        /// </summary>
        [Parametro]
        public string ParamSelecionouTransportadora { get; set; }
        [Parametro]
        public string ParamSelecionouCarga { get; set; }
        [Parametro]
        public string ParamSelecionouPlaca { get; set; }
        /// <summary>
        /// Text of the form "dd/MM/yyyy até dd/MM/yyyy", with "__/__/____" standing in for a
        /// missing bound.
        /// </summary>
        [Parametro]
        public string ParamPeriodoEmissao { get; set; }
        [Parametro]
        public string ParamEmissaoInicial { get; set; }
        [Parametro]
        public string ParamEmissaoFinal { get; set; }
        /// <summary>
        /// The load number as text, or "Não" when no load filter was given.
        /// </summary>
        [Parametro]
        public string ParamNumeroDaCarga { get; set; }
        [Parametro]
        public string ParamObservacao { get; set; }
        [Parametro]
        public string ParamImprimeAlertaRecebimentoEntrega { get; set; }
        /// <summary>
        /// Shows "Nota Fiscal" for "N", "Transportadora" for "T", any other filled value as is, and
        /// "Nenhum" when the filter is empty.
        /// </summary>
        [Parametro]
        public string ParamQuebrarPaginaPorTransportadoraOuNotaFiscal { get; set; }
        [Parametro]
        public string ParamSelecionarTransferencias { get; set; }
        [Parametro]
        public string ParamImprimeObsOrcamento { get; set; }
        /// <summary>
        /// Forecast-date counterpart of ParamPeriodoEmissao, built with the same four-case rule.
        /// </summary>
        [Parametro]
        public string ParamPeriodoPrevisao { get; set; }
        [Parametro]
        public string ParamPrevisaoEntregaIncial { get; set; }
        [Parametro]
        public string ParamPrevisaoEntregaFinal { get; set; }
        [Parametro]
        public string ParamInibirImpressaoPrecos { get; set; }
        [Parametro]
        public string ParamImprimirDescricaoLonga { get; set; }
        [Parametro]
        public string ParamImprimirDescricaoLocalFisico { get; set; }
        /// <summary>
        /// The carrier names resolved from the database, or "Não" when no carrier was selected.
        /// </summary>
        [Parametro]
        public string ParamListaDeTransportadora { get; set; }

        /// <summary>
        /// Accepts every filter combination: it never reports an error and always returns true, so
        /// empty filters simply leave the query unrestricted.
        /// </summary>
        protected override bool _ExecutarValidacoes(out ErroSistema erroSistema)
        {
            erroSistema = null;
            return true;
        }

        /// <summary>
        /// Copies each raw field of FiltrosRelatorioR0024 into its typed filter wrapper.
        /// _InicializaParametros calls methods on these wrappers without null checks, so this has
        /// to run before it.
        /// </summary>
        protected override void _InicializaFiltros()
        {
            // Explicit cast of the base Filtros object; if it holds any other type, the cast
            // throws InvalidCastException.
            var filtros = (FiltrosRelatorioR0024)this.Filtros;
            this.Filial = new FiltroIgual<string>(filtros.Filial);
            // The carrier list is the only wrapper that also receives the database context.
            this.ListaTransportadoras = new FiltroIn<string[]>(filtros.ListaTransportadoras, this.dbContext);
            this.NumeroDaCarga = new FiltroIgual<int?>(filtros.NumeroDaCarga);
            this.Placa = new FiltroIgual<string>(filtros.Placa);
            this.EmissaoInicial = new FiltroMaiorOuIgual<DateTime?>(filtros.EmissaoInicial);
            this.EmissaoFinal = new FiltroMenorOuIgual<DateTime?>(filtros.EmissaoFinal);
            this.PrevisaoEntregaInicial = new FiltroMaiorOuIgual<DateTime?>(filtros.PrevisaoEntregaInicial);
            this.PrevisaoEntregaFinal = new FiltroMenorOuIgual<DateTime?>(filtros.PrevisaoEntregaFinal);
            this.Observacao = new FiltroIgual<string>(filtros.Observacao);
            this.ImprimirAlertaRecebimentoEntrega = new FiltroIgual<string>(filtros.ImprimirAlertaRecebimentoEntrega);
            this.QuebrarPaginaPorTransportadoraOuNotaFiscal = new FiltroIgual<string>(filtros.QuebrarPaginaPorTransportadoraOuNotaFiscal);
            this.SelecionarTransferencias = new FiltroIgual<string>(filtros.SelecionarTransferencias);
            this.ImprimirObsOrcamento = new FiltroIgual<string>(filtros.ImprimirObsOrcamento);
            this.InibirImpressaoPrecos = new FiltroIgual<string>(filtros.InibirImpressaoPrecos);
            this.ImprimirDescricaoLonga = new FiltroIgual<string>(filtros.ImprimirDescricaoLonga);
            this.ImprimirDescricaoLocalFisico = new FiltroIgual<string>(filtros.ImprimirDescricaoLocalFisico);
        }

        /// <summary>
        /// Turns the filters into the text values shown in the report header. Branch, plate and
        /// observation show their own value when filled, the yes/no flags show "Sim" or "Não", and
        /// date ranges use a placeholder for a missing bound.
        /// </summary>
        protected override void _InicializaParametros()
        {
            // Unlike the other yes/no values, the branch filter shows the branch code itself when
            // filled, and "Não" only when empty.
            this.ParamSelecionouFilial = this.Filial.FiltroPreenchido() ? this.Filial.Valor : "Não";
            // An array that is filled but empty gives "Não", because Any() is also required.
            this.ParamSelecionouTransportadora = this.ListaTransportadoras.FiltroPreenchido() && this.ListaTransportadoras.Valor.Any() ? "Sim" : "Não";
            this.ParamSelecionouCarga = this.NumeroDaCarga.FiltroPreenchido() ? "Sim" : "Não";
            this.ParamSelecionouPlaca = this.Placa.FiltroPreenchido() ? this.Placa.Valor : "Não";

            // Four cases: both bounds, start only, end only, or neither. With only the start set,
            // the text becomes "<start> até __/__/____"; with neither set, it is the
            // all-placeholder text.
            if (this.FiltroDefinido(EmissaoInicial) && this.FiltroDefinido(EmissaoFinal))
            {
                this.ParamPeriodoEmissao = $"{EmissaoInicial.Valor:dd/MM/yyyy} até {EmissaoFinal.Valor:dd/MM/yyyy}";
            }
            else if (this.FiltroDefinido(EmissaoInicial))
            {
                this.ParamPeriodoEmissao = $"{EmissaoInicial.Valor:dd/MM/yyyy} até __/__/____";
            }
            else if (this.FiltroDefinido(EmissaoFinal))
            {
                this.ParamPeriodoEmissao = $"__/__/____ até {EmissaoFinal.Valor:dd/MM/yyyy}";
            }
            else
            {
                this.ParamPeriodoEmissao = $"__/__/____ até __/__/____";
            }

            if (this.FiltroDefinido(PrevisaoEntregaInicial) && this.FiltroDefinido(PrevisaoEntregaFinal))
            {
                this.ParamPeriodoPrevisao = $"{PrevisaoEntregaInicial.Valor:dd/MM/yyyy} até {PrevisaoEntregaFinal.Valor:dd/MM/yyyy}";
            }
            else if (this.FiltroDefinido(PrevisaoEntregaInicial))
            {
                this.ParamPeriodoPrevisao = $"{PrevisaoEntregaInicial.Valor:dd/MM/yyyy} até __/__/____";
            }
            else if (this.FiltroDefinido(PrevisaoEntregaFinal))
            {
                this.ParamPeriodoPrevisao = $"__/__/____ até {PrevisaoEntregaFinal.Valor:dd/MM/yyyy}";
            }
            else
            {
                this.ParamPeriodoPrevisao = $"__/__/____ até __/__/____";
            }

            this.ParamObservacao = this.Observacao.FiltroPreenchido() ? this.Observacao.Valor : "Não";
            // Only the exact value "S" gives "Sim"; an empty filter or any other value gives
            // "Não".
            this.ParamImprimeAlertaRecebimentoEntrega = this.ImprimirAlertaRecebimentoEntrega.FiltroPreenchido() && this.ImprimirAlertaRecebimentoEntrega.Valor == "S" ? "Sim" : "Não";
            // Nested conditional: for example a filled value "T" gives "Transportadora", while a
            // filled value "X" is shown as "X".
            this.ParamQuebrarPaginaPorTransportadoraOuNotaFiscal = 
                                 this.QuebrarPaginaPorTransportadoraOuNotaFiscal.FiltroPreenchido() ? 
                                    (this.QuebrarPaginaPorTransportadoraOuNotaFiscal.Valor == "N" ? "Nota Fiscal" :
                                     (this.QuebrarPaginaPorTransportadoraOuNotaFiscal.Valor == "T" ? "Transportadora" : 
                                     this.QuebrarPaginaPorTransportadoraOuNotaFiscal.Valor)) : "Nenhum";

            this.ParamSelecionarTransferencias = this.SelecionarTransferencias.FiltroPreenchido() && this.SelecionarTransferencias.Valor == "S" ? "Sim" : "Não";
            this.ParamImprimeObsOrcamento = this.ImprimirObsOrcamento.FiltroPreenchido() && this.ImprimirObsOrcamento.Valor == "S" ? "Sim" : "Não";
            this.ParamInibirImpressaoPrecos = this.InibirImpressaoPrecos.FiltroPreenchido() && this.InibirImpressaoPrecos.Valor == "S" ? "Sim" : "Não";
            this.ParamImprimirDescricaoLonga = this.ImprimirDescricaoLonga.FiltroPreenchido() && this.ImprimirDescricaoLonga.Valor == "S" ? "Sim" : "Não";
            this.ParamImprimirDescricaoLocalFisico = this.ImprimirDescricaoLocalFisico.FiltroPreenchido() && this.ImprimirDescricaoLocalFisico.Valor == "S" ? "Sim" : "Não";

            // Depends on ParamSelecionouTransportadora being set above, so these two assignments
            // have to stay in this order.
            this.ParamListaDeTransportadora = 
                this.ParamSelecionouTransportadora == "Não" ? 
                "Não" : 
                MontarListaFiltro.NomesTransportadoras(this.dbContext, this.ListaTransportadoras);

            // Like the carrier list, this reads ParamSelecionouCarga computed earlier in the
            // method; when the carga filter is filled, Valor is converted to text.
            this.ParamNumeroDaCarga = 
                this.ParamSelecionouCarga == "Não" ? 
                "Não" : 
                this.NumeroDaCarga.Valor.ToString();
        }

        /// <summary>
        /// Builds the union SQL, runs it once, maps the rows and then, when the alert flag is "S",
        /// attaches document summaries per order. It sets Dados and returns success; this method
        /// has no failure branch, so exceptions from the SQL layer propagate to the caller.
        /// </summary>
        public override ResultadoOperacao<MapaCargaEnderecoEntregaDataSet> _Carregar()
        {
            // When the company parameter CONTROLE_LOTE_TONALIDADE is "S", the lot join and lot
            // columns are added to every SELECT of the union.
            var isLote = _ParamControleLoteTonalidade(ParametrosImutaveis.OidEmpresa, this.dbContext);
            // "R" makes every SELECT output CODINTERNO from the product table. Any other value,
            // including a missing parameter, outputs CODPRO from the invoice item. The same string
            // is later used as the row key and in the ORDER BY.
            var codigoProduto = ObterParametroChaveDeMovimentacaoDoEstoque(dbContext) == "R" ? "CODINTERNO" : "CODPRO";

            // Lista de queries
            var queries = new List<string>();

            // Consulta principal
            string querySelecionarMapaCarga = ObterConsultaPrincipal(isLote, codigoProduto);
            // The main query is always the first member of the union. UNION ALL matches columns by
            // position, so every SELECT must place the product code, the lot fragment and the
            // remaining columns in the same order.
            queries.Add(querySelecionarMapaCarga);

            // Transferências (apenas se SelecionarTransferencias == "S")
            if (this.SelecionarTransferencias.Valor == "S")
            {
                // Se EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA == "S", pula o primeiro UNION ALL
                if (!_ParamEmitirUmaNfPorPedidoTransferencia())
                {
                    // Added only when EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA is not "S" for the
                    // branch being reported.
                    string querySelecionarTranferenciasNaoEmitirPedidoTrans = SelecionarTransferenciasNaoEmitirPedidoTrans(isLote, codigoProduto);
                    queries.Add(querySelecionarTranferenciasNaoEmitirPedidoTrans);
                }

                // Transferência por pedido (sempre incluída quando SelecionarTransferencias == "S")
                string querySelecionarTransferenciasPorPedido = SelecionarTransferenciasPorPedido(isLote, codigoProduto);
                // With a single query, string.Join adds no separator, so the plain main SELECT is
                // produced.
                queries.Add(querySelecionarTransferenciasPorPedido);
            }

            // Junta as queries com UNION ALL (apenas se houver mais de uma query)
            string query = string.Join(
                Environment.NewLine + " UNION ALL ", 
                queries);

            // The ORDER BY is appended once after the last SELECT, so it sorts the combined union
            // result rather than one member.
            query += $"{Environment.NewLine} {MontarOrderBy(codigoProduto)}";

            // The product code key matches the alias written by ObterCampoCodigoProduto. Missing
            // or DBNull text columns become empty strings, and missing or null numeric columns
            // become 0. DescricaoLocalFisico falls back from the lot location to the product
            // location. With lot control off, DESCR_LOCALF_LOTE is absent, GetStringValue returns
            // "", and the product's DESCR_LOCALF is used. The barcode is derived from the note
            // number and series on each row.
            var resultado = Enterprise.DB.ExecutarSQL.DictAsObject(query, dbContext).Select(row => new ObjetoFinalMapaCarga
            {
                Filial = GetStringValue(row, "FILIAL"),
                Carga = GetIntValue(row, "CARGA"),
                Transportadora = GetStringValue(row, "TRANSPORTADORA"),
                Placa = GetStringValue(row, "PLACA"),
                Cliente = GetStringValue(row, "CLIENTE"),
                RazaoSocial = GetStringValue(row, "RAZAOSOCIAL"),
                OrdemEntrega = GetIntValue(row, "ORDEMENTREGA"),
                NotaFiscalNumero = GetStringValue(row, "NUMNOTA"),
                NotaFiscalSerie = GetStringValue(row, "SERIE"),
                CodigoBarrasConfirmacaoEntrega = MontarCodigoBarrasConfirmacaoEntrega(GetStringValue(row, "NUMNOTA"), GetStringValue(row, "SERIE")),
                Emissao = GetDateTimeValue(row, "DTEMIS"),
                ValorNF = GetDecimalValue(row, "VALORNF"),
                Vendedor = GetStringValue(row, "VENDEDOR"),
                Orcamento = GetIntValue(row, "NUMPED"),
                PesoTotal = GetDecimalValue(row, "PESOTOTAL"),
                CodigoProduto = GetStringValue(row, codigoProduto),
                Quantidade = GetDecimalValue(row, "QUANT"),
                Unidade = GetStringValue(row, "UNIDADE"),
                DescricaoProduto = this.ImprimirDescricaoLonga.Valor == "S" ? GetStringValue(row, "DESCRICAOLONGA") : GetStringValue(row, "DESCR"),
                Volume = GetDecimalValue(row, "VOLUME"),
                PrecoUnit = GetDecimalValue(row, "PRECO"),
                PrecoTotal = GetDecimalValue(row, "PRECOTOTAL"),
                Descontos = GetDecimalValue(row, "VALDESC"),
                ObservacaoItem = GetStringValue(row, "OBSERVITEM"),
                DescricaoLocalFisico = this.ImprimirDescricaoLocalFisico.Valor == "S" ? !string.IsNullOrWhiteSpace(GetStringValue(row, "DESCR_LOCALF_LOTE")) ? GetStringValue(row, "DESCR_LOCALF_LOTE") : GetStringValue(row, "DESCR_LOCALF") : "",
                Lote = GetStringValue(row, "LOTE"),
                Bitola = GetStringValue(row, "BITOLA"),
                Tonalidade = GetStringValue(row, "TONALIDADE"),
                QuantidadeLote = GetDecimalValue(row, "QUANTLOTE"),
                Endereco = GetStringValue(row, "ENDERECO"),
                Numero = GetStringValue(row, "NUMERO"),
                Complemento = GetStringValue(row, "COMPLEMENTO"),
                Bairro = GetStringValue(row, "BAIRRO"),
                Cidade = GetStringValue(row, "CIDADE"),
                Estado = GetStringValue(row, "ESTADO"),
                Referencia = GetStringValue(row, "REFERENCIA"),
                Telefone = GetStringValue(row, "TELEFONE"),
                Celular = GetStringValue(row, "CELULAR"),
                ObservacaoOrcamento = GetStringValue(row, "OBSEORC"),
                ObservacaoNF = GetStringValue(row, "OBSNF"),
                CondicaoPagamento = GetStringValue(row, "CONDPAGTO"),
                TipoDocumento = GetStringValue(row, "TIPODOCUMENTO"),
                Vencimentos = GetStringValue(row, "VENCIMENTOS"),
                DocumentosRecebimentoEntrega = string.Empty
            }).ToList();

            // Processamento de documentos em memória
            var grupos = this.ImprimirAlertaRecebimentoEntrega.Valor == "S" ? 
                                resultado.Where(x => x.Orcamento > 7).GroupBy(x => x.Orcamento) : 
                                    Enumerable.Empty<IGrouping<int, ObjetoFinalMapaCarga>>();

            // Only rows whose Orcamento is greater than 7 are grouped, so each order number is
            // queried once however many item rows it has. Rows at 7 or below keep an empty
            // DocumentosRecebimentoEntrega.
            foreach (var grupo in grupos)
            {
                // Busca documentos para este numPed
                var documentos = ObterDocumentosPorNumPed(grupo.Key);

                // Processa como StringBuilder e calcula total
                var (documentosString, totalRecebimento) = ProcessarDocumentos(documentos);

                // Atualiza cada registro do grupo
                foreach (var registro in grupo)
                {
                    // Every row of the order gets the same summary string, so the report can print
                    // it on any item line of that order.
                    registro.DocumentosRecebimentoEntrega = documentosString;
                }
            }

            // Dados holds the fully mapped list; no paging or further filtering takes place after
            // the query.
            this.Dados = resultado;
            return ResultadoOperacao<MapaCargaEnderecoEntregaDataSet>.Sucesso(this);
        }

        /// <summary>
        /// Main sales SELECT. It starts from the output invoice and requires matching order, order
        /// item, billed item, seller, history and invoice-item rows. It applies MontarWhere and
        /// then fixed conditions: TPO not starting with '9', Atualiz and Flagemit equal to 1, no
        /// cancel date, no history of type '4' anywhere on the invoice, item billing status '1',
        /// and a billed but not cancelled ITEMFATURADO row.
        /// </summary>
        public string ObterConsultaPrincipal(bool isLote, string codigoProduto)
        {
            // Both lot fragments are empty strings when lot control is off. The column fragment
            // ends with a comma because it sits between DESCR_LOCALF and the address columns.
            string joinControleLote = isLote ? AdicionarJoinControleLoteTonalidade() : "";
            string selectControleLote = isLote ? AdicionarCamposControleLoteTonalidade() : "";
            // Here the invoice item is INF and the product is PROD_P; the transfer queries call
            // the same helper with alias P.
            string campoCodigoProduto = ObterCampoCodigoProduto(codigoProduto, "INF", "PROD_P");

            // PESOTOTAL sums QUANT times PESOUNIT over all items of the same invoice and repeats
            // that total on each item row. VOLUME divides the quantity by the branch's minimum
            // sale if it is above 0, else by the product's if it is non-zero, else gives 0,
            // rounded to 2 places: QUANT 10 with VENDAMINIMA 4 gives 2.50.
            var sql = new StringBuilder();
            
            // The delivery address uses COMPLNF.CODENDENT when it is above 7 and differs from the
            // order's CODENDENT, otherwise PC.CODENDENT, and must belong to the invoice client.
            // Each OUTER APPLY takes one phone or mobile, preferring a record linked to that
            // chosen address, then the lowest RTIPO and OID. A client with no such record still
            // yields a row with NULL.
            sql.Append($@"           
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
                {campoCodigoProduto}, INF.QUANT, INF.UNIDADE, PROD_P.DESCR, PROD_C.DESCRICAOLONGA,
                ROUND(CASE 
                    WHEN ISNULL(PROD_IFE.VENDAMINIMA, 0) > 0 THEN INF.QUANT / PROD_IFE.VENDAMINIMA
                    WHEN PROD_C.VENDAMINIMA <> 0 THEN INF.QUANT / PROD_C.VENDAMINIMA
                    ELSE 0 
                END, 2) AS VOLUME,
                INF.PRECO, (INF.PRECO * INF.QUANT) AS PRECOTOTAL, INF.VALDESC,
                ICLICOMP.OBSERVACAO AS OBSERVITEM, TAB.DESCR AS DESCR_LOCALF,

                {selectControleLote}
                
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
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = NF.CODCLIE
                    AND COM.RTIPO IN (
                        SELECT OID 
                        FROM CATEGORIA 
                        WHERE NOMEINTERNO = 'COMUNICACAO_TELEFONE'
                    )
                    ORDER BY 
                        CASE 
                            WHEN (CASE 
                                    WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT 
                                    THEN COMPLNF.CODENDENT 
                                    ELSE PC.CODENDENT 
                                END) > 7 
                                AND COM.RENDERECO = (CASE 
                                    WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT 
                                    THEN COMPLNF.CODENDENT 
                                    ELSE PC.CODENDENT 
                                END)
                            THEN 0
                            ELSE 1
                        END,
                        COM.RTIPO ASC, 
                        COM.OID ASC
                ) COM_TEL
                                                    
                -- JOIN PARA CELULAR
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = NF.CODCLIE
                    AND COM.RTIPO IN (
                        SELECT OID 
                        FROM CATEGORIA 
                        WHERE NOMEINTERNO = 'COMUNICACAO_CELULAR'
                    )
                    ORDER BY 
                        CASE 
                            WHEN (CASE 
                                    WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT 
                                    THEN COMPLNF.CODENDENT 
                                    ELSE PC.CODENDENT 
                                END) > 7 
                                AND COM.RENDERECO = (CASE 
                                    WHEN COMPLNF.CODENDENT > 7 AND COMPLNF.CODENDENT <> PC.CODENDENT 
                                    THEN COMPLNF.CODENDENT 
                                    ELSE PC.CODENDENT 
                                END)
                            THEN 0 
                            ELSE 1
                        END,
                        COM.RTIPO ASC, 
                        COM.OID ASC
                ) COM_CEL

                -- JOIN PARA TIPODOCUMENTO
                OUTER APPLY (
                    SELECT TOP 1 NOME 
                    FROM (
                        SELECT T.NOME 
                        FROM TIPODEDOCUMENTO_R T
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = T.OID 
                        WHERE P.NUMPED = NF.NUMPED 
                            AND T.RSUPER <> 10307 
                        UNION ALL
                        SELECT A.NOME  
                        FROM ADMINISTRADORA_R A
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = A.OID 
                        WHERE P.NUMPED = NF.NUMPED 
                        UNION ALL
                        SELECT C.NOME 
                        FROM CATEGORIA_R C
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = C.OID AND P.OIDCLIENTE = 7 
                        WHERE P.NUMPED = NF.NUMPED 
                            AND C.RSUPER = 10307 
                        UNION ALL
                        SELECT F.NOME 
                        FROM FINANCEIRA_R F
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = F.OID 
                        WHERE P.NUMPED = NF.NUMPED
                    ) AS DOCS
                ) TP_DOC
                
                -- JOINS PARA OS PRODUTOS
                INNER JOIN PRODUTOCAD PROD_P ON INF.CODPRO = PROD_P.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO PROD_C ON PROD_P.CODPRO = PROD_C.CODPRO
                LEFT JOIN ITEMFILEST PROD_IFE ON PROD_IFE.CODPRO = INF.CODPRO 
                                            AND PROD_IFE.FILIAL = CASE WHEN ISNULL(ICLI.FILIALRETIRADA, '') = '' 
                                                                THEN ICLI.FILIAL 
                                                                ELSE ICLI.FILIALRETIRADA END
                LEFT JOIN TABLOCACAD TAB ON TAB.CLASLOC = PROD_IFE.LOCALIZ
                
                {joinControleLote}
                {MontarWhere()}
                AND LEFT(NF.TPO,1) <> '9'
                AND NF.Atualiz = 1
                AND NF.Flagemit = 1
                AND NF.DtCancel IS NULL
                AND H.TipoHist <> '4'
                AND ICli.SitFat = '1'
                AND IFat.Faturado IS NOT NULL
                AND IFat.Cancelado IS NULL
                AND NOT EXISTS(SELECT 1 FROM HISTENTCAD H1 WHERE H1.NUMORD=NF.NUMORD AND H1.TIPOHIST='4')");

            // VENCIMENTOS joins the order's PREVCLICAD dates as " dd/mm/yyyy" pieces with FOR XML
            // PATH; STUFF drops the leading space and COALESCE turns "no rows" into ''. Two
            // installments give "dd/mm/yyyy dd/mm/yyyy". TIPODOCUMENTO is the first name found
            // across four sources, taken with TOP 1 and no ORDER BY.
            return sql.ToString();
        }

        /// <summary>
        /// Builds the single ORDER BY for the union from the page-break flag, the description flag
        /// and the product code column name.
        /// </summary>
        private string MontarOrderBy(string codigoProduto)
        {
            var quebraPor = this.QuebrarPaginaPorTransportadoraOuNotaFiscal.Valor;
            // Example: long description off, page break "T" and code CODPRO give "ORDER BY T.NOME,
            // NF.NUMNOTA, NF.SERIE, DESCR, CODPRO".
            var descricaoField = this.ImprimirDescricaoLonga.Valor == "S" ? "DESCRICAOLONGA, " + codigoProduto : "DESCR, " + codigoProduto;
            if (quebraPor == "T")
            {
                return $@"ORDER BY T.NOME, NF.NUMNOTA, NF.SERIE, {descricaoField}";
            }

            return $@"ORDER BY NF.NUMNOTA, NF.SERIE, {descricaoField}";
        }

        /// <summary>
        /// Builds a barcode text from the invoice number and series: the number is left-padded with
        /// zeros to 12 characters and the series is upper-cased and padded or cut to exactly 3. A
        /// blank or null number gives null.
        /// </summary>
        internal static string MontarCodigoBarrasConfirmacaoEntrega(string numeroNota, string serie)
        {
            if (string.IsNullOrWhiteSpace(numeroNota))
            {
                return null; 
            }

            // A number longer than 12 characters is left unchanged, so the result is then longer
            // than 15 characters.
            string numero = numeroNota.Trim().PadLeft(12, '0');
            // A null series becomes three spaces. Series "a" becomes "A" followed by two spaces,
            // so number "1234" with series "a" gives "000000001234A  ".
            string ser = (serie ?? string.Empty).Trim().ToUpperInvariant().PadRight(3);

            // PadRight guarantees at least 3 characters, so Substring cannot throw; a series such
            // as "ABCD" is cut to "ABC".
            return numero + ser.Substring(0, 3);
        }

        /// <summary>
        /// Transfer SELECT used when one NF per transfer order is not emitted. It starts from
        /// ITEMFATURADO and reaches the invoice through ICLI.NUMORDFAT rather than through the
        /// order number. It keeps invoices whose TPO starts with '9' and whose NUMPED is 0 or 7.
        /// CLIENTE is the destination branch's RAZAOSOCIAL, while RAZAOSOCIAL stays the invoice
        /// client's.
        /// </summary>
        private string SelecionarTransferenciasNaoEmitirPedidoTrans(bool isLote, string codigoProduto)
        {
            // Same lot fragments as the main query, placed at the same position so the union's
            // columns stay aligned.
            string selectControleLote = isLote ? AdicionarCamposControleLoteTonalidade() : "";
            string joinControleLote = isLote ? AdicionarJoinControleLoteTonalidade() : "";
            // Product alias is P here, so the code column becomes either INF.CODPRO AS CODPRO or
            // P.CODINTERNO AS CODINTERNO.
            string campoCodigoProduto = ObterCampoCodigoProduto(codigoProduto, "INF", "P");

            // The address comes only from COMPLNF.CODENDENT, with no check against the client.
            // Phones are still looked up for NF.CODCLIE, preferring a record linked to
            // COMPLNF.CODENDENT when it is above 7. FORMADEPAGAR_R is joined after the lot
            // fragment, which is valid because the lot joins reference only INF and NF.
            return $@"
        SELECT DISTINCT
            --CAPA
            NF.FILIAL, 
            IFAT.NUMEROLISTA AS CARGA, 
            T.NOME AS TRANSPORTADORA, 
            COMPLNF.PLACA, 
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
            {campoCodigoProduto},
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
            ICLICOMP.OBSERVACAO AS OBSERVITEM, TAB.DESCR AS DESCR_LOCALF,
            
            {selectControleLote}
            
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
    
            --PAGAMENTO (mesma ordem da consulta principal, o UNION ALL é posicional)
            TP_DOC.NOME AS TIPODOCUMENTO,
            FP.NOME AS CONDPAGTO,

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
                JOIN COMPLNFFAT COMPLNF ON NF.NUMORD = COMPLNF.NUMORD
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

                LEFT JOIN TABLOCACAD TAB ON TAB.CLASLOC = IFE.LOCALIZ
                
                 --JOIN PARA ENDERECO
                 LEFT JOIN ENDERECO_R EN ON EN.OID = COMPLNF.CODENDENT
                 LEFT JOIN CIDADE_R CI ON EN.RCIDADE = CI.OID
                 LEFT JOIN PROVINCIA_R PR ON CI.RPROVINCIA = PR.OID

                 LEFT JOIN PESSOA_R PA ON NF.CODCLIE = PA.OID

                -- - JOIN PARA TELEFONE FIXO
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = NF.CODCLIE
                    AND COM.RTIPO IN (
                        SELECT OID 
                        FROM CATEGORIA 
                        WHERE NOMEINTERNO = 'COMUNICACAO_TELEFONE'
                    )
                    ORDER BY 
                        CASE 
                            WHEN COMPLNF.CODENDENT > 7 AND COM.RENDERECO = COMPLNF.CODENDENT 
                            THEN 0
                            ELSE 1
                        END,
                        COM.RTIPO ASC, 
                        COM.OID ASC
                ) COM_TEL


                 --JOIN PARA CELULAR
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = NF.CODCLIE
                    AND COM.RTIPO IN (
                        SELECT OID 
                        FROM CATEGORIA 
                        WHERE NOMEINTERNO = 'COMUNICACAO_CELULAR'
                    )
                    ORDER BY 
                        CASE 
                            WHEN COMPLNF.CODENDENT > 7 AND COM.RENDERECO = COMPLNF.CODENDENT 
                            THEN 0
                            ELSE 1
                        END,
                        COM.RTIPO ASC, 
                        COM.OID ASC
                ) COM_CEL

                -- JOIN PARA TIPODOCUMENTO
                OUTER APPLY (
                    SELECT TOP 1 NOME 
                    FROM (
                        SELECT T.NOME 
                        FROM TIPODEDOCUMENTO_R T
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = T.OID 
                        WHERE P.NUMPED = NF.NUMPED 
                            AND T.RSUPER <> 10307 
                        UNION ALL
                        SELECT A.NOME  
                        FROM ADMINISTRADORA_R A
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = A.OID 
                        WHERE P.NUMPED = NF.NUMPED 
                        UNION ALL
                        SELECT C.NOME 
                        FROM CATEGORIA_R C
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = C.OID AND P.OIDCLIENTE = 7 
                        WHERE P.NUMPED = NF.NUMPED 
                            AND C.RSUPER = 10307 
                        UNION ALL
                        SELECT F.NOME 
                        FROM FINANCEIRA_R F
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = F.OID 
                        WHERE P.NUMPED = NF.NUMPED
                    ) AS DOCS
                ) TP_DOC

                {joinControleLote}
                LEFT JOIN FORMADEPAGAR_R FP ON FP.OID = NF.CONDPAG
                {MontarWhere()}
                AND NF.Atualiz = 1 AND NF.DtCancel IS NULL AND NF.Flagemit = 1 
			    AND NF.TPO LIKE '9%' AND NF.NUMPED IN (0,7) 
			    AND IFat.Cancelado IS NULL 
                AND ICli.SitFat = '1'
			    AND IFat.Faturado IS NOT NULL";
        }

        /// <summary>
        /// Transfer SELECT that is always part of the union when transfers are requested. It starts
        /// from the invoice, requires TPO starting with '9', and links items by the invoice's own
        /// order number. Both CLIENTE and RAZAOSOCIAL are the RAZAOSOCIAL of the branch chosen by
        /// the FILIALCAD join.
        /// </summary>
        private string SelecionarTransferenciasPorPedido(bool isLote, string codigoProduto)
        {
            // Same lot fragments and positions as the other two SELECTs, so the union stays
            // column-compatible.
            string selectControleLote = isLote ? AdicionarCamposControleLoteTonalidade() : "";
            string joinControleLote = isLote ? AdicionarJoinControleLoteTonalidade() : "";
            // Uses alias P for the product, as in the other transfer query.
            string campoCodigoProduto = ObterCampoCodigoProduto(codigoProduto, "INF", "P");

            // Address, phone and mobile belong to the branch person I.OID rather than to the
            // invoice client. The address is the order's CODENDENT, and only when it belongs to
            // that branch. Phones prefer a record tied to PC.CODENDENT when it is above 7.
            // Unmatched lookups leave NULL columns, because all of them are LEFT JOIN or OUTER
            // APPLY.
            return $@"
        SELECT DISTINCT
            --CAPA
            NF.FILIAL,
            IFAT.NUMEROLISTA AS CARGA,
            T.NOME AS TRANSPORTADORA,
            COMPLNF.PLACA,
            I.RAZAOSOCIAL AS CLIENTE,
            I.RAZAOSOCIAL,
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
            {campoCodigoProduto},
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
            ICLICOMP.OBSERVACAO AS OBSERVITEM, TAB.DESCR AS DESCR_LOCALF,

            {selectControleLote}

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
            TP_DOC.NOME AS TIPODOCUMENTO,
            FP.NOME AS CONDPAGTO,

            COALESCE(
            STUFF((
                SELECT ' ' + CONVERT(VARCHAR(10), DTPREV, 103)
                FROM PREVCLICAD
                WHERE NUMPED = NF.NUMPED
                FOR XML PATH('')
            ), 1, 1, ''), '') AS VENCIMENTOS
            FROM NFSAIDACAD NF
                JOIN ITNFSAICAD INF ON NF.NUMORD = INF.NUMORD
                JOIN ITEMCLICAD ICLI ON ICLI.NUMPED = NF.NUMPED AND ICLI.ITEM = INF.ITEMPEDIDO
                JOIN ITEMFATURADO IFAT ON IFAT.PEDIDO = ICLI.NUMPED AND IFAT.ITEM = ICLI.ITEM
                JOIN ITEMCLICOMPLEMENTO ICLICOMP ON ICLICOMP.RITEM = ICLI.ITEM AND ICLICOMP.NUMPED = ICLI.NUMPED
                JOIN PEDICLICAD PC ON NF.NUMPED = PC.NUMPED
                JOIN COMPLNFFAT COMPLNF ON NF.NUMORD = COMPLNF.NUMORD
                JOIN VENDEDOCAD V ON NF.CODVEND = V.CODVEND
                -- CLIENTE É A FILIAL DESTINO DO PEDIDO DE TRANSFERÊNCIA; SENÃO A FILIAL DA NF (VENDA COM TRANSF. FAT. DIRETO)
                JOIN FILIALCAD F ON F.FILIAL = CASE WHEN PC.TPO LIKE '9%' THEN PC.DESTINO ELSE NF.FILIAL END
                JOIN PESSOA_R I ON F.OID = I.OID
                LEFT JOIN TABTRANFAT T ON NF.CODTRAN = T.CODTRAN

                -- JOINS PARA PRODUTOS
                INNER JOIN PRODUTOCAD P ON INF.CODPRO = P.CODPRO
                LEFT JOIN COMPLEMENTOPRODUTO CP ON P.CODPRO = CP.CODPRO
                LEFT JOIN ITEMFILEST IFE ON IFE.CODPRO = INF.CODPRO
                                            AND IFE.FILIAL = CASE WHEN ISNULL(ICLI.FILIALRETIRADA, '') = ''
                                                                THEN ICLI.FILIAL
                                                                ELSE ICLI.FILIALRETIRADA END
                LEFT JOIN TABLOCACAD TAB ON TAB.CLASLOC = IFE.LOCALIZ

                -- JOIN PARA ENDERECO (DA FILIAL DESTINO)
                LEFT JOIN ENDERECO_R EN ON EN.OID = PC.CODENDENT AND EN.RITEM = I.OID
                LEFT JOIN CIDADE_R CI ON EN.RCIDADE = CI.OID
                LEFT JOIN PROVINCIA_R PR ON CI.RPROVINCIA = PR.OID

                -- JOIN PARA TELEFONE FIXO
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = I.OID
                    AND COM.RTIPO IN (
                        SELECT OID
                        FROM CATEGORIA
                        WHERE NOMEINTERNO = 'COMUNICACAO_TELEFONE'
                    )
                    ORDER BY
                        CASE
                            WHEN PC.CODENDENT > 7 AND COM.RENDERECO = PC.CODENDENT
                            THEN 0
                            ELSE 1
                        END,
                        COM.RTIPO ASC,
                        COM.OID ASC
                ) COM_TEL

                -- JOIN PARA CELULAR
                OUTER APPLY (
                    SELECT TOP 1 COM.VALOR
                    FROM COMUNICACAO COM
                    WHERE COM.RITEM = I.OID
                    AND COM.RTIPO IN (
                        SELECT OID
                        FROM CATEGORIA
                        WHERE NOMEINTERNO = 'COMUNICACAO_CELULAR'
                    )
                    ORDER BY
                        CASE
                            WHEN PC.CODENDENT > 7 AND COM.RENDERECO = PC.CODENDENT
                            THEN 0
                            ELSE 1
                        END,
                        COM.RTIPO ASC,
                        COM.OID ASC
                ) COM_CEL

                -- JOIN PARA TIPODOCUMENTO
                OUTER APPLY (
                    SELECT TOP 1 NOME
                    FROM (
                        SELECT T.NOME
                        FROM TIPODEDOCUMENTO_R T
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = T.OID
                        WHERE P.NUMPED = NF.NUMPED
                            AND T.RSUPER <> 10307
                        UNION ALL
                        SELECT A.NOME
                        FROM ADMINISTRADORA_R A
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = A.OID
                        WHERE P.NUMPED = NF.NUMPED
                        UNION ALL
                        SELECT C.NOME
                        FROM CATEGORIA_R C
                        INNER JOIN PREVCLICAD P ON P.TIPODOC = C.OID AND P.OIDCLIENTE = 7
                        WHERE P.NUMPED = NF.NUMPED
                            AND C.RSUPER = 10307
                        UNION ALL
                        SELECT F.NOME
                        FROM FINANCEIRA_R F
                        INNER JOIN PREVCLICAD P ON P.OIDCLIENTE = F.OID
                        WHERE P.NUMPED = NF.NUMPED
                    ) AS DOCS
                ) TP_DOC

                {joinControleLote}
                LEFT JOIN FORMADEPAGAR_R FP ON FP.OID = NF.CONDPAG
                {MontarWhere()}
                AND NF.TPO LIKE '9%'
                AND NF.Atualiz = 1 AND NF.DtCancel IS NULL AND NF.Flagemit = 1
                AND IFat.Cancelado IS NULL
                AND ICli.SitFat = '1'
                AND IFat.Faturado IS NOT NULL";
        }

        /// <summary>
        /// Returns the select item that produces the product code column, matching
        /// case-insensitively. ("CODPRO", "INF", "P") gives "INF.CODPRO AS CODPRO" and
        /// ("codinterno", "INF", "PROD_P") gives "PROD_P.CODINTERNO AS CODINTERNO". The alias must
        /// equal the key _Carregar passes to GetStringValue.
        /// </summary>
        private static string ObterCampoCodigoProduto(string codigoProduto, string aliasItemNota, string aliasProduto)
        {
            if (!string.Equals(codigoProduto, "CODINTERNO", StringComparison.OrdinalIgnoreCase))
            {
                return aliasItemNota + ".CODPRO AS CODPRO";
            }

            return aliasProduto + ".CODINTERNO AS CODINTERNO";
        }

        /// <summary>
        /// Lot joins. They refer to INF and NF, so they only fit queries that define those aliases,
        /// as all three SELECTs here do. Each lot exit row of an item yields its own result row
        /// carrying that exit's lot, gauge, shade and quantity.
        /// </summary>
        private string AdicionarJoinControleLoteTonalidade()
        {
            return $@"
            LEFT JOIN SAIDALOTE SLOTE ON INF.CODPRO = SLOTE.CODPRO AND SLOTE.NUMORD = NF.NUMORD
            LEFT JOIN LOTE ON INF.CODPRO = LOTE.CODPRO AND SLOTE.LOTEINTERNO = LOTE.LOTEINTERNO
            LEFT JOIN ITEM AS BITOLA ON LOTE.BITOLA = BITOLA.OID
            LEFT JOIN ITEM AS TONALIDADE ON LOTE.TONALIDADE = TONALIDADE.OID 
            LEFT JOIN LOCALFISICOLOTE AS LFLOTE ON SLOTE.CODPRO = LFLOTE.CODPRO AND SLOTE.LOTEINTERNO = LFLOTE.LOTEINTERNO
            LEFT JOIN TABLOCACAD TABLOT ON TABLOT.CLASLOC = LFLOTE.CLASLOC";
        }

        /// <summary>
        /// Lot columns in a fixed order. The trailing comma lets the fragment sit in front of the
        /// address columns, and an empty string removes it cleanly when lot control is off.
        /// </summary>
        private string AdicionarCamposControleLoteTonalidade()
        {
            return @"
            LOTE.LOTE, 
            TONALIDADE.NOME AS TONALIDADE,
            BITOLA.NOME AS BITOLA, 
            SLOTE.QUANT AS QUANTLOTE,
            TABLOT.DESCR AS DESCR_LOCALF_LOTE,";
        }

        /// <summary>
        /// Builds the WHERE clause shared by all three SELECTs from the filled filters, using
        /// aliases NF, IFAT, INF, COMPLNF and PC that each query defines. The null-conditional
        /// checks make an uninitialized filter count as empty. With no filters it returns "WHERE
        /// 1=1", so the fixed conditions each caller appends after it can always start with AND.
        /// </summary>
        private string MontarWhere()
        {
            var whereClauses = new List<string>();

            if (this.Filial?.FiltroPreenchido() == true)
                whereClauses.Add(this.Filial.ToSqlWhere("NF.FILIAL"));

            if (this.ListaTransportadoras?.FiltroPreenchido() == true)
                whereClauses.Add(this.ListaTransportadoras.ToSqlWhere("NF.CODTRAN"));

            if (this.NumeroDaCarga?.FiltroPreenchido() == true)
            {
                // With a load number, rows pass when NF.NUMPED is below 8; otherwise the invoice's
                // order and item must match the billed ITEMFATURADO row.
                whereClauses.Add(this.NumeroDaCarga.ToSqlWhere("IFAT.NUMEROLISTA"));
                whereClauses.Add("(NF.NUMPED < 8 OR (NF.NUMPED = IFAT.PEDIDO AND INF.ITEMPEDIDO = IFAT.ITEM))");
            }

            if (this.Placa?.FiltroPreenchido() == true)
                whereClauses.Add(this.Placa.ToSqlWhere("COMPLNF.PLACA"));

            // Start and end bounds go to the same column, so together they form an inclusive range
            // on NF.DTEMIS.
            if (this.EmissaoInicial?.FiltroPreenchido() == true)
                whereClauses.Add(this.EmissaoInicial.ToSqlWhere("NF.DTEMIS"));

            if (this.EmissaoFinal?.FiltroPreenchido() == true)
                whereClauses.Add(this.EmissaoFinal.ToSqlWhere("NF.DTEMIS"));

            if (this.PrevisaoEntregaInicial?.FiltroPreenchido() == true)
                whereClauses.Add(this.PrevisaoEntregaInicial.ToSqlWhere("PC.DTPREVENT"));

            if (this.PrevisaoEntregaFinal?.FiltroPreenchido() == true)
                whereClauses.Add(this.PrevisaoEntregaFinal.ToSqlWhere("PC.DTPREVENT"));

            if (whereClauses.Count == 0)
                return "WHERE 1=1";

            // Example: with branch and plate filled, the result is "WHERE <branch condition>", a
            // newline, then " AND <plate condition>".
            return "WHERE " + string.Join(Environment.NewLine + " AND ", whereClauses);
        }

        // Método para obter documentos por numPed
        private List<ObjDocumentoRecebimentoEntrega> ObterDocumentosPorNumPed(int numPed)
        {
            // Sums, per document name, the order's installments flagged RecDocEntrega = 1 across
            // four name sources, giving the count and total ValPrev of each. Names come from
            // document types, card administrators, financing companies, and categories under
            // RSUPER 10307 when OIDCLIENTE is 7. Plain document types exclude RSUPER 10307. A
            // UNION takes its column names from the first SELECT, so the later branches need no
            // aliases.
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

            // The order number is sent as parameter @numPed instead of being placed into the SQL
            // text.
            var parametros = new List<ParametroSQL>
            {
                new ParametroSQL { Nome = "@numPed", Valor = numPed }
            };

            // Maps each grouped row to one document entry; the keys match the column names set by
            // the first branch of the union.
            return Enterprise.DB.ExecutarSQL.DictAsObject(sql, dbContext, parametros).Select(row => new ObjDocumentoRecebimentoEntrega
            {
                Nome = row["nome"].ToString(),
                Quantidade = Convert.ToInt32(row["Quantidade"]),
                ValorReceber = Convert.ToDecimal(row["ValorReceber"])
            }).ToList();
        }

        // Método para processar documentos e calcular totais
        private (string documentos, decimal total) ProcessarDocumentos(List<ObjDocumentoRecebimentoEntrega> documentos)
        {
            // Formats the document list into one line and returns it together with the sum of all
            // values. An empty list returns an empty string and zero.
            if (!documentos.Any())
                return (string.Empty, 0);

            // Example: two entries give "BOLETO (2) = R$ 150,00 / CARTAO (1) = R$ 50,00 / Total a
            // Receber = R$ 200,00".
            var documentosString = new StringBuilder();
            decimal totalRecebimento = 0;

            // Names longer than 30 characters are cut before trimming, so a long name ends up at
            // 30 characters or fewer.
            foreach (var doc in documentos)
            {
                // Truncar nome em 30 caracteres se necessário
                var nome = doc.Nome.Length > 30 ? doc.Nome.Substring(0, 30).Trim() : doc.Nome.Trim();

                // Formatar a linha do documento
                documentosString.Append($"{nome} ({doc.Quantidade}) = R$ {FormatarValor(doc.ValorReceber)} / ");

                // Somar o total
                totalRecebimento += doc.ValorReceber;
            }

            // Remover o último " / " e adicionar o total
            if (documentosString.Length > 0)
            {
                // Remove os últimos 3 caracteres (" / ")
                documentosString.Length -= 3;
                
                // Adiciona o total final
                documentosString.Append($" / Total a Receber = R$ {FormatarValor(totalRecebimento)}");
            }

            // The text already ends with the total, so callers that only print the string still
            // show it.
            return (documentosString.ToString(), totalRecebimento);
        }

        // Método para formatar valores monetários
        private string FormatarValor(decimal valor)
        {
            // Uses the Brazilian format regardless of the server culture: 1234.5 becomes
            // "1.234,50", with a dot for thousands and a comma for decimals.
            return valor.ToString("N2", new CultureInfo("pt-BR"));
        }

        // Helpers para extrair valores do Dictionary com o tratamento de DBNull
        private string GetStringValue(IDictionary<string, object> row, string column)
        {
            // A missing key and DBNull both give an empty string, so optional columns such as the
            // lot fields can be read even when the query did not select them.
            if (!row.ContainsKey(column) || row[column] == DBNull.Value)
                return string.Empty;

            var value = row[column]?.ToString()?.Trim() ?? string.Empty;
            // After trimming, a lone hyphen is treated as no value and returned as empty.
            if (value == "-" || value == " - ")
                return string.Empty;

            return value;
        }

        private decimal GetDecimalValue(Dictionary<string, object> row, string key)
        {
            // A missing key or a null value gives 0; any other value goes through
            // Convert.ToDecimal.
            if (!row.ContainsKey(key) || row[key] == null)
                return 0;

            return Convert.ToDecimal(row[key]);
        }

        private int GetIntValue(Dictionary<string, object> row, string key)
        {
            // A missing key or null gives 0. Convert.ToInt32 rounds a fractional value to the
            // nearest even integer, so 2.5 gives 2 and 3.5 gives 4.
            if (!row.ContainsKey(key) || row[key] == null)
                return 0;

            return Convert.ToInt32(row[key]);
        }

        private DateTime? GetDateTimeValue(Dictionary<string, object> row, string key)
        {
            // A missing key or null gives null instead of a default date, so the report can show
            // an empty emission date.
            if (!row.ContainsKey(key) || row[key] == null)
                return null;

            return Convert.ToDateTime(row[key]);
        }

        /// <summary>
        /// Reads the company-level CONTROLE_LOTE_TONALIDADE parameter for the given company; a null
        /// result at any level counts as false.
        /// </summary>
        private static bool _ParamControleLoteTonalidade(int oidEmpresaUsuario, EnterpriseDBContext dbContext)
        {
            string nome = Enterprise.Utils.Parametros.SistemaVendas.Empresa.CONTROLE_LOTE_TONALIDADE;
            int oidItem = oidEmpresaUsuario;

            var obterParamEntrada = new ObterParametroInput() { NomeInterno = nome, OidItem = oidItem };

            var parametroControleLoteTonalidade = new ObterParametros().Executar(obterParamEntrada, dbContext, true);

            // Only the exact value "S" enables lot control.
            return parametroControleLoteTonalidade?.Resultado?.Valor == "S";
        }

        /// <summary>
        /// Reads EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA for the branch being reported. "S" means
        /// _Carregar leaves out SelecionarTransferenciasNaoEmitirPedidoTrans.
        /// </summary>
        private bool _ParamEmitirUmaNfPorPedidoTransferencia()
        {
            // A filled branch filter is looked up by branch code; otherwise the session's
            // OidFilial is used, so the report's branch filter decides over the logged-in branch.
            var input = this.Filial.FiltroPreenchido() ? 
                                        new ObterParametroInput { NomeInterno = "EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA", CodigoFilial = Filial.Valor } : 
                                        new ObterParametroInput { NomeInterno = "EMITIR_UMA_NF_POR_PEDIDO_TRANSFERENCIA", OidItem = ParametrosImutaveis.OidFilial };

            var result = new ObterParametros().Executar(input, dbContext, true);

            return result?.Resultado?.Valor == "S";
        }

        /// <summary>
        /// Reads the company's stock-movement key parameter; _Carregar only checks it for "R".
        /// </summary>
        private string ObterParametroChaveDeMovimentacaoDoEstoque(EnterpriseDBContext dbContext)
        {
            var obterParamEntrada = new ObterParametroInput
            {
                NomeInterno = Enterprise.Utils.Parametros.ControleDeEstoque.Empresa.CHAVE_MOVIMENTACAO_ESTOQUE,
                OidItem = ParametrosImutaveis.OidEmpresa,
            };

            var resultado = new ObterParametros().Executar(obterParamEntrada, dbContext, true);

            // Any missing level of the result gives an empty string, which _Carregar treats like
            // any value other than "R" and so selects CODPRO.
            if (resultado == null || resultado.Resultado == null || resultado.Resultado.Valor == null)
                return string.Empty;

            return resultado.Resultado.Valor;
        }

        // DTO para query consolidada
        private class ObjDocumentoRecebimentoEntrega
        {
            /// <summary>
            /// One entry per document name for an order: the name, how many installments it has and
            /// their summed value.
            /// </summary>
            public string Nome { get; set; }
            public int Quantidade { get; set; }
            public decimal ValorReceber { get; set; }
        }

        // DTO para retorno
        public sealed class ObjetoFinalMapaCarga
        {
            /// <summary>
            /// Per-row output of the report; _Carregar fills it from one SQL row plus the later
            /// document summary.
            /// </summary>
            internal bool SelecionarTransferencias { get; set; }
            public string Filial { get; set; }
            /// <summary>
            /// Carga is IFAT.NUMEROLISTA; a null value becomes 0 through GetIntValue.
            /// </summary>
            public int Carga { get; set; }
            public string Transportadora { get; set; }
            public string Placa { get; set; }
            /// <summary>
            /// For sales rows this is the client name from CLIENTECAD. For transfer rows it is the
            /// RAZAOSOCIAL of the branch chosen by each transfer query's FILIALCAD join.
            /// </summary>
            public string Cliente { get; set; }
            public string RazaoSocial { get; set; }
            public int OrdemEntrega { get; set; }
            public string NotaFiscalNumero { get; set; }
            public string NotaFiscalSerie { get; set; }
            /// <summary>
            /// Holds 12 zero-padded digits of the note number plus 3 characters of series, or null
            /// when the note number is blank.
            /// </summary>
            public string CodigoBarrasConfirmacaoEntrega { get; set; }
            public DateTime? Emissao { get; set; }
            public decimal ValorNF { get; set; }
            public string Vendedor { get; set; }
            /// <summary>
            /// Orcamento is the invoice's NUMPED; it is the grouping key used to attach the
            /// delivery document summary.
            /// </summary>
            public int Orcamento { get; set; }
            /// <summary>
            /// PesoTotal is the weight of the whole invoice, so every item row of the same invoice
            /// carries the same value.
            /// </summary>
            public decimal PesoTotal { get; set; }
            /// <summary>
            /// Holds either CODPRO or CODINTERNO, depending on the company's stock-movement key
            /// parameter.
            /// </summary>
            public string CodigoProduto { get; set; }
            public decimal Quantidade { get; set; }
            public string Unidade { get; set; }
            public string DescricaoProduto { get; set; }
            /// <summary>
            /// Volume is the quantity divided by the minimum sale unit, rounded to 2 places, or 0
            /// when no minimum is set.
            /// </summary>
            public decimal Volume { get; set; }
            public decimal PrecoUnit { get; set; }
            public decimal PrecoTotal { get; set; }
            public decimal Descontos { get; set; }
            public string ObservacaoItem { get; set; }
            public string DescricaoLocalFisico { get; set; }
            public string Lote { get; set; }
            public string Bitola { get; set; }
            public string Tonalidade { get; set; }
            /// <summary>
            /// QuantidadeLote is 0 when lot control is off, because the column is then absent from
            /// the row.
            /// </summary>
            public decimal QuantidadeLote { get; set; }
            public string Endereco { get; set; }
            public string Numero { get; set; }
            public string Complemento { get; set; }
            public string Bairro { get; set; }
            public string Cidade { get; set; }
            public string Estado { get; set; }
            public string Referencia { get; set; }
            public string Telefone { get; set; }
            public string Celular { get; set; }
            public string ObservacaoOrcamento { get; set; }
            public string ObservacaoNF { get; set; }
            public string CondicaoPagamento { get; set; }
            public string TipoDocumento { get; set; }
            /// <summary>
            /// Vencimentos holds the order's installment dates as dd/mm/yyyy separated by single
            /// spaces, or an empty string when there are none.
            /// </summary>
            public string Vencimentos { get; set; }
            /// <summary>
            /// DocumentosRecebimentoEntrega starts empty and is filled only for rows whose order
            /// number is above 7 when the alert flag is "S".
            /// </summary>
            public string DocumentosRecebimentoEntrega { get; set; }
            public string TransportadoraAnterior { get; set; }
            public bool MudouTransportadora { get; set; }
        }
    }
}
