/*
 * Imports an NFS-e XML as an entry invoice. Executar resets the per-call state and runs the
 * validations; the TpO check there also sets OidTpONota. _ContinuarAposValidacoes then parses the
 * XML and resolves branch, supplier, TpO and standard text, each taken from a solution stored on
 * an earlier pendency, from database parametrization, or by recording a new pendency. If any
 * pendency was collected, the invoice is not built and GravarPendencias saves them instead;
 * otherwise the Montar* methods fill NotaFiscal in a fixed order and GravarNotaFiscal persists it.
 * Failures become ERRO occurrences and, in automatic mode, are also recorded by GravarErro.
 */
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.Utils;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFSeImporter;
using Enterprise.Utilitarios.NFSeImporter.Contracts;
using Enterprise.Validacoes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using GalraRo.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Logging;
using Enterprise.UseCases.Endereco;
using Enterprise.UseCases.Seguranca;
using Enterprise.UseCases.TPO;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public partial class ImportarXmlNFSeNacional
    {
        /// <summary>
        /// The only dependency held across calls; it is used solely to check whether the user may
        /// access the resolved branch.
        /// </summary>
        private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
        /// <summary>
        /// Supplied on each Executar call rather than injected, and assigned before the validations
        /// run, because ValidarTpO already queries it.
        /// </summary>
        private EnterpriseDBContext _dbContext { get; set; }
        /// <summary>
        /// A new TransactionContext is created on every Executar, so the pendency save and the
        /// error save each open their own transaction on it.
        /// </summary>
        private DB.TransactionContext.ITransactionContext _transaction { get; set; }

        /// <summary>
        /// Trimmed path from the input, or null when the XML came as text; it is only copied onto
        /// pendency and error rows. The file itself is read from the untrimmed input path.
        /// </summary>
        private string ArquivoXml { get; set; }
        /// <summary>
        /// New or reused pendency details gathered during this run; a non-empty list at the
        /// decision point diverts the import to GravarPendencias instead of building the invoice.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }
        //Usado como referencia o PK para não deletar se resolvida no momento da leitura pois o Id é um autoincrement.
        private List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }
        /// <summary>
        /// Ids of pre-existing details whose stored solution was invalid or is no longer needed;
        /// GravarPendencias deletes only those that are also in PendenciasPreExistentes.
        /// </summary>
        private List<int> IdPendenciasRemover { get; set; }
        /// <summary>
        /// Parsed XML, null until extraction succeeds; GravarErro and ObterValorTotalNF use
        /// null-conditional access so they still work when parsing failed.
        /// </summary>
        private NotaFiscalServicoImportada NotaXml { get; set; }
        /// <summary>
        /// Aggregate filled step by step by the Montar* methods; each later step reads fields set
        /// by an earlier one.
        /// </summary>
        private NotaFiscalEntradaSalvar NotaFiscal { get; set; }
        /// <summary>
        /// OID of the TpO used for the invoice; set by ValidarTpO or ObterTpOParaImportacao and
        /// left at 0 when no TpO was found, which also skips loading the TpO integrations.
        /// </summary>
        private int OidTpONota { get; set; }
        /// <summary>
        /// Messages returned to the caller, typed "PENDENCIA" or "ERRO"; on a successful import any
        /// entry here marks the output as still awaiting pendencies.
        /// </summary>
        private List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

        #region Modelos internos ao use case

        /// <summary>
        /// Everything one invoice needs saved together: header, complements, item rows, fiscal book
        /// rows, payable origin document, tax data and the optional payable pendency.
        /// </summary>
        private class NotaFiscalEntradaSalvar
        {
            public NotaFiscalEntrada CapaNF { get; set; }
            public ComplementoNotaFiscalEntrada ComplementoNF { get; set; }
            public ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; set; }
            public List<NotaFiscalEntradaCfo> LivrosFiscais { get; set; }
            public List<ItemNotaSalvar> Itens { get; set; }
            public DocumentoDeOrigemAPagar DocDeOrigem { get; set; }
            public Classificacao ClassificacaoDocDeOrigem { get; set; }
            public DadosNotaNFSe Tributos { get; set; }
            public ImportacaoXmlNfPendencia PendenciaImportacao { get; set; }
            public List<ImportacaoXmlNfPendenciaDetalhe> DetalhesPendencia { get; set; }
        }

        /// <summary>
        /// Pairs an entry item with its complement; MontarItem also sets the same complement on the
        /// item itself.
        /// </summary>
        private class ItemNotaSalvar
        {
            public ItemNotaFiscalEntrada Item { get; set; }
            public ItemNotaFiscalEntradaComplemento Complemento { get; set; }
        }

        #endregion

        /// <summary>
        /// Only the authorization service is kept; every other collaborator is created inside the
        /// call or passed to Executar.
        /// </summary>
        public ImportarXmlNFSeNacional(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            _autorizacaoUsuario = autorizacaoUsuarioServices;
        }

        /// <summary>
        /// Entry point. The instance keeps per-call state in fields that are reset here, so each
        /// call starts clean but two simultaneous calls on one instance would share them.
        /// </summary>
        public ResultadoOperacao<ImportarXmlNfOutput> Executar(
            ImportarXmlNfInput input,
            EnterpriseDBContext dbContext)
        {
            // Must come before the validations, since ValidarTpO queries the context.
            _dbContext = dbContext;
            _transaction = new TransactionContext();
            Pendencias = new List<ImportacaoXmlNfPendenciaDetalhe>();
            IdPendenciasRemover = new List<int>();
            Ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();
            NotaXml = null;
            NotaFiscal = null;

            // Trimmed with null-conditional access so a null input or null path leaves ArquivoXml
            // null instead of throwing before validation.
            ArquivoXml = input?.CaminhoArquivoXml?.Trim();

            // Passes the validation and the continuation as delegates; building the
            // ResultadoOperacao from their outcomes is handled by
            // ExecutarParaObterResultadoOperacao.
            return ExecutarParaObterResultadoOperacao.Executar<ImportarXmlNfInput, ImportarXmlNfOutput>(
                input,
                _ => _ExecutarValidacoes(input),
                _ => _ContinuarAposValidacoes(input)
            );
        }

        #region Validações

        /// <summary>
        /// Exactly one XML source must be given: the second rule rejects both blank, the third
        /// rejects both filled. The file must exist only when a path is used, and the TpO rule runs
        /// last.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
        {
            return new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !string.IsNullOrWhiteSpace(input.TextoXml),
                    "Informe o caminho do arquivo XML ou o texto XML.")
                .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || string.IsNullOrWhiteSpace(input.TextoXml),
                    "Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos.")
                .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) ||
                               File.Exists(input.CaminhoArquivoXml), "Arquivo XML de NF-e não encontrado.")
                .Adicionar(_ => ValidarTpO(input.HierarquiaNumeroTpO))
                .Executar();
        }

        /// <summary>
        /// Returns null when the TpO is acceptable or not given, otherwise the error text. As a
        /// side effect it sets OidTpONota, which later steps rely on, so calling it again
        /// recomputes that field.
        /// </summary>
        private string ValidarTpO(string hierarquiaNumeroTpO)
        {
            // Reset first so a failed or blank check never leaves the OID from a previous lookup.
            OidTpONota = 0;
            if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                // Only hierarchy numbers starting with "1" or "7" pass; for example one starting
                // with "5" returns the entry-type message before any query.
                if (!hierarquiaNumeroTpO.StartsWith("1") && !hierarquiaNumeroTpO.StartsWith("7"))
                    return $"O TpO da Nota de Serviço deve ser de Entradas ou Outras Entradas [{hierarquiaNumeroTpO}].";

                // The TpO is matched by its exact hierarchy number; when no row matches, the OID
                // becomes 0 below.
                var tpo = _dbContext.TPOs
                    .Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO)
                    .FirstOrDefault();
                OidTpONota = tpo?.Oid ?? 0;

                // An OID of 7 or less, including 0 from a missing row, is reported as not found.
                if (OidTpONota <= 7)
                    return $"TpO {hierarquiaNumeroTpO} não encontrado."; //Data Reservada 1, 2 e Raiz 7,7

                // tpo is non-null here because a null result gives OID 0 and returns
                // above.
                if (!tpo.AceitaLancamento)
                    return $"TpO {hierarquiaNumeroTpO} não aceita lançamento.";

                // Loads three integration values of the TpO in one call; each is then checked on
                // its own, in order, and the first failing check returns.
                var integracoesTpO = new ObterValorIntegracoesTpO()
                    .Executar(new ObterValorIntegracoesTpOInput()
                    {
                        TpOOid = OidTpONota,
                        TpOIntegracaoOid = new[]
                        {
                            TpOIntegracao.INTEGRARFATURAMENTO,
                            37579,
                            38152
                        }
                    }, _dbContext, true).RBang();

                // The billing integration must be "S" in any case ("s" passes); a missing value
                // gives null and fails.
                if (integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO).Select(x => x.Valor).FirstOrDefault()?.ToUpper() != "S")
                    return $"TPO {hierarquiaNumeroTpO} não integra com faturamento.";

                // Integration 37579 must be blank or absent; any value rejects the TpO.
                if (!string.IsNullOrWhiteSpace(integracoesTpO.Where(x => x.TpOIntegracaoOid == 37579)
                        .Select(x => x.Valor).FirstOrDefault()))
                    return $"TPO {hierarquiaNumeroTpO} não pode estar configurado com a Finalidade emissão NF-e.";

                // Integration 38152 must hold a value; MontarCapaNF later copies it into ModeloNF.
                if (string.IsNullOrWhiteSpace(integracoesTpO.Where(x => x.TpOIntegracaoOid == 38152)
                        .Select(x => x.Valor).FirstOrDefault()))
                    return $"TPO {hierarquiaNumeroTpO} não possui Modelo NF para importar Notas Fiscais de Serviço NDD configurado.";
            }
            // Also reached when no TpO was given; the TpO is then derived later by
            // ObterTpOParaImportacao.
            return null;
        }
        #endregion
        /// <summary>
        /// Runs only after the validations. Checks proceed in a fixed order: access key, taker
        /// CNPJ, duplicate, then branch, supplier, TpO and standard text, each of which may add a
        /// pendency instead of throwing. The final branch either saves pendencies or builds and
        /// saves the invoice.
        /// </summary>
        private ImportarXmlNfOutput _ContinuarAposValidacoes(
            ImportarXmlNfInput input)
        {
            var output = new ImportarXmlNfOutput();
            // Declared outside the try so the catch blocks can log whatever branch and supplier
            // had been resolved before the failure.
            string codigoFilial = "";
            int oidEmitente = 0;

            try
            {
                string xml;

                // Text takes priority over the path; the validation guarantees only one of them is
                // filled.
                if (!string.IsNullOrWhiteSpace(input.TextoXml))
                    xml = input.TextoXml;
                else
                    xml = File.ReadAllText(input.CaminhoArquivoXml);

                NotaXml = new NFSeXmlExtractor().Extract(xml);
                // Set before the checks so error output still carries the key, or null if
                // extraction returned nothing.
                output.ChaveAcesso = NotaXml?.ChaveAcesso;

                NotaFiscal = new NotaFiscalEntradaSalvar();

                //CHAVE DE ACESSO
                if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
                {
                    throw new DocumentoFiscalXmlException($"XML não possui a chave de acesso da Nota de Serviço! [{input.CaminhoArquivoXml}]");
                }

                //FILIAL
                if (string.IsNullOrEmpty(NotaXml.Dps.Tomador.Cnpj))
                {
                    // A taker with no CNPJ means the taker was identified by CPF, so no branch can
                    // match; the message shows the formatted CPF.
                    throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Dps.Tomador.Cpf)}. [{NotaXml.ChaveAcesso}]");
                }

                //Verifica se Nota já esta digitada
                if (ExecutarSQL.ObterColuna<int>("NUMORD",
                        "COMPLEMENTONFENTRA",
                        "CHAVEDEACESSONFE",
                        NotaXml.ChaveAcesso, _dbContext) > 0)
                {
                    throw new DocumentoFiscalXmlException($"NFS-e já lançada no sistema. [{NotaXml.ChaveAcesso}]");
                }

                // Loads every detail from an earlier import attempt of the same access key; their
                // Solucao fields are read by the resolution methods below.
                var qryPendenciasPreExistentes = from p1 in _dbContext.ImportacaoXmlNfPendenciaDetalhes
                    join p2 in _dbContext.ImportacaoXmlNfPendencias on p1.ImportacaoXmlNfPendenciaId equals p2.Id
                    where p2.ChaveAcesso == NotaXml.ChaveAcesso
                    select p1;

                PendenciasPreExistentes = qryPendenciasPreExistentes.ToList();

                // Returns null when the branch became a pendency; the permission check is then
                // skipped because there is no code to check.
                codigoFilial = ObterFilialXml();

                if (!string.IsNullOrWhiteSpace(codigoFilial) &&
                    !_autorizacaoUsuario.ValidarPermissaoFiliais(new[] { codigoFilial }))
                {
                    throw new DocumentoFiscalXmlException($"NFS-e não pode ser importada. Usuário sem permissão à filial {codigoFilial}. [{NotaXml.ChaveAcesso}]");
                }

                // Returns 0 when the supplier became a pendency; later steps treat OIDs of 7 or
                // less as unknown.
                oidEmitente = ObterFornecedorXml();
                string hierarquiaNumeroTpO = input.HierarquiaNumeroTpO;

                // With a TpO given as input, ValidarTpO already set OidTpONota during validation;
                // otherwise one is derived here and checked with the same rules, and a failed
                // check stops the import.
                if (string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                {
                    // The NBS code is read without null checks, so a missing service block fails
                    // here through the generic catch.
                    hierarquiaNumeroTpO = ObterTpOParaImportacao(oidEmitente, NotaXml.Dps.Servico.CodigoServico.CodigoNbs);
                    if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                    {
                        var mensagemValidacaoTpO = ValidarTpO(hierarquiaNumeroTpO);
                        if (!string.IsNullOrWhiteSpace(mensagemValidacaoTpO))
                            throw new DocumentoFiscalXmlException(mensagemValidacaoTpO);
                    }
                }

                // Stays empty when no valid TpO is known; the capa then gets blank ModeloNF and
                // CFOP, natureza 0 and every integration flag false.
                var integracoes = new List<ValorIntegracaoTpOOutput>();
                if (OidTpONota > 7) //Data Reservada 1, 2 e Raiz 7,7
                {
                    integracoes = new ObterValorIntegracoesTpO()
                        .Executar(new ObterValorIntegracoesTpOInput()
                        {
                            TpOOid = OidTpONota,
                            TpOIntegracaoOid = new[]
                            {
                                19275,
                                TpOIntegracao.INTEGRARLIVROSFISCAIS,
                                TpOIntegracao.INTEGRARCONTAPAGAR,
                                TpOIntegracao.CONTABILIDADEGERAL,
                                TpOIntegracao.CFODEFAULT,
                                38152
                            }
                        }, _dbContext, true).RBang();
                }

                // Resolved before the pendency check because it may itself add a TEXTOPADRAO
                // pendency.
                string codigoTextoPadrao = ObterTextoPadraoXml(oidEmitente);

                // Any pendency from branch, supplier, TpO or standard text means the invoice
                // cannot be built yet; only the pendency records are saved and the output asks for
                // resolution.
                if (Pendencias.Count > 0)
                {
                    output.Ocorrencias = Ocorrencias;
                    output.AguardandoResolverPendencias = true;
                    GravarPendencias(codigoFilial, oidEmitente, xml);
                }
                else
                {
                    // Order matters: the complement, item, origin document and fiscal book all
                    // read CapaNF; MontarDadosNotaNFSe reads ComplementoNF; and the payable
                    // pendency depends on the capa's IntegracaoContaPagar.
                    MontarCapaNF(codigoFilial, oidEmitente, hierarquiaNumeroTpO, integracoes);
                    MontarComplementoFaturamento();
                    MontarItem(codigoTextoPadrao);
                    MontarDocDeOrigem();
                    MontarComplementoNota();
                    // The fiscal book row is written only when the TpO's fiscal book integration
                    // is "S", compared without regard to case.
                    var gravarLivrosFiscais = integracoes.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS)
                        .Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S";
                    MontarLivrosFiscais(gravarLivrosFiscais);
                    MontarDadosNotaNFSe();
                    MontarPendenciaGerarContaPagar(xml);

                    GravarNotaFiscal();

                    output.ImportacaoComSucesso = true;
                    output.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
                    output.Ocorrencias = Ocorrencias;
                    // Still true after a successful save when MontarPendenciaGerarContaPagar added
                    // its payable pendency occurrence.
                    output.AguardandoResolverPendencias = Ocorrencias.Count > 0;
                }
            }
            catch (DocumentoFiscalXmlException xmlEx)
            {
                // Expected import errors are returned to the caller as occurrences and not
                // rethrown; the stack trace is computed only for the error log and left out of the
                // occurrence.
                var stackTrace = ObterStackTraceCompleta.Obter(xmlEx);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = xmlEx.Message
                });

                // Only automatic imports write an error row; interactive callers get the message
                // in the output alone.
                if (input.ModoAutomatico)
                {
                    GravarErro(xmlEx.Message, codigoFilial, oidEmitente, stackTrace);
                }

                output.Ocorrencias = Ocorrencias;
            }
            catch (FileNotFoundException fileNotFoundEx)
            {
                // A missing file is also swallowed, but here the occurrence carries the stack
                // trace as details.
                var stackTrace = ObterStackTraceCompleta.Obter(fileNotFoundEx);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = fileNotFoundEx.Message,
                    Detalhes = stackTrace
                });

                if (input.ModoAutomatico)
                {
                    GravarErro(fileNotFoundEx.Message, codigoFilial, oidEmitente, stackTrace);
                }

                output.Ocorrencias = Ocorrencias;
            }
            catch (Exception ex)
            {
                // Any other exception is recorded the same way but rethrown, so the caller sees
                // the failure after the occurrence and the optional error row are written.
                var stackTrace = ObterStackTraceCompleta.Obter(ex);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = ex.Message,
                    Detalhes = stackTrace
                });

                if (input.ModoAutomatico)
                    GravarErro(ex.Message, codigoFilial, oidEmitente, stackTrace);

                throw;
            }

            return output;
        }

        #region Montar dados Importação XML NFe

        /// <summary>
        /// Service value minus the unconditional discount, with any missing part counted as 0; for
        /// example 1000.00 with a 50.00 discount gives 950.00, and a null NotaXml gives 0.
        /// </summary>
        private decimal ObterValorTotalNF()
        {
            return (NotaXml?.Dps?.Valores?.ServicoPrestado?.ValorServico ?? 0) - (NotaXml?.Dps?.Valores?.Desconto?.ValorIncondicionado ?? 0);
        }

        /// <summary>
        /// Builds the invoice header from the XML and the TpO integrations; the accounting value
        /// and the ICMS-exempt value are both the net total from ObterValorTotalNF.
        /// </summary>
        private void MontarCapaNF(string codigoFilial, int oidFornecedor, string hierarquiaNumeroTpO, List<ValorIntegracaoTpOOutput> integracoesTpO)
        {
            decimal valorTotalNF = ObterValorTotalNF();

            // NumeroNota is left-padded to six digits ("123" becomes "000123"; longer numbers stay
            // as they are). Both dates come from the processing date, and .Value throws if the XML
            // has none.
            NotaFiscal.CapaNF = new NotaFiscalEntrada
            {
                NumeroNota = NotaXml.Numero?.PadLeft(6, '0'), //Padding com 0
                Serie = NotaXml.Dps.Serie,
                DataEmissao = NotaXml.DataProcessamento.Value.DateTime.Date,
                DataChegada = NotaXml.DataProcessamento.Value.DateTime.Date,
                CodigoFilial = codigoFilial,
                OidFornecedor = oidFornecedor,
                TPO = hierarquiaNumeroTpO,
                ValorContabil = valorTotalNF,
                ValorIsentoIcms = valorTotalNF,
                EspecieDocumento = "NF",
                Estado = NotaXml.Emitente.Endereco.Uf,

                ModeloNF = integracoesTpO.Where(x => x.TpOIntegracaoOid == 38152).Select(x => x.Valor)
                    .FirstOrDefault() ?? "",

                CodigoNaturezaOperacao = integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275)
                    .Select(x => x.Valor).FirstOrDefault()?.ToInt32() ?? 0,
                CFOP = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CFODEFAULT)
                    .Select(x => x.Valor).FirstOrDefault() ?? "",
                IntegracaoContaPagar = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARCONTAPAGAR)
                    .Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                IntegracaoLivroFiscal = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS)
                    .Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                IntegracaoContabilidadeGeral = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL)
                    .Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                IntegracaoEstoque = "0",
                ValorISS = NotaXml.ValoresCalculados?.ValorIssqn ?? 0,
                BaseCalculoISS = NotaXml.ValoresCalculados?.BaseCalculo ?? 0
            };

            // The header starts as updated only when it does not integrate with accounts payable.
            NotaFiscal.CapaNF.Atualizado = !NotaFiscal.CapaNF.IntegracaoContaPagar;

            // When the XML has no UF for the issuer and the supplier is known, the state falls
            // back to the supplier's commercial address, or "" if there is none.
            if (string.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado) && oidFornecedor > 7) //Data Reservada 1, 2 e Raiz 7,7
            {
                NotaFiscal.CapaNF.Estado = new ObterEnderecosPessoa().Executar(new ObterEnderecosPessoaInput()
                    {
                        OidPessoa = oidFornecedor,
                        OidClassificacaoEndereco =
                            new[]
                                {
                                    Oids.Oid.Classificacao.Endereco.COMERCIAL
                                },
                        RetornarSomenteUm = true
                    }, _dbContext).RBang()
                    .FirstOrDefault()?.SiglaUF ?? "";
            }
        }

        /// <summary>
        /// Must run after MontarCapaNF: when the XML has no service value, the complement falls
        /// back to the header's accounting value.
        /// </summary>
        private void MontarComplementoNota()
        {
            NotaFiscal.ComplementoNF = new ComplementoNotaFiscalEntrada
            {
                ChaveDeAcessoNFe = NotaXml.ChaveAcesso,
                ValorServico = NotaXml.Dps?.Valores?.ServicoPrestado?.ValorServico ?? NotaFiscal.CapaNF.ValorContabil,
                FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml,
            };
        }

        /// <summary>
        /// Copies the issuer's identity and address from the XML. The company name falls back to
        /// the trade name when blank, and the person type is always set to legal entity.
        /// </summary>
        private void MontarComplementoFaturamento()
        {
            // The single address line joins the parts only when they are present; for example "Rua
            // A", "10" and "Sala 2" give "Rua A, 10 - Sala 2", and a blank number gives "Rua A -
            // Sala 2".
            NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento
            {
                RazaoSocial = !string.IsNullOrWhiteSpace(NotaXml.Emitente.RazaoSocial)
                    ? NotaXml.Emitente.RazaoSocial.Trim()
                    : NotaXml.Emitente.NomeFantasia?.Trim(),
                Cgc = NotaXml.Emitente.Cnpj?.FormatarCpfOuCnpj(),
                TipoPessoa = TipoPessoa.JURIDICA,
                Endereco = NotaXml.Emitente.Endereco.Logradouro?.Trim()
                + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Numero) ? "" : ", " + NotaXml.Emitente.Endereco.Numero?.Trim())
                + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Complemento) ? "" : " - " + NotaXml.Emitente.Endereco.Complemento?.Trim()),
                Logradouro = NotaXml.Emitente.Endereco.Logradouro?.Trim(),
                Numero = NotaXml.Emitente.Endereco.Numero?.Trim(),
                Complemento = NotaXml.Emitente.Endereco.Complemento?.Trim() ?? "",
                Bairro = NotaXml.Emitente.Endereco.Bairro?.Trim(),
                Cep = NotaXml.Emitente.Endereco.Cep?.Trim(),
                Cidade = ObterNomeCidadePeloCodigoIBGE(NotaXml.Emitente.Endereco.CodigoMunicipio?.Trim()),
                Estado = NotaXml.Emitente.Endereco.Uf?.Trim()?.ToUpper()
            };

            // State registration comes from the supplier's aditivo under 3009 or 28252; the first
            // row returned wins, with no order given between the two, and the value is "" when
            // none exists.
            if (NotaFiscal.CapaNF.OidFornecedor > 7) //Data Reservada 1, 2 e Raiz 7,7
            {
                NotaFiscal.ComplementoFaturamento.InscricaoEstadual = _dbContext.Aditivos
                    .Where(x => x.ItemOid == NotaFiscal.CapaNF.OidFornecedor && (x.DadoAdicionalOid == 3009 ||
                                x.DadoAdicionalOid == 28252))
                    .FirstOrDefault()?.ValorTexto ?? "";
            }
        }

        /// <summary>
        /// Uses the capa values for the payable origin document. The recipient OID is looked up
        /// from FILIALCAD by branch code, and the TpO OID from TPO by hierarchy number.
        /// </summary>
        private void MontarDocDeOrigem()
        {
            NotaFiscal.DocDeOrigem = new DocumentoDeOrigemAPagar
            {
                Codigo = NotaFiscal.CapaNF.NumeroNota,
                Serie = NotaFiscal.CapaNF.Serie,
                Emissao = NotaFiscal.CapaNF.DataEmissao,
                Chegada = NotaFiscal.CapaNF.DataChegada,
                DestinatarioOid = ExecutarSQL.ObterColuna<int>("OID", "FILIALCAD", "FILIAL",
                    NotaFiscal.CapaNF.CodigoFilial, _dbContext),
                EmitenteOid = NotaFiscal.CapaNF.OidFornecedor,
                FornecedorOid = NotaFiscal.CapaNF.OidFornecedor,
                TpoOid = ExecutarSQL.ObterColuna<int>("OID", "TPO", "HIERARQUIANUMERO", NotaFiscal.CapaNF.TPO, _dbContext),
                ValorNaMoeda1 = NotaFiscal.CapaNF.ValorContabil
            };
            NotaFiscal.ClassificacaoDocDeOrigem = new Classificacao
            {
                CategoriaOid = Oids.Oid.Classificacao.Financeiro.DOCUMENTO_DE_ORIGEM_A_PAGAR
            };
        }

        /// <summary>
        /// Maps an IBGE municipality code to a city name through the city aditivo. It returns the
        /// first name the query yields, or "" for a blank code or no match.
        /// </summary>
        private string ObterNomeCidadePeloCodigoIBGE(string codigoIBGE)
        {
            if (string.IsNullOrWhiteSpace(codigoIBGE))
                return "";

            var qryCidades = from p1 in _dbContext.Cidades
                             join p2 in _dbContext.Aditivos on p1.Oid equals p2.ItemOid
                             where p2.ValorTexto == codigoIBGE && p2.DadoAdicionalOid == Oids.Oid.DadoAdicional.CODIGO_MUNICIPIO_IBGE
                             select p1.Nome;

            var cidades = qryCidades.ToList();

            if (cidades.Count <= 0)
                return "";

            return cidades[0];
        }

        /// <summary>
        /// Creates at most one item line, and only when a standard text was resolved. The item uses
        /// quantity 1 and the net total as both unit and total price; with no standard text the
        /// header has an empty item list.
        /// </summary>
        private void MontarItem(string codigoTextoPadrao)
        {
            int fatorConversao = 1;

            NotaFiscal.Itens = new List<ItemNotaSalvar>();
            NotaFiscal.CapaNF.ItensNota = new List<ItemNotaFiscalEntrada>();

            if (!string.IsNullOrWhiteSpace(codigoTextoPadrao))
            {
                // The standard text row is looked up again by code to read its unit and fiscal
                // classification.
                var textoPadrao = _dbContext.TextosPadrao
                    .Where(x => x.CodigoProduto == codigoTextoPadrao)
                    .FirstOrDefault();

                var itemNota = new ItemNotaFiscalEntrada
                {
                    Item = "00001", //temporariamente ate implementar itens.
                    CodigoProduto = textoPadrao.CodigoProduto,
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    DataChegada = NotaFiscal.CapaNF.DataChegada,
                    CodigoFilial = NotaFiscal.CapaNF.CodigoFilial,
                    Preco = NotaFiscal.CapaNF.ValorContabil,
                    Quantidade = 1,
                    Unidade = textoPadrao.Unidade1,
                    FatorConversao = fatorConversao,
                    PrecoTotal = NotaFiscal.CapaNF.ValorContabil,
                    EstoqueAtualizado = false,
                    CFOP = NotaFiscal.CapaNF.CFOP,
                    DigitoVerificador = "",
                    CodigoMensagemTributaria = "",
                    Cst = "",
                    CodigoClassificacaoFiscal = textoPadrao.CodigoClassificacaoFiscal,


                };

                // The complement shares the item number and takes the ISS value from the header
                // and the rate from the XML's calculated values, or 0.
                itemNota.Complemento = new ItemNotaFiscalEntradaComplemento
                {
                    Item = itemNota.Item,
                    ValorISS = NotaFiscal.CapaNF.ValorISS,
                    AliquotaISS = NotaXml.ValoresCalculados?.AliquotaAplicada ?? 0,
                };

                // The same item object is referenced both from NotaFiscal.Itens and from the
                // header's ItensNota.
                NotaFiscal.Itens.Add(new ItemNotaSalvar
                {
                    Item = itemNota,
                    Complemento = itemNota.Complemento
                });

                NotaFiscal.CapaNF.ItensNota.Add(itemNota);
            }
        }

        /// <summary>
        /// Always leaves a list, which is empty when the TpO does not integrate fiscal books;
        /// otherwise it holds one row mirroring the header's CFOP, natureza and exempt value.
        /// </summary>
        private void MontarLivrosFiscais(bool integraLivros)
        {
            NotaFiscal.LivrosFiscais = new List<NotaFiscalEntradaCfo>();
            if (integraLivros)
            {
                NotaFiscal.LivrosFiscais.Add(new NotaFiscalEntradaCfo
                {
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    OidFornecedor = NotaFiscal.CapaNF.OidFornecedor,
                    CodigoFiscalOperacao = NotaFiscal.CapaNF.CFOP,
                    CodigoNaturezaOperacao = NotaFiscal.CapaNF.CodigoNaturezaOperacao,
                    ValorIsentoIcms = NotaFiscal.CapaNF.ValorIsentoIcms
                });
            }
        }
        #endregion

        #region Montar Pendencias

        /// <summary>
        /// Chooses the TpO in priority order: a valid solution on an earlier TPO pendency, the
        /// supplier's own aditivo 41950, a match on the NBS code, then the company-wide aditivo
        /// stored under item OID 1. If all fail, it records a TPO pendency and returns "". Every
        /// successful branch also sets OidTpONota.
        /// </summary>
        private string ObterTpOParaImportacao(int oidFornecedor, string codigoNBS)
        {
            //Verifica se veio do tela 1 de pendencia
            var pendenciaTpO = PendenciasPreExistentes.Where(x => x.TipoPendencia == "TPO").FirstOrDefault();

            //Se tiver pendencia vai forçar este TpO
            if (pendenciaTpO != null && !string.IsNullOrWhiteSpace(pendenciaTpO.Solucao) && pendenciaTpO.Solucao.ToInt32() > 7)
            {
                // The earlier solution is used only if that OID still resolves to a hierarchy
                // number in TPO_R.
                string h_numeroTpO = ExecutarSQL.ObterColuna<string>(
                    "HIERARQUIANUMERO",
                    "TPO_R",
                    "OID",
                    pendenciaTpO.Solucao.ToInt32(), _dbContext);

                if (!string.IsNullOrWhiteSpace(h_numeroTpO))
                {
                    OidTpONota = pendenciaTpO.Solucao.ToInt32();
                    return h_numeroTpO;
                }

                // The stale TPO pendency row is removed; a new TPO pendency may still be added
                // further down.
                IdPendenciasRemover.Add(pendenciaTpO.Id);
                // Cleared so the helper below builds a fresh pendency instead of reusing the stale
                // one.
                pendenciaTpO = null;
            }

            // Without a supplier (OID 0 or reserved) there is no way to raise a TPO pendency tied
            // to a supplier: the TpO stays blank while the supplier is pending, else the import fails.
            if (oidFornecedor > 7) //Data Reservada 1, 2 e Raiz 7,7
            {
                //Parametrizacao constando aditivos do fornecedor e empresa
                var parametrizacoes = _dbContext.Aditivos.Where(x =>
                        x.DadoAdicionalOid == 41950 &&
                        (x.ItemOid == oidFornecedor || x.ItemOid == 1))
                    .ToList();

                ////Parametrização por fornecedor
                string numeroTpO = parametrizacoes.Where(x =>
                        x.ItemOid == oidFornecedor)
                    .FirstOrDefault()?.ValorTexto ?? "";

                //Pega pelo OID do TpO
                if (!string.IsNullOrWhiteSpace(numeroTpO))
                {
                    // The aditivo holds a TpO OID as text; Convert.ToInt32 throws on non-numeric
                    // text, and that lands in the generic catch.
                    string h_numeroTpO = ExecutarSQL.ObterColuna<string>(
                        "HIERARQUIANUMERO",
                        "TPO",
                        "OID",
                        Convert.ToInt32(numeroTpO), _dbContext);

                    if (!string.IsNullOrWhiteSpace(h_numeroTpO))
                    {
                        OidTpONota = Convert.ToInt32(numeroTpO);
                        return h_numeroTpO;
                    }
                }

                if (!string.IsNullOrWhiteSpace(codigoNBS))
                {
                    // The NBS match takes the first TpO whose integration 41624 equals the
                    // service's NBS code and that also accepts entries and starts with "1" or "7",
                    // the same rules ValidarTpO enforces.
                    var qryParametrizacaoTpO = new SqlTextBuilder();
                    qryParametrizacaoTpO.Adicionar("SELECT TOP 1 T.HIERARQUIANUMERO, T.OID ")
                        .Adicionar("FROM TPOINTERFERENCIA TI ")
                        .Adicionar(" JOIN TPO_R T ON T.OID = TI.RTPO ")
                        .Adicionar("WHERE TI.RTPOINTEGRACAO = 41624 ")
                        .AdicionarAndCondicao("TI.VALOR", codigoNBS, "=")
                        .Adicionar("AND T.ACEITALANCAMENTO = 1 ")
                        .Adicionar("AND (T.HIERARQUIANUMERO LIKE '1%' OR T.HIERARQUIANUMERO LIKE '7%')");

                    var items = qryParametrizacaoTpO.BuscarDadosDinamicos(_dbContext);
                    if (items.Count() > 0)
                    {
                        OidTpONota = items[0].OID;
                        return items[0].HIERARQUIANUMERO;
                    }
                }

                //Parametrização padrão para todos os fornecedores
                numeroTpO = parametrizacoes.Where(x =>
                        x.ItemOid == 1)
                    .FirstOrDefault()?.ValorTexto ?? "";

                if (!string.IsNullOrWhiteSpace(numeroTpO))
                {
                    string h_numeroTpO = ExecutarSQL.ObterColuna<string>(
                        "HIERARQUIANUMERO",
                        "TPO",
                        "OID",
                        Convert.ToInt32(numeroTpO), _dbContext);

                    if (!string.IsNullOrWhiteSpace(h_numeroTpO))
                    {
                        OidTpONota = Convert.ToInt32(numeroTpO);
                        return h_numeroTpO;
                    }
                }

                // Reaching here means no rule produced a TpO for a known supplier. Any earlier TPO
                // pendency still held is passed in, and a new one is built when it is null.
                pendenciaTpO = ImportacaoXmlHelper.MontarPendenciaTpO(pendenciaTpO, TipoImportacaoXmlNf.NFSeNacional, oidFornecedor,
                    NotaXml.Emitente.Cnpj, ExecutarSQL.ObterNome(oidFornecedor, _dbContext),
                    NotaXml.Emitente.RazaoSocial, NotaXml.Dps.Servico?.CodigoServico?.CodigoNbs);

                Pendencias.Add(pendenciaTpO);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "PENDENCIA",
                    Descricao = pendenciaTpO.Mensagem
                });
            }
            else if (!Pendencias.Any(x => x.TipoPendencia == "FORNECEDOR"))
            {
                // With no known supplier and no supplier pendency pending, there is nothing to
                // attach a TpO pendency to, so the import fails; if a supplier pendency exists, ""
                // is returned and the TpO waits.
                throw new DocumentoFiscalXmlException("O TpO da NFS-e não foi configurado nem informado.");
            }
            return "";
        }

        /// <summary>
        /// Copies the IBS/CBS and other NFS-e data from the DPS and the calculated block; every
        /// source is read null-conditionally, so a missing block leaves its fields null here.
        /// </summary>
        private void MontarDadosNotaNFSe()
        {
            NotaFiscal.Tributos = new DadosNotaNFSe()
            {
                FinalidadeNFSe = NotaXml.Dps?.IbsCbs?.FinalidadeNfse?.ToByte(),
                IndicadorOperacaoFinal = NotaXml.Dps?.IbsCbs?.IndicadorConsumoPessoal?.ToByte(),
                CodigoOperacao = NotaXml.Dps?.IbsCbs?.CodigoIndicadorOperacao,
                CodigoClassificacaoTributariaCBSIBS = NotaXml.Dps.IbsCbs?.Tributo?.ClassificacaoTributaria,
                CSTCBSIBS = NotaXml.Dps.IbsCbs?.Tributo?.CodigoSituacaoTributaria,
                PercentualRedutor = NotaXml.IbsCbsCalculado?.PercentualRedutor,
                TipoEnteGovernamental = NotaXml.Dps?.IbsCbs?.TipoEnteGovernamental?.ToByte(),
                TipoOperacaoGovernamental = NotaXml.Dps?.IbsCbs?.TipoOperacao?.ToByte(),
                ValorBaseCalculoCBSIBS = NotaXml.IbsCbsCalculado?.BaseCalculo,
                PercentualCBS = NotaXml.IbsCbsCalculado?.AliquotaCbs?.Aliquota,
                AliquotaEfetivaCBS = NotaXml.IbsCbsCalculado?.AliquotaCbs?.AliquotaEfetiva,
                ValorCBS = NotaXml.IbsCbsCalculado?.TotalCbs?.Valor,
                ValorIBSTotal = NotaXml.IbsCbsCalculado?.TotalIbs?.ValorTotal,
                PercentualIBSEstado = NotaXml.IbsCbsCalculado?.AliquotaUf?.Aliquota,
                AliquotaEfetivaEstado = NotaXml.IbsCbsCalculado?.AliquotaUf?.AliquotaEfetiva,
                ValorIBSEstado = NotaXml.IbsCbsCalculado?.TotalIbs?.ValorUf,
                PercentualIBSMunicipio = NotaXml.IbsCbsCalculado?.AliquotaMunicipal?.Aliquota,
                AliquotaEfetivaMunicipio = NotaXml.IbsCbsCalculado?.AliquotaMunicipal?.AliquotaEfetiva,
                ValorIBSMunicipio = NotaXml.IbsCbsCalculado?.TotalIbs?.ValorMunicipal,
                ChaveDeAcesso = NotaFiscal.ComplementoNF.ChaveDeAcessoNFe,
                CodigoNBS = NotaXml.Dps.Servico?.CodigoServico?.CodigoNbs,
                IndicadorDestinatario = NotaXml.Dps?.IbsCbs?.IndicadorDestinatario?.ToByte(),
                NumeroNFSe = NotaXml.Numero,
                DataHoraAutorizacao = NotaXml.DataProcessamento?.DateTime

            };

            // Runs after all the assignments above, on the finished tax object.
            GalraRo.Core.ObjectExtensions.SetPropertiesDefaultValues(NotaFiscal.Tributos);
        }

        /// <summary>
        /// Only for TpOs that integrate with accounts payable. It reuses or creates the pendency
        /// header for this key and attaches a single accounts-payable detail, so the invoice is
        /// saved and still reported as pending.
        /// </summary>
        private void MontarPendenciaGerarContaPagar(string xml)
        {
            // Reading .Value is sound because MontarCapaNF always assigns a bool through the ==
            // "S" comparison.
            if (!NotaFiscal.CapaNF.IntegracaoContaPagar.Value)
                return;

            NotaFiscal.PendenciaImportacao = _dbContext.ImportacaoXmlNfPendencias
                .Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso)
                .FirstOrDefault();

            if (NotaFiscal.PendenciaImportacao == null)
            {
                NotaFiscal.PendenciaImportacao = new ImportacaoXmlNfPendencia()
                {
                    ChaveAcesso = NotaXml.ChaveAcesso
                };
            }

            NotaFiscal.PendenciaImportacao.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
            NotaFiscal.PendenciaImportacao.TipoNota = "E";
            NotaFiscal.PendenciaImportacao.Finalidade = "";
            NotaFiscal.PendenciaImportacao.NumeroNota = NotaFiscal.CapaNF.NumeroNota;
            NotaFiscal.PendenciaImportacao.Serie = NotaFiscal.CapaNF.Serie;
            NotaFiscal.PendenciaImportacao.ModeloNF = "SE";
            NotaFiscal.PendenciaImportacao.DataEmissao = NotaFiscal.CapaNF.DataEmissao.Value;
            NotaFiscal.PendenciaImportacao.Valor = NotaFiscal.CapaNF.ValorContabil;
            NotaFiscal.PendenciaImportacao.CodigoFilial = NotaFiscal.CapaNF.CodigoFilial;
            NotaFiscal.PendenciaImportacao.TpOOid = OidTpONota;
            NotaFiscal.PendenciaImportacao.EmitenteOid = NotaFiscal.CapaNF.OidFornecedor;
            NotaFiscal.PendenciaImportacao.TextoXml = xml;
            NotaFiscal.PendenciaImportacao.ArquivoXml = this.ArquivoXml;
            // Clearing the resolved date reopens a header that may have been resolved by an
            // earlier import of the same key.
            NotaFiscal.PendenciaImportacao.ResolvidoEm = null;

            var pendenciaCP = ImportacaoXmlHelper.MontarPendenciaContaPagar(null,
                NotaFiscal.PendenciaImportacao.NumeroNota, NotaFiscal.PendenciaImportacao.Serie);

            NotaFiscal.DetalhesPendencia = new List<ImportacaoXmlNfPendenciaDetalhe>() { pendenciaCP };

            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaCP.Mensagem
            });
        }


        #endregion

        #region Métodos Auxiliares
        private string TratarCFOP(string cfop, string estadoFilial, string estadoFornecedor)
        {
            if (cfop.StartsWith("5") && estadoFilial != estadoFornecedor)
                return ("6" + cfop.Substring(1, 3));
            if (cfop.StartsWith("6") && estadoFilial == estadoFornecedor)
                return ("5" + cfop.Substring(1, 3));

            return cfop;
        }

        /// <summary>
        /// Returns the branch code, or null after recording a FILIAL pendency when several branches
        /// match the taker's CNPJ. A stored solution is used only if its OID still exists in
        /// FILIAL_R; otherwise it is queued for removal and the normal lookup runs.
        /// </summary>
        private string ObterFilialXml()
        {
            var pendenciaFilial = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FILIAL").FirstOrDefault();

            //Se tiver pendencia e usuario ter escolhido o código expecifico tem que filtrar pelo OID.
            if (pendenciaFilial != null && !string.IsNullOrWhiteSpace(pendenciaFilial.Solucao) && pendenciaFilial.Solucao.ToInt32() > 7)
            {
                string codigoFilial = ExecutarSQL.ObterColuna<string>("FILIAL",
                    "FILIAL_R", "OID", pendenciaFilial.Solucao.ToInt32(), _dbContext);

                if (!string.IsNullOrWhiteSpace(codigoFilial))
                {
                    return codigoFilial;
                }

                IdPendenciasRemover.Add(pendenciaFilial.Id);
                pendenciaFilial = null;//Se Solução for inválida, então remove e tenta buscar novamente.
            }

            //Regra de busca da filial pelo Destinatario
            ObterFilialXmlNFeOutput outputFilial = new ObterFilialXmlNFe().Executar(NotaXml.Dps.Tomador.Cnpj, _dbContext).RBang();

            // A branch chosen by the lookup makes any earlier pendency obsolete, so that pendency
            // is queued for deletion.
            if (outputFilial.FilialEscolhida != null)
            {
                if (pendenciaFilial != null)
                {
                    IdPendenciasRemover.Add(pendenciaFilial.Id);
                }
                return outputFilial.FilialEscolhida.Codigo;

            }
            else if ((outputFilial.FiliaisLocalizadas?.Count ?? 0) == 0)
            {
                // No branch with the taker's CNPJ is a hard error and not a pendency.
                throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Dps.Tomador.Cnpj)}. [{NotaXml.ChaveAcesso}]");
            }

            pendenciaFilial = ImportacaoXmlHelper.MontarPendenciaFilial(pendenciaFilial, NotaXml.Dps.Tomador.Cnpj,
                NotaXml.Dps.Tomador.RazaoSocial);

            Pendencias.Add(pendenciaFilial);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaFilial.Mensagem
            });

            return null;
        }

        /// <summary>
        /// Returns the supplier OID, or 0 after recording a FORNECEDOR pendency. A stored solution
        /// is used only while the OID still exists in FORNECEDOR_R.
        /// </summary>
        private int ObterFornecedorXml()
        {
            var pendenciaFornecedor = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FORNECEDOR").FirstOrDefault();

            if (pendenciaFornecedor != null && !string.IsNullOrWhiteSpace(pendenciaFornecedor.Solucao) && pendenciaFornecedor.Solucao.ToInt32() > 7)
            {
                //Valida se fornecedor passado na pendência ainda existe.
                if (ExecutarSQL.ObterColuna<int>("OID",
                        "FORNECEDOR_R",
                        "OID", pendenciaFornecedor.Solucao.ToInt32(), _dbContext) >
                    0)
                {
                    return pendenciaFornecedor.Solucao.ToInt32();
                }
                IdPendenciasRemover.Add(pendenciaFornecedor.Id);
                pendenciaFornecedor = null;//Se Solução for inválida, então remove e tenta buscar novamente.
            }

            //Primeiro verifica se fornecedor pelo CNPJ existe, após a primeira digitação de nota.
            List<int> fornecedoresLocalizados = ExecutarSQL.ObterColunaList<int>(
                "OID",
                "FORNECEDOR_R",
                "IDENTIFICADOR", NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext);

            // Only a single match is accepted; zero or several suppliers with the same formatted
            // CNPJ both lead to a pendency.
            if (fornecedoresLocalizados.Count == 1)
            {
                if (pendenciaFornecedor != null)
                {
                    IdPendenciasRemover.Add(pendenciaFornecedor.Id);
                }
                return fornecedoresLocalizados[0];
            }
                

            //Todos fornecedores têm RazaoSocial
            string cnpjOuCpf = !string.IsNullOrWhiteSpace(NotaXml.Emitente.Cnpj) ? NotaXml.Emitente.Cnpj : NotaXml.Emitente.Cpf;

            // The pendency is keyed by CNPJ, or by CPF when the issuer has no CNPJ.
            pendenciaFornecedor = ImportacaoXmlHelper.MontarPendenciaFornecedor(pendenciaFornecedor, cnpjOuCpf, NotaXml.Emitente.NomeFantasia,
                NotaXml.Emitente.RazaoSocial, "", NotaXml.Emitente.InscricaoMunicipal);

            Pendencias.Add(pendenciaFornecedor);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaFornecedor.Mensagem
            });

            return 0;
        }

        /// <summary>
        /// Returns the standard text product code for the item, or "". A stored solution wins if
        /// the code still exists in CADTEXTCAD. Otherwise it uses the supplier's parametrized texts
        /// (aditivo 41968), narrowing by NBS code when there are several, and falls back to a
        /// global NBS match when the supplier has none.
        /// </summary>
        private string ObterTextoPadraoXml(int oidFornecedor)
        {
            var pendencia = PendenciasPreExistentes
                .Where(x => x.TipoPendencia == "TEXTOPADRAO").FirstOrDefault();

            if (pendencia != null && !string.IsNullOrWhiteSpace(pendencia.Solucao))
            {
                if (ExecutarSQL.ObterColuna<string>(
                        "CODPRO",
                        "CADTEXTCAD",
                        "CODPRO", pendencia.Solucao, _dbContext) != "")
                {
                    return pendencia.Solucao;
                }
                IdPendenciasRemover.Add(pendencia.Id);
                pendencia = null;
            }

            //Infelismente a parametrização é por fornecedor.

            string codigoProduto = "";

            //Busca fornecedor no aditivo, para retornar somente texto padrão que o fornecedor esta parametrizado.
            var aditivos = _dbContext.Aditivos.Where(x => x.ItemOid == oidFornecedor &&
                x.DadoAdicionalOid == 41968).ToList();

            var codigosParametrizados = aditivos.Select(x => x.ValorTexto).ToList();

            var txtPadrao = _dbContext.TextosPadrao.Where(x => codigosParametrizados.Contains(x.CodigoProduto)).ToList();

            if (txtPadrao.Count > 0)
            {
                if (txtPadrao.Count == 1)
                {
                    codigoProduto = txtPadrao[0].CodigoProduto;
                }
                else if (txtPadrao.Count > 1)
                {
                    // With several parametrized texts, exactly one must share the service's NBS
                    // code; none or several leave the code empty and lead to a pendency below.
                    var comNBSIgual = txtPadrao.Where(x => x.CodigoNBS == NotaXml.Dps.Servico.CodigoServico.CodigoNbs).ToList();
                    if (comNBSIgual.Count == 1)
                    {
                        codigoProduto = comNBSIgual[0].CodigoProduto;
                    }
                }


                if (codigoProduto == "")
                {
                    pendencia = ImportacaoXmlHelper.MontarPendenciaTextoPadrao(pendencia, 
                        NotaXml.Dps.Servico?.CodigoServico?.CodigoNbs,
                        NotaXml.Emitente.Cnpj,
                        oidFornecedor, oidFornecedor > 7 ? ExecutarSQL.ObterNome(oidFornecedor, _dbContext) : "");
                    Pendencias.Add(pendencia);
                    Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                    {
                        TipoOcorrencia = "PENDENCIA",
                        Descricao = pendencia.Mensagem
                    });
                }
                else
                {
                    if (pendencia != null)
                    {
                        IdPendenciasRemover.Add(pendencia.Id);
                    }
                }

            }
            else
            {
                // No supplier parametrization: a unique global text with the same NBS code is
                // used, and otherwise "" is returned without a pendency, so the invoice gets no
                // item line.
                var qryTxt = _dbContext.TextosPadrao.Where(x => x.CodigoNBS == NotaXml.Dps.Servico.CodigoServico.CodigoNbs).ToList();
                if (qryTxt.Count == 1)
                {
                    codigoProduto = qryTxt[0].CodigoProduto;
                }
                if (pendencia != null)
                {
                    IdPendenciasRemover.Add(pendencia.Id);
                }
            }

            return codigoProduto;
        }

        /// <summary>
        /// Saves the pendency header and its details in one transaction. A new header is inserted
        /// and saved first so its generated Id exists before the details point to it; an existing
        /// header is updated.
        /// </summary>
        private void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
        {
            ImportacaoXmlNfPendencia pendencia = _dbContext.ImportacaoXmlNfPendencias
                .Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso)
                .FirstOrDefault();

            if (pendencia == null)
                pendencia = new ImportacaoXmlNfPendencia()
                {
                    ChaveAcesso = NotaXml.ChaveAcesso
                };

            _transaction.BeginTransaction(_dbContext);
            try
            {
                pendencia.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
                pendencia.TipoNota = "E";
                pendencia.Finalidade = "";
                pendencia.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
                pendencia.Serie = NotaXml.Dps.Serie;
                pendencia.ModeloNF = "SE";
                pendencia.DataEmissao = NotaXml.DataProcessamento.Value.DateTime.Date;
                pendencia.Valor = this.ObterValorTotalNF();
                pendencia.CodigoFilial = codigoFilial ?? "";
                pendencia.TpOOid = OidTpONota;
                pendencia.TextoXml = xml;
                pendencia.ArquivoXml = ArquivoXml;
                pendencia.EmitenteOid = oidEmitente;

                if (pendencia.Id > 0)
                {
                    _dbContext.ImportacaoXmlNfPendencias.Update(pendencia);
                }
                else
                {
                    _dbContext.ImportacaoXmlNfPendencias.Add(pendencia);
                    _dbContext.SaveChanges();
                }

                // Each detail is linked to the header; details loaded from earlier attempts (Id >
                // 0) are updated and new ones are inserted.
                foreach (ImportacaoXmlNfPendenciaDetalhe detalhe in Pendencias)
                {
                    detalhe.ImportacaoXmlNfPendenciaId = pendencia.Id;

                    if (detalhe.Id > 0)
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(detalhe);
                    }
                    else
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(detalhe);
                    }
                }

                // Deletes only queued ids that were loaded as pre-existing; ids not found there
                // are ignored.
                foreach (int id in IdPendenciasRemover)
                {
                    var pendenciaRemove = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();
                    if (pendenciaRemove != null)
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendenciaRemove);
                    }
                }

                _dbContext.SaveChanges();
                _transaction.Commit();
            }
            catch (Exception)
            {
                // Any failure rolls back both the header insert and the detail changes, then
                // rethrows into the caller's catch blocks.
                _transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Writes one error row in its own transaction. Clearing the change tracker first drops
        /// entities left tracked by the failed attempt, so SaveChanges persists only this row.
        /// </summary>
        private void GravarErro(string mensagem, string codigoFilial, int oidEmitente, string detalhes)
        {
            _dbContext.ChangeTracker.Clear();

            _transaction.BeginTransaction(_dbContext);
            try
            {
                DateTime dataHoraAtual = new ObterDataHoraBD().Executar(_dbContext);

                // Every XML-derived field has a fallback because the failure may precede parsing;
                // for example a missing processing date uses the database's current date.
                ImportacaoXmlNfErro erro = new ImportacaoXmlNfErro()
                {
                    TipoNota = "E",
                    DataProcessamento = dataHoraAtual,
                    Filial = codigoFilial ?? "",
                    NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
                    ModeloNF = "SE",
                    Serie = NotaXml?.Dps?.Serie ?? "",
                    Finalidade = "0",
                    DataEmissao = NotaXml?.DataProcessamento?.DateTime.Date ?? dataHoraAtual.Date,
                    Valor = this.ObterValorTotalNF(),
                    ChaveAcesso = NotaXml?.ChaveAcesso ?? "",
                    TpOOid = OidTpONota,
                    EmitenteOid = oidEmitente,
                    Mensagem = mensagem?.Length > 500 ? mensagem.Substring(0, 500) : mensagem,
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
        #endregion
    }
}
