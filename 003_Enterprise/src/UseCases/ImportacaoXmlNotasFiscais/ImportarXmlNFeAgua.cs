/*
 * Imports a water-and-sanitation NF-e XML (model "75") as an entry invoice. Executar resets the
 * per-call fields and validates the input and the optional TpO. _ContinuarAposValidacoes then
 * reads and extracts the XML and rejects invalid or already imported notes. Next it resolves the
 * branch, the supplier and the TpO, reusing solutions stored on pending records from earlier runs
 * with the same access key. If anything stays unresolved, GravarPendencias saves pending records
 * together with the XML text. Otherwise the Montar* methods fill a NotaFiscalEntradaSalvar in a
 * fixed order and GravarNotaFiscalImportadaXml saves it. Failures become "ERRO" occurrences, and
 * in automatic mode they are also written to the import error table.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Logging;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.Endereco;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.NotasFiscaisEntrada;
using Enterprise.UseCases.Parametro;
using Enterprise.UseCases.Seguranca;
using Enterprise.UseCases.TPO;
using Enterprise.Utilitarios.NFAgImporter;
using Enterprise.Utilitarios.NFAgImporter.Contracts;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;
using System;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public partial class ImportarXmlNFeAgua
    {
        /// <summary>
        /// Injected service used only to check that the current user may access the resolved
        /// branch.
        /// </summary>
        private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
        /// <summary>
        /// Set at the start of every Executar call; ValidarTpO queries it during validation, so it
        /// must be assigned before the pipeline runs.
        /// </summary>
        private EnterpriseDBContext _dbContext { get; set; }
        /// <summary>
        /// A new transaction context is created on each Executar call and shared by
        /// GravarPendencias, GravarErro and GravarNotaFiscalImportadaXml.
        /// </summary>
        private ITransactionContext _transaction { get; set; }

        /// <summary>
        /// Trimmed file path, or null when the XML came as text; stored on both pending and error
        /// records.
        /// </summary>
        private string ArquivoXml { get; set; }
        /// <summary>
        /// New pending issues found in this run; a non-empty list switches the import from saving
        /// the invoice to saving pending records.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }
        /// <summary>
        /// Pending details already stored under this access key; their Solucao values let an
        /// earlier manual choice of branch, supplier or TpO be reused.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }
        /// <summary>
        /// Ids of pre-existing details whose issue is now resolved or whose stored solution no
        /// longer exists; GravarPendencias deletes them.
        /// </summary>
        private List<int> IdPendenciasRemover { get; set; }
        private NotaFiscalAguaImportada NotaXml { get; set; }
        private NotaFiscalEntradaSalvar NotaFiscal { get; set; }
        /// <summary>
        /// Oid of the chosen TpO. ValidarTpO and ObterTpOParaImportacao write it; values of 7 or
        /// less are treated as "no TpO" throughout.
        /// </summary>
        private int OidTpONota { get; set; }
        /// <summary>
        /// Messages returned to the caller: "PENDENCIA" entries for unresolved issues and "ERRO"
        /// entries for failures.
        /// </summary>
        private List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

        /// <summary>
        /// Looks up NUMORD by access key in COMPLEMENTONFENTRA when the note type is "E" and in
        /// COMPLEMENTONFSAIDA otherwise, with the function wrapped by Utils.Memoize.
        /// </summary>
        private readonly Func<string, string, EnterpriseDBContext, int> _ObterNumOrdPelaChave = new Utils.Memoize<string, string, EnterpriseDBContext, int>(
                (chaveRef, tipoNotaRef, dbContext) =>
                {
                    // A blank key skips the query and yields 0.
                    if (!string.IsNullOrWhiteSpace(chaveRef))
                        return ExecutarSQL.ObterColuna<int>("NUMORD",
                                tipoNotaRef == "E" ? "COMPLEMENTONFENTRA" : "COMPLEMENTONFSAIDA",
                                "CHAVEDEACESSONFE", chaveRef,
                                dbContext);
                    else
                        return 0;
                }
            )._();

        public ImportarXmlNFeAgua(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            _autorizacaoUsuario = autorizacaoUsuarioServices;
        }

        public ResultadoOperacao<ImportarXmlNfOutput> Executar(ImportarXmlNfInput input, EnterpriseDBContext dbContext)
        {
            // Every per-call field is reset here, so state from a previous run on the same
            // instance does not leak into this one.
            _dbContext = dbContext;
            _transaction = new TransactionContext();
            Pendencias = new List<ImportacaoXmlNfPendenciaDetalhe>();
            IdPendenciasRemover = new List<int>();
            Ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();
            NotaXml = null;
            NotaFiscal = null;
            // Captured before validation with null-conditional access, so a null input still
            // leaves this field in a defined state.
            ArquivoXml = input?.CaminhoArquivoXml?.Trim();

            // Hands the validation pipeline and the import step to
            // ExecutarParaObterResultadoOperacao, which builds the ResultadoOperacao returned to
            // the caller.
            return ExecutarParaObterResultadoOperacao.Executar(input, (_) => this._ExecutarValidacoes(input),
                (_) =>
                {
                    return this._ContinuarAposValidacoes(input);
                });
        }

        private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
        {
            // Rules: input present, and exactly one of path or XML text filled (both blank fails
            // the first rule, both filled fails the second). A given path must exist. The last
            // step passes ValidarTpO, which returns null when the TpO is acceptable and an error
            // message otherwise.
            return new PipelineValidacoes<bool>(true)
                .Adicionar(
                    _ => input != null,
                    $"Input não foi informado."
                )
                .Adicionar(
                    _ => !String.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !String.IsNullOrWhiteSpace(input.TextoXml),
                    $"Informe o caminho do arquivo XML ou o texto XML."
                )
                .Adicionar(
                    _ => String.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || String.IsNullOrWhiteSpace(input.TextoXml),
                    $"Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos."
                )
                .Adicionar(
                    _ => String.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || File.Exists(input.CaminhoArquivoXml),
                    $"Arquivo XML de NF-e não encontrado."
                )
                .Adicionar(
                    _ => ValidarTpO(input.HierarquiaNumeroTpO)
                )
                .Executar();
        }

        /// <summary>
        /// Returns null when the hierarchy is blank or acceptable, and an error message otherwise.
        /// As a side effect it sets OidTpONota, which is first reset to 0 and stays 0 for a blank
        /// input.
        /// </summary>
        private string ValidarTpO(string hierarquiaNumeroTpO)
        {
            OidTpONota = 0;
            if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                // Only hierarchies starting with "1" or "7" pass; for example, one starting with
                // "5" is rejected before any database access.
                if (!hierarquiaNumeroTpO.StartsWith("1") && !hierarquiaNumeroTpO.StartsWith("7"))
                    return $"O TpO da Nota de Água e Saneamento deve ser de Entradas ou Outras Entradas [{hierarquiaNumeroTpO}].";

                var tpOFiltrado = _dbContext.TPOs.Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO).FirstOrDefault();
                OidTpONota = tpOFiltrado?.Oid ?? 0;

                // A missing TPO row gives 0 through the null-coalescing above, so a row that is
                // not found and any oid of 7 or less both produce "not found"; this also guards
                // the tpOFiltrado dereference below.
                if (OidTpONota <= 7)
                    return $"TpO {hierarquiaNumeroTpO} não encontrado.";

                if (!tpOFiltrado.AceitaLancamento)
                    return $"TpO {hierarquiaNumeroTpO} não aceita lançamento.";

                // RBang unwraps the operation result of ObterValorIntegracoesTpO.
                var integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput()
                {
                    TpOOid = OidTpONota,
                    TpOIntegracaoOid = new int[] { TpOIntegracao.INTEGRARFATURAMENTO,
                                                   37579 }
                }, _dbContext, true).RBang();

                // The INTEGRARFATURAMENTO value must equal "S" in any case; a missing entry gives
                // null and fails the check.
                if ((integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO).Select(x => x.Valor).FirstOrDefault())?.ToUpper() != "S")
                    return $"TpO {hierarquiaNumeroTpO} não integra com faturamento.";
            }
            return null;
        }

        private ImportarXmlNfOutput _ContinuarAposValidacoes(ImportarXmlNfInput input)
        {
            var result = new ImportarXmlNfOutput();
            string codigoFilial = "";
            int oidFornecedor = 0;
            try
            {
                // Inline text wins over the file path; validation already guarantees that only one
                // of them is filled.
                string xml = !string.IsNullOrWhiteSpace(input.TextoXml) ? input.TextoXml : File.ReadAllText(input.CaminhoArquivoXml);

                NotaXml = new NFAgXmlExtractor().Extract(xml);
                result.ChaveAcesso = NotaXml?.ChaveAcesso;

                // Created before the checks so that later steps always find an instance to fill.
                NotaFiscal = new NotaFiscalEntradaSalvar();

                if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
                    throw new DocumentoFiscalXmlException($"XML não possui a chave de acesso da Nota de Água e Saneamento! [{input.CaminhoArquivoXml}]");
                // The model must be exactly the string "75"; anything else is rejected as not
                // being a water-and-sanitation NF-e.
                if (NotaXml.Modelo != "75")
                    throw new DocumentoFiscalXmlException($"XML não corresponde a uma NF-e de Água e Saneamento! [{NotaXml.ChaveAcesso}]");
                // A note addressed to a CPF has no CNPJ and so cannot match a branch; the message
                // shows the formatted CPF instead.
                if (string.IsNullOrEmpty(NotaXml.Destinatario.Cnpj))
                    throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Destinatario.Cpf)}. [{NotaXml.ChaveAcesso}]");
                // A NUMORD above 0 in COMPLEMENTONFENTRA for this key means the entry note was
                // already imported.
                if (ExecutarSQL.ObterColuna<int>("NUMORD", "COMPLEMENTONFENTRA", "CHAVEDEACESSONFE", NotaXml.ChaveAcesso, _dbContext) > 0)
                    throw new DocumentoFiscalXmlException($"NF-e já lançada no sistema. [{NotaXml.ChaveAcesso}]");

                // Loads the pending details of every earlier attempt with this access key. Must
                // run before ObterFilialXml, ObterFornecedorXml and ObterTpOParaImportacao, which
                // read this list.
                this.PendenciasPreExistentes = (from p1 in _dbContext.ImportacaoXmlNfPendenciaDetalhes
                                                join p2 in _dbContext.ImportacaoXmlNfPendencias on p1.ImportacaoXmlNfPendenciaId equals p2.Id
                                                where p2.ChaveAcesso == NotaXml.ChaveAcesso
                                                select p1).ToList();

                // OBTER Filial
                codigoFilial = ObterFilialXml();
                // The permission check runs only when a branch was resolved; a null code means a
                // branch pending issue was raised instead.
                if (!string.IsNullOrWhiteSpace(codigoFilial) && !this._autorizacaoUsuario.ValidarPermissaoFiliais(new string[] { codigoFilial }))
                    throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Usuário sem permissão à filial {codigoFilial}. [{NotaXml.ChaveAcesso}]");

                oidFornecedor = ObterFornecedorXml();

                string hierarquiaNumeroTpO = input.HierarquiaNumeroTpO;
                // With no TpO in the input, the pipeline left OidTpONota at 0, so the TpO is
                // looked up from earlier pending solutions or from the supplier parameter.
                if (string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                {
                    hierarquiaNumeroTpO = ObterTpOParaImportacao(oidFornecedor);
                    if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                    {
                        // Revalidates the derived TpO with the same rules as an informed one; this
                        // recomputes OidTpONota from the hierarchy.
                        var mensagemErroValidacaoTpO = ValidarTpO(hierarquiaNumeroTpO);
                        if (!string.IsNullOrWhiteSpace(mensagemErroValidacaoTpO))
                            throw new DocumentoFiscalXmlException(mensagemErroValidacaoTpO);
                    }
                }

                var integracoesTpO = new List<ValorIntegracaoTpOOutput>();
                // Without a valid TpO the list stays empty. MontarCapaNF then gets natureza 0,
                // integration flags false and a blank CFOP, which it replaces with its fallback.
                if (OidTpONota > 7)
                    integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput()
                    {
                        TpOOid = OidTpONota,
                        TpOIntegracaoOid = new int[] { 19275,
                                                       TpOIntegracao.INTEGRARLIVROSFISCAIS,
                                                       TpOIntegracao.INTEGRARCONTAPAGAR,
                                                       TpOIntegracao.CONTABILIDADEGERAL,
                                                       TpOIntegracao.CFODEFAULT }
                    }, _dbContext, true).RBang();

                // Any unresolved issue stops the fiscal write: only the pending records and the
                // XML are stored, and the caller is told that pending issues must be resolved.
                if (Pendencias.Count > 0)
                {
                    result.Ocorrencias = Ocorrencias;
                    result.AguardandoResolverPendencias = true;
                    this.GravarPendencias(codigoFilial, oidFornecedor, xml);
                }
                else
                {
                    // Order matters: the later builders read CapaNF, ContaAPagar copies
                    // DocDeOrigem, and MontarLivrosFiscais reads the CFOP after its fallback is
                    // applied.
                    MontarCapaNF(codigoFilial, oidFornecedor, hierarquiaNumeroTpO, integracoesTpO);
                    MontarComplementoNota();
                    MontarComplementoFaturamento();
                    MontarDocDeOrigem();
                    bool integraLivros = (integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS).Select(x => x.Valor).FirstOrDefault())?.ToUpper() == "S";
                    MontarLivrosFiscais(integraLivros);
                    MontarDadosNotaTributos();
                    MontarContaAPagar();

                    GravarNotaFiscal();

                    result.ImportacaoComSucesso = true;
                    result.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
                }
            }
            catch (DocumentoFiscalXmlException ex)
            {
                // Document-level rejections are returned as occurrences, not thrown; unlike the
                // other handlers, the stack trace is not put in the occurrence.
                string detalhes = Logging.ObterStackTraceCompleta.Obter(ex);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "ERRO", Descricao = ex.Message });
                // Only automatic runs log the failure in the error table.
                if (input.ModoAutomatico)
                    GravarErro(ex.Message, codigoFilial, oidFornecedor, detalhes);
                result.Ocorrencias = Ocorrencias;
            }
            catch (FileNotFoundException ex)
            {
                // A missing file is also returned as an occurrence, this time with the full stack
                // trace attached.
                string detalhes = Logging.ObterStackTraceCompleta.Obter(ex);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "ERRO", Descricao = ex.Message, Detalhes = detalhes });
                if (input.ModoAutomatico)
                    GravarErro(ex.Message, codigoFilial, oidFornecedor, detalhes);
                result.Ocorrencias = Ocorrencias;
            }
            catch (Exception ex)
            {
                string detalhes = Logging.ObterStackTraceCompleta.Obter(ex);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "ERRO", Descricao = ex.Message, Detalhes = detalhes });
                if (input.ModoAutomatico)
                    GravarErro(ex.Message, codigoFilial, oidFornecedor, detalhes);
                // Any other exception is recorded and logged like the cases above, then rethrown
                // to the caller.
                throw;
            }
            return result;
        }

        /// <summary>
        /// Builds the invoice header from the XML and the TpO integration values. NumeroNota is
        /// zero-padded to six characters, so "123" becomes "000123" and longer numbers stay
        /// unchanged. Arrival date equals emission date, and the note total fills both
        /// ValorContabil and ValorOutrosIcms. The .Value calls throw InvalidOperationException when
        /// the XML lacks an emission date or total, which reaches the general catch.
        /// </summary>
        private void MontarCapaNF(string codigoFilial, int oidFornecedor, string hierarquiaNumeroTpO, List<ValorIntegracaoTpOOutput> integracoesTpO)
        {
            NotaFiscal.CapaNF = new NotaFiscalEntrada()
            {
                NumeroNota = NotaXml.Numero?.PadLeft(6, '0'),
                Serie = NotaXml.Serie,
                DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date,
                DataChegada = NotaXml.DataEmissao.Value.DateTime.Date,
                CodigoFilial = codigoFilial,
                OidFornecedor = oidFornecedor,
                TPO = hierarquiaNumeroTpO,
                ValorContabil = NotaXml.Totais.ValorTotalNota.Value,
                ValorOutrosIcms = NotaXml.Totais.ValorTotalNota.Value,
                EspecieDocumento = "NF",
                Estado = NotaXml.Destinatario.Endereco.Uf,
                ModeloNF = "75",
                CodigoNaturezaOperacao = (integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275).Select(x => x.Valor).FirstOrDefault())?.ToInt32() ?? 0,
                IntegracaoContabilidadeGeral = ((integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL).Select(x => x.Valor).FirstOrDefault())?.ToUpper() == "S"),
                IntegracaoContaPagar = ((integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARCONTAPAGAR).Select(x => x.Valor).FirstOrDefault())?.ToUpper() == "S"),
                CFOP = (integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CFODEFAULT).Select(x => x.Valor).FirstOrDefault() ?? ""),
                IntegracaoEstoque = "0",
                Atualizado = true,
                CustoMedio = false,
                Integrado = false,
            };

            // A blank or missing CFODEFAULT integration value falls back to the fixed CFOP "1556".
            if (String.IsNullOrWhiteSpace(NotaFiscal.CapaNF.CFOP))
                NotaFiscal.CapaNF.CFOP = "1556";
            // Without a UF on the recipient address, the state comes from the branch's commercial
            // address, or "" when there is none.
            if (String.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado))
                NotaFiscal.CapaNF.Estado = new ObterEnderecosPessoa().Executar(new ObterEnderecosPessoaInput() { CodigoFilial = codigoFilial, OidClassificacaoEndereco = new int[] { Oid.Classificacao.Endereco.COMERCIAL }, RetornarSomenteUm = true }, _dbContext).RBang().FirstOrDefault()?.SiglaUF ?? "";
        }

        /// <summary>
        /// Marks the note as created through XML import and stores the products total, using 0 when
        /// the totals group is absent.
        /// </summary>
        private void MontarComplementoNota()
        {
            NotaFiscal.ComplementoNF = new ComplementoNotaFiscalEntrada()
            {
                ChaveDeAcessoNFe = this.NotaXml.ChaveAcesso,
                FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml,
                FlagPisCofins = 0,
                ValorFornecido = NotaXml.Totais?.ValorProdutos ?? 0,
                FlagEmissao = 1,
            };
        }

        private void MontarComplementoFaturamento()
        {
            // Company name falls back to the trade name when blank. Endereco joins street, number
            // and complement: "Rua A", "10", "Sala 2" gives "Rua A, 10 - Sala 2", and a blank
            // number gives "Rua A - Sala 2".
            NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento()
            {
                RazaoSocial = !string.IsNullOrWhiteSpace(this.NotaXml.Emitente.RazaoSocial) ? this.NotaXml.Emitente.RazaoSocial.Trim() : this.NotaXml.Emitente.NomeFantasia?.Trim(),
                Cgc = NotaXml.Emitente.Cnpj?.FormatarCpfOuCnpj(),
                TipoPessoa = TipoPessoa.JURIDICA,
                InscricaoEstadual = this.NotaXml.Emitente.InscricaoEstadual,
                Endereco = this.NotaXml.Emitente.Endereco.Logradouro?.Trim()
                            + (String.IsNullOrWhiteSpace(this.NotaXml.Emitente.Endereco.Numero) ? "" : ", " + this.NotaXml.Emitente.Endereco.Numero?.Trim())
                            + (String.IsNullOrWhiteSpace(this.NotaXml.Emitente.Endereco.Complemento) ? "" : " - " + this.NotaXml.Emitente.Endereco.Complemento?.Trim()),
                Logradouro = this.NotaXml.Emitente.Endereco.Logradouro?.Trim(),
                Numero = this.NotaXml.Emitente.Endereco.Numero?.Trim(),
                Complemento = this.NotaXml.Emitente.Endereco.Complemento?.Trim(),
                Bairro = this.NotaXml.Emitente.Endereco.Bairro?.Trim(),
                Cep = this.NotaXml.Emitente.Endereco.Cep?.Trim(),
                Cidade = this.NotaXml.Emitente.Endereco.Municipio?.Trim(),
                Estado = this.NotaXml.Emitente.Endereco.Uf?.Trim()?.ToUpper()
            };
        }

        /// <summary>
        /// The list is always created, so callers see an empty list rather than null when the books
        /// are not integrated. When they are, it holds a single CFO line copied from the header.
        /// </summary>
        private void MontarLivrosFiscais(bool integraLivros)
        {
            NotaFiscal.LivrosFiscais = new List<NotaFiscalEntradaCfo>();
            if (integraLivros)
                NotaFiscal.LivrosFiscais.Add(new NotaFiscalEntradaCfo
                {
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    OidFornecedor = NotaFiscal.CapaNF.OidFornecedor,
                    CodigoFiscalOperacao = NotaFiscal.CapaNF.CFOP,
                    CodigoNaturezaOperacao = NotaFiscal.CapaNF.CodigoNaturezaOperacao,
                    ValorOutrosIcms = NotaFiscal.CapaNF.ValorOutrosIcms
                });
        }

        private void MontarDadosNotaTributos()
        {
            // Missing CompraGovernamental or IbsCbs groups in the XML leave the matching fields
            // null through null propagation. The three deferral totals are set to 0 explicitly.
            NotaFiscal.Tributos = new DadosNotaTributos()
            {
                PercentualRedutor = this.NotaXml.CompraGovernamental?.PercentualRedutor,
                TipoEnteGovernamental = this.NotaXml.CompraGovernamental?.TipoEnteGovernamental?.ToByte(),
                TipoOperacaoGovernamental = this.NotaXml.CompraGovernamental?.TipoOperacaoGovernamental?.ToByte(),
                CodigoMunicipioFatoGeradorIBS = this.NotaXml.CodigoMunicipioFatoGerador?.ToInt32(),

                TotalBaseCalculoIBSCBS = this.NotaXml.Totais.IbsCbs?.BaseCalculo,
                TotalCBS = this.NotaXml.Totais.IbsCbs?.ValorCbs,
                TotalIBS = this.NotaXml.Totais.IbsCbs?.ValorIbsTotal,
                TotalIBSEstado = this.NotaXml.Totais.IbsCbs?.ValorIbsUf,
                TotalIBSMunicipio = this.NotaXml.Totais.IbsCbs?.ValorIbsMunicipal,
                TotalNotaFiscal = this.NotaXml.Totais.ValorTotalNota,

                TotalDiferimentoCBS = 0,
                TotalDiferimentoEstado = 0,
                TotalDiferimentoMunicipio = 0,
            };

            NotaFiscal.Tributos.SetPropertiesDefaultValues();
        }

        private void MontarDocDeOrigem()
        {
            // Recipient and TpO oids are looked up again by branch code and hierarchy number
            // rather than reused from OidTpONota. The supplier oid fills both emitter and
            // supplier.
            NotaFiscal.DocDeOrigem = new DocumentoDeOrigemAPagar()
            {
                Codigo = NotaFiscal.CapaNF.NumeroNota,
                Serie = NotaFiscal.CapaNF.Serie,
                Emissao = NotaFiscal.CapaNF.DataEmissao,
                Chegada = NotaFiscal.CapaNF.DataChegada,
                DestinatarioOid = ExecutarSQL.ObterColuna<int>("OID", "FILIALCAD", "FILIAL", NotaFiscal.CapaNF.CodigoFilial, _dbContext),
                EmitenteOid = NotaFiscal.CapaNF.OidFornecedor,
                FornecedorOid = NotaFiscal.CapaNF.OidFornecedor,
                TpoOid = ExecutarSQL.ObterColuna<int>("OID", "TPO", "HIERARQUIANUMERO", NotaFiscal.CapaNF.TPO, _dbContext),
                ValorNaMoeda1 = NotaFiscal.CapaNF.ValorContabil,
            };
            NotaFiscal.ClassificacaoDocDeOrigem = new Classificacao { CategoriaOid = Oid.Classificacao.Financeiro.DOCUMENTO_DE_ORIGEM_A_PAGAR };
        }

        private void MontarContaAPagar()
        {
            // A payable is built only when the TpO's INTEGRARCONTAPAGAR flag was "S"; otherwise
            // ContaAPagar stays null.
            if (NotaFiscal.CapaNF.IntegracaoContaPagar.GetValueOrDefault())
            {
                // Copies the source document fields, so MontarDocDeOrigem must have run first. The
                // due date becomes midnight of the XML due date, and the payable starts open and
                // confirmed.
                NotaFiscal.ContaAPagar = new ContaAPagar()
                {
                    Codigo = NotaFiscal.DocDeOrigem.Codigo,
                    Serie = NotaFiscal.DocDeOrigem.Serie,
                    Emissao = NotaFiscal.DocDeOrigem.Emissao,
                    Chegada = NotaFiscal.DocDeOrigem.Chegada,
                    DestinatarioOid = NotaFiscal.DocDeOrigem.DestinatarioOid,
                    EmitenteOid = NotaFiscal.DocDeOrigem.EmitenteOid,
                    FornecedorOid = NotaFiscal.DocDeOrigem.FornecedorOid,
                    TpoOid = NotaFiscal.DocDeOrigem.TpoOid,
                    ValorNaMoeda1 = NotaFiscal.DocDeOrigem.ValorNaMoeda1,
                    Vencimento = NotaXml.Faturamento.DataVencimento?.ToDateTime(TimeOnly.MinValue),
                    CodigoBarra = NotaXml.Faturamento.CodigoBarras,
                    SituacaoOid = Oid.Situacao.ABERTO,
                    SituacaoPrevisao = SituacaoPrevisao.Confirmado,
                };
            }
        }

        /// <summary>
        /// Resolves the branch in three steps. First, a stored solution (an oid above 7) mapped
        /// through FILIAL_R. Second, ObterFilialXmlNFe by recipient CNPJ. Third, when branches were
        /// located but none was chosen, a pending issue is raised and null is returned. No located
        /// branch at all throws.
        /// </summary>
        private string ObterFilialXml()
        {
            var pendenciaFilial = PendenciasPreExistentes?.Where(x => x.TipoPendencia == "FILIAL").FirstOrDefault();
            if (pendenciaFilial != null && !String.IsNullOrWhiteSpace(pendenciaFilial.Solucao) && pendenciaFilial.Solucao.ToInt32() > 7)
            {
                var filialSolucao = ExecutarSQL.ObterColuna<string>("FILIAL", "FILIAL_R", "OID", pendenciaFilial.Solucao.ToInt32(), _dbContext);
                // A stored solution whose oid no longer maps to a branch is queued for deletion
                // and discarded, so the CNPJ lookup below decides afresh.
                if (!string.IsNullOrWhiteSpace(filialSolucao))
                    return filialSolucao;
                else
                {
                    this.IdPendenciasRemover.Add(pendenciaFilial.Id);
                    pendenciaFilial = null;
                }
            }

            var filialXml = new ObterFilialXmlNFe().Executar(NotaXml.Destinatario.Cnpj, _dbContext).RBang();
            if (filialXml.FilialEscolhida != null)
            {
                // A branch found automatically makes the earlier pending issue obsolete, so it is
                // queued for removal.
                if (pendenciaFilial != null)
                    this.IdPendenciasRemover.Add(pendenciaFilial.Id);
                return filialXml.FilialEscolhida.Codigo;
            }

            if ((filialXml.FiliaisLocalizadas?.Count ?? 0) == 0)
                throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Destinatario.Cnpj)}. [{NotaXml.ChaveAcesso}]");

            // Passes the earlier pending detail when one is still held, so the issue is rebuilt on
            // the existing record.
            pendenciaFilial = ImportacaoXmlHelper.MontarPendenciaFilial(pendenciaFilial, NotaXml.Destinatario.Cnpj, NotaXml.Destinatario.RazaoSocial);
            Pendencias.Add(pendenciaFilial);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "PENDENCIA", Descricao = pendenciaFilial.Mensagem });

            return null;
        }

        /// <summary>
        /// Returns the supplier oid, or 0 when a pending issue was raised. A stored solution wins
        /// while it still exists in FORNECEDOR_R; otherwise the emitter CNPJ must match exactly one
        /// supplier.
        /// </summary>
        private int ObterFornecedorXml()
        {
            var pendenciaEmitente = PendenciasPreExistentes?.Where(x => x.TipoPendencia == "FORNECEDOR").FirstOrDefault();
            if (pendenciaEmitente != null && !String.IsNullOrWhiteSpace(pendenciaEmitente.Solucao) && pendenciaEmitente.Solucao.ToInt32() > 7)
            {
                if (ExecutarSQL.ObterColuna<int>("OID", "FORNECEDOR_R", "OID", pendenciaEmitente.Solucao.ToInt32(), _dbContext) > 0)
                    return pendenciaEmitente.Solucao.ToInt32();
                else
                {
                    this.IdPendenciasRemover.Add(pendenciaEmitente.Id);
                    pendenciaEmitente = null;
                }
            }

            // The CNPJ is formatted with FormatarCNPJ(true) to compare against IDENTIFICADOR.
            var fornecedoresXml = ExecutarSQL.ObterColunaList<int>("OID", "FORNECEDOR_R", "IDENTIFICADOR", NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext);

            // Zero matches and several matches (for example, two suppliers sharing the CNPJ) both
            // fall into the pending branch.
            if (fornecedoresXml.Count == 1)
            {
                if (pendenciaEmitente != null)
                    this.IdPendenciasRemover.Add(pendenciaEmitente.Id);
                return fornecedoresXml[0];
            }
            else
            {
                pendenciaEmitente = ImportacaoXmlHelper.MontarPendenciaFornecedor(pendenciaEmitente,
                                        NotaXml.Emitente.Cnpj, NotaXml.Emitente.NomeFantasia, NotaXml.Emitente.RazaoSocial, NotaXml.Emitente.InscricaoEstadual, "");
                Pendencias.Add(pendenciaEmitente);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "PENDENCIA", Descricao = pendenciaEmitente.Mensagem });
            }

            return 0;
        }

        /// <summary>
        /// Returns "" when a pending issue is raised. It throws only when no supplier is known and
        /// no supplier issue is pending, because a TpO issue needs a supplier to attach the setting to.
        /// </summary>
        private string ObterTpOParaImportacao(int oidFornecedor)
        {
            var pendenciaTpO = PendenciasPreExistentes?.Where(x => x.TipoPendencia == "TPO").FirstOrDefault();
            // A stored TpO solution is validated against TPO_R and also sets OidTpONota; a
            // vanished one is queued for removal.
            if (pendenciaTpO != null && !String.IsNullOrWhiteSpace(pendenciaTpO.Solucao) && pendenciaTpO.Solucao.ToInt32() > 7)
            {
                var tpoSolucao = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", pendenciaTpO.Solucao.ToInt32(), _dbContext);
                if (!string.IsNullOrWhiteSpace(tpoSolucao))
                {
                    OidTpONota = pendenciaTpO.Solucao.ToInt32();
                    return tpoSolucao;
                }
                else
                {
                    this.IdPendenciasRemover.Add(pendenciaTpO.Id);
                    pendenciaTpO = null;
                }
            }

            var tpoIdNFAgNoFornecedor = "";
            // The supplier parameter TPO_IMPORTACAO_NFAG holds a TpO oid and is read only when a
            // supplier was resolved. A non-numeric value would make Convert.ToInt32 throw
            // FormatException.
            if (oidFornecedor > 7)
                tpoIdNFAgNoFornecedor = new ObterParametros().Executar(new ObterParametroInput() { OidItem = oidFornecedor, NomeInterno = "TPO_IMPORTACAO_NFAG" }, _dbContext, true).RBang().Valor;

            if (!string.IsNullOrWhiteSpace(tpoIdNFAgNoFornecedor))
            {
                // The parameter counts only when the oid maps to a TPO row; otherwise the method
                // falls through to raising a pending issue.
                var tpoNoFornecedor = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO", "OID", Convert.ToInt32(tpoIdNFAgNoFornecedor), _dbContext);
                if (!string.IsNullOrWhiteSpace(tpoNoFornecedor))
                {
                    OidTpONota = Convert.ToInt32(tpoIdNFAgNoFornecedor);
                    return tpoNoFornecedor;
                }
            }

            // With a known supplier, the issue is raised against it. With none, a supplier pending
            // issue already exists and the method just returns "".
            if (oidFornecedor > 7)
            {
                pendenciaTpO = ImportacaoXmlHelper.MontarPendenciaTpO(pendenciaTpO, TipoImportacaoXmlNf.NFAg, oidFornecedor, NotaXml.Emitente.Cnpj,
                                                            ExecutarSQL.ObterNome(oidFornecedor, _dbContext), NotaXml.Emitente.RazaoSocial, null);
                Pendencias.Add(pendenciaTpO);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput() { TipoOcorrencia = "PENDENCIA", Descricao = pendenciaTpO.Mensagem });
            }
            else if (!Pendencias.Any(x => x.TipoPendencia == "FORNECEDOR"))
                throw new DocumentoFiscalXmlException("O TpO da NFAg não foi configurado nem informado.");

            return "";
        }

        /// <summary>
        /// Saves the pending master and its details in one transaction. A master is reused by
        /// access key, so repeated attempts update the same record instead of duplicating it.
        /// </summary>
        private void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
        {
            var pendenciaMaster = _dbContext.ImportacaoXmlNfPendencias.Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso).FirstOrDefault();
            if (pendenciaMaster == null)
                pendenciaMaster = new ImportacaoXmlNfPendencia() { ChaveAcesso = NotaXml.ChaveAcesso };

            _transaction.BeginTransaction(_dbContext);
            try
            {
                //MASTER
                pendenciaMaster.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
                pendenciaMaster.TipoNota = "E";
                pendenciaMaster.Finalidade = "";
                pendenciaMaster.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
                pendenciaMaster.Serie = NotaXml.Serie;
                pendenciaMaster.ModeloNF = NotaXml.Modelo;
                pendenciaMaster.DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date;
                pendenciaMaster.Valor = NotaXml.Totais.ValorTotalNota.Value;
                // An unresolved branch is stored as "" because codigoFilial is null in that case.
                pendenciaMaster.CodigoFilial = codigoFilial ?? "";
                pendenciaMaster.TpOOid = OidTpONota;
                pendenciaMaster.TextoXml = xml;
                pendenciaMaster.ArquivoXml = ArquivoXml;
                pendenciaMaster.EmitenteOid = oidEmitente;

                //gravar pendencia master
                if (pendenciaMaster.Id > 0)
                    _dbContext.ImportacaoXmlNfPendencias.Update(pendenciaMaster);
                else //inserindo
                {
                    _dbContext.ImportacaoXmlNfPendencias.Add(pendenciaMaster);
                    _dbContext.SaveChanges();
                }

                //DETALHES
                foreach (var pendencia in Pendencias)
                {
                    // Details with an Id came from PendenciasPreExistentes and are updated; new
                    // ones are inserted.
                    pendencia.ImportacaoXmlNfPendenciaId = pendenciaMaster.Id;
                    if (pendencia.Id > 0) //alterando
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(pendencia);
                    else //inserindo
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(pendencia);
                }

                //pendencias resolvidas de chamadas anteriores
                foreach (var id in IdPendenciasRemover)
                {
                    // Only ids present in the pre-existing list are removed; an id without a match
                    // is skipped.
                    var pendenciaResolvida = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();
                    if (pendenciaResolvida != null)
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendenciaResolvida);
                }

                //gravar as pendencias geradas no BD
                _dbContext.SaveChanges();

                _transaction.Commit();
            }
            catch (Exception)
            {
                // Any failure rolls back both master and detail writes and rethrows to
                // _ContinuarAposValidacoes.
                _transaction.Rollback();
                throw;
            }
        }

        private void GravarErro(string mensagem, string codigoFilial, int oidEmitente, string detalhes)
        {
            // Clears tracked entities first; SaveChanges saves every tracked change, so entities
            // left from the failed import would otherwise be written along with the error row.
            _dbContext.ChangeTracker.Clear();
            _transaction.BeginTransaction(_dbContext);
            try
            {
                var agora = new ObterDataHoraBD().Executar(_dbContext);
                // NotaXml may be null when the failure came before extraction, so every field has
                // a default; the emission date falls back to today's database date.
                var erro = new ImportacaoXmlNfErro()
                {
                    TipoNota = "E",
                    DataProcessamento = agora,
                    Finalidade = "",
                    Filial = codigoFilial ?? "",
                    NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
                    ModeloNF = NotaXml?.Modelo ?? "",
                    Serie = NotaXml?.Serie ?? "",
                    DataEmissao = NotaXml?.DataEmissao?.DateTime.Date ?? agora.Date,
                    Valor = NotaXml?.Totais?.ValorTotalNota ?? 0,
                    ChaveAcesso = NotaXml?.ChaveAcesso ?? "",
                    TpOOid = OidTpONota,
                    EmitenteOid = oidEmitente,
                    Mensagem = (mensagem?.Length > 500 ? mensagem.Substring(0, 500) : mensagem),
                    Detalhes = detalhes,
                    ArquivoXml = ArquivoXml
                };
                _dbContext.ImportacaoXmlNfErros.Add(erro);

                _dbContext.SaveChanges();

                _transaction.Commit();
            }
            catch (Exception)
            {
                _transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Hands the built invoice, the access key and the shared transaction to
        /// GravarNotaFiscalImportadaXml, which does the actual save.
        /// </summary>
        private void GravarNotaFiscal() => GravarNotaFiscalImportadaXml.GravarConta(_dbContext, _transaction, NotaXml.ChaveAcesso, NotaFiscal);

        /// <summary>
        /// Holds the invoice parts built by the Montar* methods and hands them to the save routine
        /// as an INotaFiscalContaSalvar.
        /// </summary>
        private class NotaFiscalEntradaSalvar : INotaFiscalContaSalvar
        {
            public NotaFiscalEntrada CapaNF { get; set; }
            public ComplementoNotaFiscalEntrada ComplementoNF { get; set; }
            public ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; set; }
            public List<NotaFiscalEntradaCfo> LivrosFiscais { get; set; }
            public List<ReferenciaNotaFiscalComplementar> Referencias { get; set; }
            public DadosNotaTributos Tributos { get; set; }
            public DocumentoDeOrigemAPagar DocDeOrigem { get; set; }
            public Classificacao ClassificacaoDocDeOrigem { get; set; }
            public ContaAPagar ContaAPagar { get; set; }
        }
    }
}
