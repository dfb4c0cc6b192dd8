/*
 * Lists imported invoice XML documents in the branches the current user may access: unresolved
 * pendencies, unresolved import errors, and confirmed entry and exit invoices. The list comes back
 * whole or one page at a time. Both public entry points run the same validation pipeline and then
 * a query step. _MontarSelect builds one combined SQL statement from up to four parts that share a
 * column layout, and _BuscarLista wraps it for paging and pendency details, runs it and folds the
 * rows into output objects. Pendency detail rows arrive as repeats of their parent row, so the SQL
 * ordering is what keeps their grouping correct.
 */
using Enterprise.DB;
using Enterprise.DB.Utils;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
	/// <summary>
	/// Query use case. It holds only the authorization service, so one instance can serve many
	/// calls; each call gets its input and database context as arguments.
	/// </summary>
	public class ListarDocumentosImportacaoXml
	{
        /// <summary>
        /// Supplies the branch access check used in validation and the list of authorized branch
        /// codes that filters every part of the query.
        /// </summary>
        private IAutorizacaoUsuarioServices _autorizacaoUsuario;
        public ListarDocumentosImportacaoXml(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            this._autorizacaoUsuario = autorizacaoUsuarioServices;
        }

        /// <summary>
        /// Returns every matching document without paging. ExecutarParaObterResultadoOperacao runs
        /// _ExecutarValidacoes first and then _BuscarNoBanco.
        /// </summary>
        public ResultadoOperacao<List<ListarDocumentosImportacaoXmlOutput>> Executar(ListarDocumentosImportacaoXmlInput input, EnterpriseDBContext dbContext)
		{
			return ExecutarParaObterResultadoOperacao.Executar(input, (_) => _ExecutarValidacoes(input, dbContext), (_) => _BuscarNoBanco(input, dbContext));
		}

		/// <summary>
		/// Paged variant. It uses the same validations, but _BuscarNoBancoPaginado also fills page
		/// and row totals.
		/// </summary>
		public ResultadoOperacao<PagedResult<ListarDocumentosImportacaoXmlOutput>> ExecutarPaginado(ListarDocumentosImportacaoXmlInput input, EnterpriseDBContext dbContext)
		{
			return ExecutarParaObterResultadoOperacao.Executar(input, (_) => _ExecutarValidacoes(input, dbContext), (_) => _BuscarNoBancoPaginado(input, dbContext));
		}

        /// <summary>
        /// Mutable holder that _BuscarLista fills from the first row it reads. It is passed only on
        /// the paged path, and a null holder is what tells _BuscarLista to build an unpaged query.
        /// </summary>
        private record ContadorPaginacao
        {
            public int PageCount { get; set; }
            public int RowsCount { get; set; }
        }

        #region Validações

        /// <summary>
        /// Builds the pipeline with true as its seed value. The first rule rejects a missing input.
        /// The period rules use null-conditional access, so they still evaluate when input is null.
        /// The last rule checks access to the requested branch.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ListarDocumentosImportacaoXmlInput input, EnterpriseDBContext dbContext)
		{
			return new PipelineValidacoes<bool>(true)
				.Adicionar((_) => input != null, "Input não foi informado.")
                .Adicionar((_) => Validadores.ValidarPeriodo(input?.DataImportacaoInicial, input?.DataImportacaoFinal, apenasData: false), "Data Importação Inicial não pode ser maior que Data Importação Final.")
                .Adicionar((_) => Validadores.ValidarPeriodo(input?.DataEmissaoInicial, input?.DataEmissaoFinal, apenasData: false), "Emissão Inicial não pode ser maior que Emissão Final.")
				.Adicionar((p) => Validadores.ValidarOIDs(input.EmitenteOid), "EmitenteOid possui OID inválido.")
                .Adicionar((p) => Validadores.ValidarOIDs(input.TpOOid), "TpOOid possui OID inválido.")
                .Adicionar((_) => _autorizacaoUsuario.ValidarUsuarioAcessoFiliaisEmpresaCorrentePipeline(input?.CodigoFilial, dbContext:null))
				.Executar();
		}

        #endregion Validações

        #region Buscar no banco

        /// <summary>
        /// Unpaged path. It builds the SELECT without the DataHoraConsulta cutoff and reads every
        /// row into the result list.
        /// </summary>
        private List<ListarDocumentosImportacaoXmlOutput> _BuscarNoBanco(ListarDocumentosImportacaoXmlInput input, EnterpriseDBContext dbContext)
        {
            var sqlCapa = _MontarSelect(input, false);

            var output = _BuscarLista(sqlCapa, dbContext, input.MostrarDetalhesDasPendencias);
            return output;
        }


        private PagedResult<ListarDocumentosImportacaoXmlOutput> _BuscarNoBancoPaginado(ListarDocumentosImportacaoXmlInput input, EnterpriseDBContext dbContext)
        {
            // Missing paging values default to page 1 with 100 rows per page. These same values
            // are echoed back in the PagedResult.
            int numeroPagina = input.NumeroPagina.HasValue ? input.NumeroPagina.Value : 1;
            int tamanhoPagina = input.TamanhoPagina.HasValue ? input.TamanhoPagina.Value : 100;

            var sqlCapa = _MontarSelect(input, true);

            var paginacao = new ContadorPaginacao();
            // The paginacao object is filled inside _BuscarLista while it reads, so its totals are
            // only ready after that call returns.
            var output = _BuscarLista(sqlCapa, dbContext, input.MostrarDetalhesDasPendencias, paginacao, numeroPagina, tamanhoPagina);

            return new PagedResult<ListarDocumentosImportacaoXmlOutput>()
            {
                ActualPage = numeroPagina,
                PageSize = tamanhoPagina,
                RowsCount = paginacao.RowsCount,
                PageCount = paginacao.PageCount,
                Entities = output
            };
        }


        /// <summary>
        /// Wraps the combined SELECT in one of four forms, chosen by whether details are wanted and
        /// whether a paging holder is given. It then runs the query and turns the ordered rows into
        /// output objects. Each pendency becomes one output, with its unresolved details appended
        /// from the rows that follow it. Each error gets its message attached. Each confirmed
        /// invoice becomes one output.
        /// </summary>
        private List<ListarDocumentosImportacaoXmlOutput> _BuscarLista(SqlTextBuilder sqlCapa, EnterpriseDBContext dbContext, bool comDetalhes, ContadorPaginacao paginacao = null, int numeroPagina = 0, int tamanhoPagina = 0)
        {
            // Splits the text at the first "ORDER BY", which _MontarSelect appends as the last
            // clause. The part before it can then be used as a derived table, and the ordering is
            // re-applied outside it.
            string sqlCapaString = sqlCapa.Texto.Substring(0, sqlCapa.Texto.IndexOf("ORDER BY"));
            string sqlOrderString = sqlCapa.Texto.Substring(sqlCapa.Texto.IndexOf("ORDER BY"));

            var sqlFinal = new SqlTextBuilder();

            if (comDetalhes)
            {
                if (paginacao != null)
                {
                    // For the paged detail query, the page is taken first and the details are
                    // joined onto it. That way a pendency's detail rows never push other documents
                    // off the page.
                    var sqlDetalhes = new SqlQueryBuilder();
                    sqlDetalhes.AddSelect("SELECT P.*, PD.ID IdImportacaoXmlNfPendenciaDetalhe, PD.TipoPendencia, PD.Mensagem, PD.Informacao, PD.DadosInternos, PD.NumeroItem", false);
                    // Reads the page from DadosPaginados and orders by P._Linha. This query
                    // therefore depends on the paginated query exposing that source and a _Linha
                    // column.
                    sqlDetalhes.AddFrom("FROM DadosPaginados P", false);
                    // The join applies only to pendency rows and only to unresolved details. Every
                    // other row keeps exactly one row, with null detail columns.
                    sqlDetalhes.AddFrom(" LEFT JOIN ImportacaoXmlNfPendenciaDetalhe PD (NOLOCK) ON P.Tipo = 'Pendência' AND PD.IdImportacaoXmlNfPendencia = P.IdPendErro AND PD.ResolvidoEm IS NULL ", false);
                    // Ordering by PD.ID after the page row keeps all details of one pendency
                    // consecutive. The reader's grouping relies on that.
                    sqlDetalhes.AddOrderBy("ORDER BY P._Linha, PD.ID", false);

                    sqlFinal.Adicionar(SqlHelper.MontarQueryPaginada($"SELECT V1.* FROM ({sqlCapaString}) V1 {sqlOrderString}", numeroPagina, tamanhoPagina, sqlDetalhes));
                }
                else
                {
                    var sqlDetalhes = new SqlQueryBuilder();
                    sqlDetalhes.AddSelect("SELECT V.*, PD.ID IdImportacaoXmlNfPendenciaDetalhe, PD.TipoPendencia, PD.Mensagem, PD.Informacao, PD.DadosInternos, PD.NumeroItem", false);
                    // Without paging, the whole combined result becomes the derived table V, and
                    // the original ORDER BY is reused with PD.ID added as a tiebreak.
                    sqlDetalhes.AddFrom($"FROM ({sqlCapaString}) V", false);
                    sqlDetalhes.AddFrom(" LEFT JOIN ImportacaoXmlNfPendenciaDetalhe PD (NOLOCK) ON V.Tipo = 'Pendência' AND PD.IdImportacaoXmlNfPendencia = V.IdPendErro AND PD.ResolvidoEm IS NULL ", false);
                    sqlDetalhes.AddOrderBy($"{sqlOrderString}, PD.ID", false);

                    sqlFinal.Adicionar(sqlDetalhes.Texto);
                }
            }
            else
            {
                if (paginacao != null)
                {
                    // Paging without details. No detail query is passed, so each page row is one
                    // document.
                    sqlFinal.Adicionar(SqlHelper.MontarQueryPaginada($"SELECT V1.* FROM ({sqlCapaString}) V1 {sqlOrderString}", numeroPagina, tamanhoPagina, null));
                }
                else
                {
                    // Unpaged and without details, the text from _MontarSelect runs unchanged,
                    // including its own ORDER BY.
                    sqlFinal.Adicionar(sqlCapa.Texto);
                }
            }

            // Copies the parameters, such as @DataHoraConsulta, from the builder the text came
            // from. The newly built statement still references them.
            sqlFinal.ImportarParametros(sqlCapa);

            var output = new List<ListarDocumentosImportacaoXmlOutput>();
            // Key of the last output row added: idPendErro concatenated with tipo, for example 42
            // and "Pendência" give "42Pendência". It stays empty only until the first row is
            // added, which also marks the first row read.
            string tipoIdPendErroChaveAcesso = "";

            using (var dataReader = sqlFinal.BuscarDadosDataReaderMU(dbContext, false))
            {
                while (dataReader.Read())
                {
                    // Paging totals are read once, from the first row. This assumes the paginated
                    // query repeats _TotalPaginas and _TotalRegistros on every row.
                    if (tipoIdPendErroChaveAcesso == "" && paginacao != null)
                    {
                        paginacao.PageCount = dataReader.GetValue<double>("_TotalPaginas").ToInt32();
                        paginacao.RowsCount = dataReader.GetValue<int>("_TotalRegistros");
                    }

                    var tipo = dataReader.GetString("Tipo");
                    var idPendErro = dataReader.GetValue<int>("IdPendErro");

                    // A new output is created unless this row is another detail row of the
                    // pendency just added. Non-pendency rows are always added, even though every
                    // confirmed row shares the key "0Confirmado".
                    if (idPendErro + tipo != tipoIdPendErroChaveAcesso || tipo != "Pendência")
                    {
                        var modeloNF = dataReader.GetString("ModeloNF");
                        var finalidade = dataReader.GetString("Finalidade");

                        // The Servico column is 1 only on confirmed entry invoices whose service
                        // value is positive. Such a row is labelled NFS-e unless it is a model 55
                        // debit or credit note.
                        var modeloNota = ObterModeloNota(modeloNF, finalidade, dataReader.GetValue<int>("Servico") == 1);

                        output.Add(new ListarDocumentosImportacaoXmlOutput()
                        {
                            Tipo = tipo,
                            Id = idPendErro,
                            DataImportacao = dataReader.GetValue<DateTime>("DataImportacao"),
                            TipoNota = dataReader.GetString("TipoNota"),
                            Finalidade = finalidade,
                            NumeroNota = dataReader.GetString("NumeroNota"),
                            Serie = dataReader.GetString("Serie"),
                            CodigoFilial = dataReader.GetString("CodigoFilial"),
                            ModeloNF = modeloNF,
                            ModeloNota = modeloNota,
                            DataEmissao = dataReader.GetValue<DateTime>("DataEmissao"),
                            DataChegada = dataReader.GetValue<DateTime>("DataChegada"),
                            ChaveAcesso = dataReader.GetString("ChaveAcesso"),
                            TextoXml = dataReader.GetString("TextoXml"),
                            Valor = dataReader.GetValue<decimal>("Valor"),
                            TpOOid = dataReader.GetValue<int>("TpOOid"),
                            TpO = dataReader.GetString("TpO"),
                            EmitenteOid = dataReader.GetValue<int>("EmitenteOid"),
                            Emitente = dataReader.GetString("Emitente"),
                            NumeroOrdem = dataReader.GetValue<int>("NumeroOrdem"),
                            Detalhes = tipo == "Pendência" && comDetalhes ? new List<PendenciasImportacaoXmlDetalheOutput>() : null
                        });

                        // Remembers this row's key, so the following detail rows of the same
                        // pendency are merged into this output instead of creating new ones.
                        tipoIdPendErroChaveAcesso = idPendErro + tipo;
                    }

                    // The && short-circuit keeps the detail column from being read when
                    // comDetalhes is false, because that column is absent from those queries.
                    // Detail rows attach to output.Last(), the pendency they were ordered under,
                    // whose Detalhes list was created above.
                    if (comDetalhes && dataReader.GetValue<int>("IdImportacaoXmlNfPendenciaDetalhe") > 0)
                    {
                        output.Last().Detalhes.Add(new PendenciasImportacaoXmlDetalheOutput()
                        {
                            Id = dataReader.GetValue<int>("IdImportacaoXmlNfPendenciaDetalhe"),
                            TipoPendencia = dataReader.GetString("TipoPendencia"),
                            Mensagem = dataReader.GetString("Mensagem"),
                            Informacao = dataReader.GetString("Informacao"),
                            DadosInternos = dataReader.GetString("DadosInternos"),
                            NumeroItem = dataReader.GetValue<int>("NumeroItem")
                        });
                    }
                    else if (tipo == "Erro")
                    {
                        // The error message and details ride on the same row as the error itself.
                        // This attaches them to the output added for that row in this iteration.
                        output.Last().Erro = new ErroImportacaoXmlOutput()
                        {
                            Mensagem = dataReader.GetString("MensagemErro"),
                            Detalhes = dataReader.GetString("DetalhesErro")
                        };
                    }

                }
            }

            return output;
        }

        /// <summary>
        /// Builds one SELECT per source. All parts use the same column names in the same order so
        /// they can be combined into one row set. The pendency part is always included. The error
        /// part is skipped when an order number is filtered. Each confirmed-invoice part is skipped
        /// when Id is filtered or when TipoNota names the other direction.
        /// </summary>
        private SqlTextBuilder _MontarSelect(ListarDocumentosImportacaoXmlInput input, bool paginado)
        {
            //Obtem as filiais autorizadas das permissões do usuário e passa para os SELECTs a serem montados na próxima linha.
            var filiaisAutorizadas = _autorizacaoUsuario.ObterCodigosFiliaisAutorizadasNaEmpresa(input?.CodigoFilial);

            var listSqlQuery = new List<SqlQueryBuilder>();

            // Fixed four passes, one per source. The i value only picks which branch builds the
            // part, and a pass whose condition fails adds nothing.
            for (int i = 1; i <= 4; i++)
            {
                var sqlQuery = new SqlQueryBuilder();

                if (i == 1)
                {
                    // Pendency part. Its rows keep their own Id as IdPendErro, use the emission
                    // date as arrival date, carry the XML text, and leave the error columns empty.
                    sqlQuery.AddSelect("SELECT 'Pendência' Tipo, P.Id IdPendErro, P.DataImportacao, P.TipoNota, P.Finalidade, P.NumNota NumeroNota, P.Serie, P.Filial CodigoFilial, P.ModeloNF,  ", false);
                    sqlQuery.AddSelect("P.DataEmissao, P.DataEmissao DataChegada, P.Valor, P.NumOrd NumeroOrdem, P.ChaveAcesso, P.OIDTpO TpOOid, P.OIDEmitente EmitenteOid, P.TextoXml, ", false);
                    sqlQuery.AddSelect("(TPO.HierarquiaMascara + ' - ' + TPO.Nome) TpO, PES.Nome Emitente, '' MensagemErro, '' DetalhesErro, 0 Servico ", false);


                    sqlQuery.AddFrom("FROM ImportacaoXmlNfPendencia P (NOLOCK) ", false);
                    // Left joins, so a pendency still appears when its operation type or issuer
                    // cannot be matched; TpO and Emitente are then null.
                    sqlQuery.AddFrom(" LEFT JOIN TPO_R TPO (NOLOCK) ON TPO.OID = P.OIDTpO AND TPO.OID > 7 ", false);
                    sqlQuery.AddFrom(" LEFT JOIN PESSOA_R PES (NOLOCK) ON PES.OID = P.OIDEmitente AND PES.OID > 7 ", false);

                    // Only pendencies not yet resolved are listed. This matches the ResolvidoEm IS
                    // NULL rule applied to their details.
                    sqlQuery.AddWhere("WHERE P.ResolvidoEm IS NULL", false);

                    sqlQuery.AddWhereCondicaoID("P.Id", input.Id, false);
                    sqlQuery.AddWhereCondicaoPeriodo("P.DataImportacao", input.DataImportacaoInicial, input.DataImportacaoFinal);
                    sqlQuery.AddWhereCondicaoPeriodo("P.DataEmissao", input.DataEmissaoInicial, input.DataEmissaoFinal);
                    sqlQuery.AddWhereCondicao("P.TipoNota", input.TipoNota);
                    sqlQuery.AddWhereCondicao("P.Finalidade", input.Finalidade);
                    sqlQuery.AddWhereCondicao("P.NumNota", input.NumeroNota);
                    sqlQuery.AddWhereCondicao("P.Serie", input.Serie);
                    // Limits rows to the authorized branches, but still lets rows with an empty
                    // branch through.
                    sqlQuery.AddWhere($"AND ({SqlHelper.ToSqlWhereIn("P.Filial", filiaisAutorizadas)} OR P.Filial = '')", false);
                    sqlQuery.AddWhereCondicao("P.ModeloNF", input.ModeloNF);
                    sqlQuery.AddWhereCondicao("P.ChaveAcesso", input.ChaveAcesso);
                    sqlQuery.AddWhereCondicaoIn("P.OIDEmitente", input.EmitenteOid);
                    sqlQuery.AddWhereCondicaoIn("P.OIDTpO", input.TpOOid);
                    sqlQuery.AddWhereCondicaoID("P.NumOrd", input.NumeroOrdem);

                    // In paged mode, DataHoraConsulta caps rows to those imported up to that
                    // moment. New imports therefore do not shift rows between page requests. The
                    // parameter is declared only here; parts 2 to 4 reuse @DataHoraConsulta and
                    // rely on this part always being built.
                    if (paginado && input.DataHoraConsulta.PossuiValor())
                    {
                        sqlQuery.ParametrosSql.Add("@DataHoraConsulta", input.DataHoraConsulta);
                        sqlQuery.AddWhere("AND P.DataImportacao <= @DataHoraConsulta", false);
                    }

                    listSqlQuery.Add(sqlQuery);
                }
                else if (i == 2 && input.NumeroOrdem == 0)
                {
                    // Error part. IdPendErro is the error Id, the processing date stands in for
                    // the import date, NumeroOrdem is fixed at 0, and TextoXml is null.
                    sqlQuery.AddSelect("SELECT 'Erro' Tipo, E.Id IdPendErro, E.DataProcessamento DataImportacao, E.TipoNota, E.Finalidade, E.NumNota NumeroNota, E.Serie, E.Filial CodigoFilial, E.ModeloNF,  ", false);
                    sqlQuery.AddSelect("E.DataEmissao, E.DataEmissao DataChegada, E.Valor, 0 NumeroOrdem, E.ChaveAcesso, E.OIDTpO TpOOid, E.OIDEmitente EmitenteOid, NULL TextoXml, ", false);
                    sqlQuery.AddSelect("(TPO.HierarquiaMascara + ' - ' + TPO.Nome) TpO, PES.Nome Emitente, E.Mensagem MensagemErro, E.Detalhes DetalhesErro, 0 Servico ", false);

                    // The same left joins to operation type and person as the pendency part, with
                    // the same OID bound.
                    sqlQuery.AddFrom("FROM ImportacaoXmlNfErro E (NOLOCK) ", false);
                    sqlQuery.AddFrom(" LEFT JOIN TPO_R TPO (NOLOCK) ON TPO.OID = E.OIDTpO AND TPO.OID > 7 ", false);
                    sqlQuery.AddFrom(" LEFT JOIN PESSOA_R PES (NOLOCK) ON PES.OID = E.OIDEmitente AND PES.OID > 7 ", false);

                    // Unresolved errors only. The Id, period, branch and other filters mirror the
                    // pendency part, except for the order number, which errors lack.
                    sqlQuery.AddWhere("WHERE E.Resolvido = 0", false);

                    sqlQuery.AddWhereCondicaoID("E.Id", input.Id, false);
                    sqlQuery.AddWhereCondicaoPeriodo("E.DataProcessamento", input.DataImportacaoInicial, input.DataImportacaoFinal);
                    sqlQuery.AddWhereCondicaoPeriodo("E.DataEmissao", input.DataEmissaoInicial, input.DataEmissaoFinal);
                    sqlQuery.AddWhereCondicao("E.TipoNota", input.TipoNota);
                    sqlQuery.AddWhereCondicao("E.Finalidade", input.Finalidade);
                    sqlQuery.AddWhereCondicao("E.NumNota", input.NumeroNota);
                    sqlQuery.AddWhereCondicao("E.Serie", input.Serie);
                    sqlQuery.AddWhere($"AND ({SqlHelper.ToSqlWhereIn("E.Filial", filiaisAutorizadas)} OR E.Filial = '')", false);
                    sqlQuery.AddWhereCondicao("E.ModeloNF", input.ModeloNF);
                    sqlQuery.AddWhereCondicao("E.ChaveAcesso", input.ChaveAcesso);
                    sqlQuery.AddWhereCondicaoIn("E.OIDEmitente", input.EmitenteOid);
                    sqlQuery.AddWhereCondicaoIn("E.OIDTpO", input.TpOOid);

                    if (paginado && input.DataHoraConsulta.PossuiValor())
                    {
                        // Same cutoff as the pendency part, applied to the processing date. It
                        // reuses the parameter declared there.
                        sqlQuery.AddWhere($"AND E.DataProcessamento <= @DataHoraConsulta", false);
                    }

                    listSqlQuery.Add(sqlQuery);
                }
                else if (i == 3
                    && (input.TipoNota == "E"
                        || String.IsNullOrWhiteSpace(input.TipoNota))
                    && input.Id == 0)
                {
                    // Confirmed entry invoices. Tipo is 'Confirmado', IdPendErro is 0, TipoNota is
                    // fixed to 'E', and the import date comes from the complement's creation date.
                    // Finalidade is cast to text to match the other parts and the string
                    // comparisons in ObterModeloNota.
                    sqlQuery.AddSelect("SELECT 'Confirmado' Tipo, 0 IdPendErro, CNF.DtCriacao DataImportacao, 'E' TipoNota, CAST(CNF.FinNFe AS VARCHAR) Finalidade, NF.NumNota NumeroNota, NF.Serie, NF.Filial CodigoFilial, NF.ModeloNF, ", false);
                    sqlQuery.AddSelect("NF.DtEmis DataEmissao, NF.DtCheg DataChegada, NF.ValContab Valor, NF.NumOrd NumeroOrdem, CNF.ChaveDeAcessoNFe ChaveAcesso, TPO.OID TpOOid, NF.CodFor EmitenteOid, NULL TextoXml, ", false);
                    // Servico becomes 1 when the complement's service value is positive. It is the
                    // only part that can set this flag.
                    sqlQuery.AddSelect("(TPO.HierarquiaMascara + ' - ' + TPO.Nome) TpO, PES.Nome Emitente, '' MensagemErro, '' DetalhesErro, (CASE WHEN CNF.ValServico > 0 THEN 1 ELSE 0 END) Servico ", false);

                    // Inner joins, so an invoice without a complement, a matching operation type
                    // or a supplier person row is left out entirely.
                    sqlQuery.AddFrom("FROM NFENTRACAD NF (NOLOCK) ", false);
                    sqlQuery.AddFrom(" JOIN COMPLEMENTONFENTRA CNF (NOLOCK) ON CNF.NumOrd = NF.NumOrd ", false);
                    sqlQuery.AddFrom(" JOIN TPO_R TPO (NOLOCK) ON TPO.HierarquiaNumero = NF.TpO ", false);
                    sqlQuery.AddFrom(" JOIN PESSOA_R PES (NOLOCK) ON PES.OID = NF.CodFor ", false);

                    // Only invoices whose complement has FlagCriacao 3 and whose header has
                    // Atualiz 1 are listed.
                    sqlQuery.AddWhere("WHERE CNF.FlagCriacao = 3 ", false);
                    sqlQuery.AddWhere("AND NF.Atualiz = 1 ", false);
                    sqlQuery.AddWhereCondicaoPeriodo("CNF.DtCriacao", input.DataImportacaoInicial, input.DataImportacaoFinal);
                    sqlQuery.AddWhereCondicaoPeriodo("NF.DtEmis", input.DataEmissaoInicial, input.DataEmissaoFinal);
                    sqlQuery.AddWhereCondicao("CNF.FinNFe", input.Finalidade);
                    sqlQuery.AddWhereCondicao("NF.NumNota", input.NumeroNota);
                    sqlQuery.AddWhereCondicao("NF.Serie", input.Serie);
                    // Unlike pendencies and errors, confirmed invoices get no exception for an
                    // empty branch.
                    sqlQuery.AddWhereCondicaoIn("NF.Filial", filiaisAutorizadas);
                    sqlQuery.AddWhereCondicao("NF.ModeloNF", input.ModeloNF);
                    sqlQuery.AddWhereCondicao("CNF.ChaveDeAcessoNFe", input.ChaveAcesso);
                    sqlQuery.AddWhereCondicaoIn("NF.CodFor", input.EmitenteOid);
                    sqlQuery.AddWhereCondicaoIn("TPO.OID", input.TpOOid);
                    sqlQuery.AddWhereCondicaoID("NF.NumOrd", input.NumeroOrdem);

                    // Cutoff on the complement's creation date, using the same shared parameter.
                    if (paginado && input.DataHoraConsulta.PossuiValor())
                    {
                        sqlQuery.AddWhere($"AND CNF.DtCriacao <= @DataHoraConsulta", false);
                    }

                    listSqlQuery.Add(sqlQuery);
                }
                else if (i == 4
                    && (input.TipoNota == "S"
                        || String.IsNullOrWhiteSpace(input.TipoNota))
                    && input.Id == 0)
                {
                    // Confirmed exit invoices. TipoNota is fixed to 'S', and the customer code
                    // fills EmitenteOid so the issuer filter and columns stay aligned with the
                    // other parts.
                    sqlQuery.AddSelect("SELECT 'Confirmado' Tipo, 0 IdPendErro, CNF.DtCriacao DataImportacao, 'S' TipoNota, CAST(CNF.FinNFe AS VARCHAR) Finalidade, NF.NumNota NumeroNota, NF.Serie, NF.Filial CodigoFilial, NF.ModeloNF, ", false);
                    // Exit invoices have no separate arrival date, so DtEmis fills both
                    // DataEmissao and DataChegada.
                    sqlQuery.AddSelect("NF.DtEmis DataEmissao, NF.DtEmis DataChegada, NF.ValContab Valor, NF.NumOrd NumeroOrdem, CNF.ChaveDeAcessoNFe ChaveAcesso, TPO.OID TpOOid, NF.CodClie EmitenteOid, NULL TextoXml, ", false);
                    sqlQuery.AddSelect("(TPO.HierarquiaMascara + ' - ' + TPO.Nome) TpO, PES.Nome Emitente, '' MensagemErro, '' DetalhesErro, 0 Servico ", false);

                    sqlQuery.AddFrom("FROM NFSAIDACAD NF (NOLOCK) ", false);
                    sqlQuery.AddFrom(" JOIN COMPLEMENTONFSAIDA CNF (NOLOCK) ON CNF.NumOrd = NF.NumOrd ", false);
                    sqlQuery.AddFrom(" JOIN TPO_R TPO (NOLOCK) ON TPO.HierarquiaNumero = NF.TpO ", false);
                    sqlQuery.AddFrom(" JOIN PESSOA_R PES (NOLOCK) ON PES.OID = NF.CodClie ", false);

                    sqlQuery.AddWhere("WHERE CNF.FlagCriacao = 3 ", false);
                    sqlQuery.AddWhere("AND NF.Atualiz = 1 ", false);
                    sqlQuery.AddWhereCondicaoPeriodo("CNF.DtCriacao", input.DataImportacaoInicial, input.DataImportacaoFinal);
                    sqlQuery.AddWhereCondicaoPeriodo("NF.DtEmis", input.DataEmissaoInicial, input.DataEmissaoFinal);
                    sqlQuery.AddWhereCondicao("CNF.FinNFe", input.Finalidade);
                    sqlQuery.AddWhereCondicao("NF.NumNota", input.NumeroNota);
                    sqlQuery.AddWhereCondicao("NF.Serie", input.Serie);
                    sqlQuery.AddWhereCondicaoIn("NF.Filial", filiaisAutorizadas);
                    sqlQuery.AddWhereCondicao("NF.ModeloNF", input.ModeloNF);
                    sqlQuery.AddWhereCondicao("CNF.ChaveDeAcessoNFe", input.ChaveAcesso);
                    sqlQuery.AddWhereCondicaoIn("NF.CodClie", input.EmitenteOid);
                    sqlQuery.AddWhereCondicaoIn("TPO.OID", input.TpOOid);
                    sqlQuery.AddWhereCondicaoID("NF.NumOrd", input.NumeroOrdem);

                    if (paginado && input.DataHoraConsulta.PossuiValor())
                    {
                        sqlQuery.AddWhere($"AND CNF.DtCriacao <= @DataHoraConsulta", false);
                    }

                    listSqlQuery.Add(sqlQuery);
                }
            }

            var sqlFinal = new SqlTextBuilder();
            // Merges the collected parts into one statement. The final ORDER BY uses the shared
            // column aliases, so it sorts across all parts.
            sqlFinal.Importar(listSqlQuery, true);
            // Rows are ordered by import date, then id, then type. Pendency detail rows of one
            // document therefore stay next to each other, and _BuscarLista also splits on this
            // clause.
            sqlFinal.Adicionar("ORDER BY DataImportacao, IdPendErro, Tipo");

            return sqlFinal;
        }

        /// <summary>
        /// Maps the model code to a display label. Branch order decides ties. For example, "55"
        /// with finalidade "6" gives "NF-e Débito" even when servico is true. A "55" with
        /// finalidade "1" and servico true gives "NFS-e", because the service check comes before
        /// plain "55".
        /// </summary>
        private string ObterModeloNota(string modeloNF, string finalidade, bool servico)
        {
            string modeloNota = "";
            // Debit and credit model-55 notes are tested before the service flag and the plain
            // "55" case, so they keep their specific label.
            if (modeloNF == "55" && finalidade == "6")
            {
                modeloNota = "NF-e Débito";
            }
            else if (modeloNF == "55" && finalidade == "5")
            {
                modeloNota = "NF-e Crédito";
            }
            else if (modeloNF == "SE" || servico)
            {
                // Model "SE", or any row flagged as a service, is labelled NFS-e whatever its
                // other code is, unless one of the model-55 debit or credit cases above has
                // already matched.
                modeloNota = "NFS-e";
            }
            else if (modeloNF == "66")
            {
                modeloNota = "NF3e";
            }
            else if (modeloNF == "75")
            {
                modeloNota = "NFAg";
            }
            else if (modeloNF == "62")
            {
                modeloNota = "NFCom";
            }
            else if (modeloNF == "55")
            { 
                // Plain "55" is reached only when finalidade is neither "5" nor "6" and the row is
                // not a service.
                modeloNota = "NF-e"; 
            }
            else if (modeloNF == "57")
            {
                modeloNota = "CT-e";
            }
            else if (modeloNF == "67")
            {
                modeloNota = "CT-e OS";
            }
            else if (modeloNF == "65")
            {
                modeloNota = "NFC-e";
            }
            else
            {
                // Unknown codes, including an empty one, come back as the code itself.
                modeloNota = modeloNF;
            }

            return modeloNota;
        }

        #endregion Buscar no banco

    }
}
