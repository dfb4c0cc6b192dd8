/*
 * Imports one NF-e de Comunicação (model 62) XML, given either as a file path or as raw text, as
 * an entry invoice, or records what blocks the import. Executar resets the per-run state held in
 * the instance fields, then runs the input validations and after them _ContinuarAposValidacoes,
 * which extracts the note, rejects duplicates and wrong models, and resolves filial, supplier and
 * TpO, reusing user answers stored as pending details by earlier runs for the same access key. If
 * any resolution queued a pending detail, the pending header, its details and the removal of
 * obsolete details are saved in one transaction and no invoice is posted; otherwise the Montar
 * methods fill NotaFiscal in a fixed order and GravarNotaFiscal persists it. Failures become ERRO
 * occurrences and, in automatic mode, also an error row.
 */
using GalraRo.Core;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Logging;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFComImporter;
using Enterprise.Utilitarios.NFComImporter.Contracts;
using Enterprise.Utils;
using Enterprise.Validacoes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Enterprise.UseCases.TPO;
using Enterprise.UseCases.Parametro;
using Enterprise.UseCases.Endereco;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public partial class ImportarXmlNFeComunicacao
    {
        /// <summary>
        /// Aggregate handed to GravarNotaFiscalImportadaXml; each property is filled by one Montar
        /// method during a run that has no pending issues.
        /// </summary>
        private class NotaFiscalEntradaSalvar : INotaFiscalContaSalvar
        {
            public NotaFiscalEntrada CapaNF { get; set; }
            public ComplementoNotaFiscalEntrada ComplementoNF { get; set; }
            public ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; set; }
            /// <summary>
            /// Empty list when the TpO does not integrate with the fiscal books, one entry when it
            /// does.
            /// </summary>
            public List<NotaFiscalEntradaCfo> LivrosFiscais { get; set; }
            public List<ReferenciaNotaFiscalComplementar> Referencias { get; set; }
            public DadosNotaTributos Tributos { get; set; }
            public DocumentoDeOrigemAPagar DocDeOrigem { get; set; }
            /// <summary>
            /// Only carries the category of the document of origin, set in MontarDocDeOrigem.
            /// </summary>
            public Classificacao ClassificacaoDocDeOrigem { get; set; }
            /// <summary>
            /// Stays null unless the header's IntegracaoContaPagar is true.
            /// </summary>
            public ContaAPagar ContaAPagar { get; set; }
        }

        /// <summary>
        /// Persists the fully assembled NotaFiscal under the run's transaction context, keyed by
        /// the XML access key; only called after every Montar step has run.
        /// </summary>
        private void GravarNotaFiscal() => GravarNotaFiscalImportadaXml.GravarConta(_dbContext, _transaction, NotaXml.ChaveAcesso, NotaFiscal);

        /// <summary>
        /// Used only to check that the user may work with the resolved filial.
        /// </summary>
        private readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
        private EnterpriseDBContext _dbContext { get; set; }
        private ITransactionContext _transaction { get; set; }
        private string ArquivoXml { get; set; }
        /// <summary>
        /// Pending details raised in this run; any entry here switches the run from posting the
        /// invoice to saving pendencies.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }
        /// <summary>
        /// Details saved by earlier runs for the same access key; a filled Solucao holds the oid
        /// the user chose.
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }
        /// <summary>
        /// Ids of earlier details that are no longer valid; GravarPendencias deletes them together
        /// with the new details.
        /// </summary>
        private List<int> IdPendenciasRemover { get; set; }
        private NotaFiscalComunicacaoImportada NotaXml { get; set; }
        #region Nota Fiscal - Gravacao
        private NotaFiscalEntradaSalvar NotaFiscal { get; set; }
        /// <summary>
        /// Oid of the TpO in use, written by ValidarTpO and ObterTpOParaImportacao; 0 while no TpO
        /// is known.
        /// </summary>
        private int OidTpONota { get; set; }
        #endregion

        /// <summary>
        /// Messages returned to the caller, with type ERRO or PENDENCIA.
        /// </summary>
        private List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }
        private Func<string, string, EnterpriseDBContext, int> _ObterNumOrdPelaChave = new Memoize<string, string, EnterpriseDBContext, int>((chaveRef, tipoNotaRef, dbContext) => {
            if (!string.IsNullOrWhiteSpace(chaveRef))
                return ExecutarSQL.ObterColuna<int>("NUMORD", tipoNotaRef == "E" ? "COMPLEMENTONFENTRA" : "COMPLEMENTONFSAIDA", "CHAVEDEACESSONFE", chaveRef, dbContext);
            return 0;
        })._();

        /// <summary>
        /// Keeps the authorization service; all other state is set per call in Executar.
        /// </summary>
        public ImportarXmlNFeComunicacao(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            _autorizacaoUsuario = autorizacaoUsuarioServices;
        }
        /// <summary>
        /// Every field is reset here because the instance holds per-run state, so one instance can
        /// serve several imports in sequence without leaking pendencies, occurrences or the
        /// previous note.
        /// </summary>
        public ResultadoOperacao<ImportarXmlNfOutput> Executar(ImportarXmlNfInput input, EnterpriseDBContext dbContext)
        {
            _dbContext = dbContext;
            _transaction = new TransactionContext();
            Pendencias = new List<ImportacaoXmlNfPendenciaDetalhe>();
            IdPendenciasRemover = new List<int>();
            Ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();

            NotaXml = null;
            NotaFiscal = null;

            // Kept trimmed so pending and error rows store the same path that was read.
            ArquivoXml = input?.CaminhoArquivoXml?.Trim();

            return ExecutarParaObterResultadoOperacao.Executar(input,
                                                                _ => _ExecutarValidacoes(input),
                                                                _ => _ContinuarAposValidacoes(input));
        }

        /// <summary>
        /// Validations are added in order; the first two guarantee input is non-null and that
        /// exactly one of path or text is filled, e.g. both blank fails the second rule and both
        /// filled fails the third. The file check only applies when a path was given.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
        {
            var pipeline = new PipelineValidacoes<bool>(true);

            return pipeline.Adicionar(_ => input != null, $"Input não foi informado.")
                            .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !string.IsNullOrWhiteSpace(input.TextoXml), $"Informe o caminho do arquivo XML ou o texto XML.")
                            .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || string.IsNullOrWhiteSpace(input.TextoXml), $"Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos.")
                            .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || File.Exists(input.CaminhoArquivoXml), $"Arquivo XML de NF-e não encontrado.")
                            .Adicionar(_ => ValidarTpO(input.HierarquiaNumeroTpO))
                            .Executar();
        }

        /// <summary>
        /// Checks a TpO hierarchy number and, as a side effect, leaves its oid in OidTpONota for
        /// the later integration lookups and the pending and error rows. Returns null when the
        /// value is blank or passes, otherwise the message to show.
        /// </summary>
        private string ValidarTpO(string hierarquiaNumeroTpO)
        {
            // Reset first so a blank or failing value never leaves the oid of an earlier TpO
            // behind.
            OidTpONota = 0;
            if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                // Only hierarchies starting with 1 or 7 are accepted; a value starting with 5 is
                // rejected here before any query.
                if (!hierarquiaNumeroTpO.StartsWith("1") && !hierarquiaNumeroTpO.StartsWith("7"))
                    return $"O TpO da Nota de Comunicação deve ser de Entradas ou Outras Entradas [{hierarquiaNumeroTpO}].";

                var tpo = _dbContext.TPOs.Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO)
                                                .FirstOrDefault();

                // A TpO that is not found gives 0, so the next test covers the not-found case too;
                // oids of 7 or less are treated as not found.
                OidTpONota = tpo?.Oid ?? 0;

                    if(OidTpONota <= 7)
                        return $"TpO {hierarquiaNumeroTpO} não encontrado.";

                    // tpo is non-null here because its oid passed the previous test.
                    if(!tpo.AceitaLancamento)
                        return $"TpO {hierarquiaNumeroTpO} não aceita lançamento.";

                    var integracoesTpONota = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput
                    {
                        TpOOid = OidTpONota,
                        TpOIntegracaoOid = new[] { TpOIntegracao.INTEGRARFATURAMENTO,
                        37579 },
                    }, _dbContext).RBang();

                    // The INTEGRARFATURAMENTO value must be S in any letter case; a missing row
                    // yields null and also fails.
                    if (integracoesTpONota.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO)
                                            .Select(x => x.Valor)
                                            .FirstOrDefault()?.ToUpper() != "S")
                        return $"TpO {hierarquiaNumeroTpO} não integra com faturamento.";                                     
                    
            }
            return null;
        }
        /// <summary>
        /// Holds the main import flow. Document errors and missing files are caught and returned as
        /// occurrences; any other exception is recorded and rethrown.
        /// </summary>
        private ImportarXmlNfOutput _ContinuarAposValidacoes(ImportarXmlNfInput input)
        {
            ImportarXmlNfOutput output = new ();
            // Start empty so the catch blocks can log the error even when it happens before filial
            // or supplier are resolved.
            string filialXml = "";
            int oidFornecedorXml = 0;

            try
            {
                //Ler o arquivo ou fazer a conversão do Text
                var texto = !string.IsNullOrWhiteSpace(input.TextoXml) ? input.TextoXml : File.ReadAllText(input.CaminhoArquivoXml);
                
                //Extrair os dados da nota do XML
                NotaXml = new NFComXmlExtractor().Extract(texto);

                // Set before the checks below so even a rejected note reports its key.
                output.ChaveAcesso = NotaXml?.ChaveAcesso;

                NotaFiscal = new NotaFiscalEntradaSalvar();

                // Every later step, including the pending lookup and the duplicate check, is keyed
                // by the access key, so a note without one stops here.
                if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
                    throw new DocumentoFiscalXmlException($"XML não possui a chave de acesso da Nota de Comunicação! [{input.CaminhoArquivoXml}]");

                // Only model 62 is accepted; any other model is reported with its key.
                if (NotaXml.Modelo != "62")
                    throw new DocumentoFiscalXmlException($"XML não corresponde a uma NF-e de Comunicação! [{NotaXml.ChaveAcesso}]");

                // A blank destination CNPJ means the note went to a CPF, which cannot be a filial;
                // the message shows that CPF formatted.
                if (string.IsNullOrEmpty(NotaXml.Destinatario.Cnpj))
                    throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Destinatario.Cpf)}. [{NotaXml.ChaveAcesso}]");

                // A NUMORD greater than 0 in the entry complement for this key means the note was
                // already posted.
                if (ExecutarSQL.ObterColuna<int>("NUMORD", "COMPLEMENTONFENTRA", "CHAVEDEACESSONFE", NotaXml.ChaveAcesso, _dbContext) > 0)
                    throw new DocumentoFiscalXmlException($"NF-e já lançada no sistema. [{NotaXml.ChaveAcesso}]");

                // Must be loaded before the filial, supplier and TpO lookups, which all read
                // earlier user solutions from this list.
                PendenciasPreExistentes = (from p1 in _dbContext.ImportacaoXmlNfPendenciaDetalhes
                                            join p2 in _dbContext.ImportacaoXmlNfPendencias on p1.ImportacaoXmlNfPendenciaId equals p2.Id
                                            where p2.ChaveAcesso == NotaXml.ChaveAcesso
                                            select p1).ToList();

                #region Validações

                // Returns null when the filial became a pending issue; then the permission check
                // below is skipped.
                filialXml = ObterFilialXml();

                if (!string.IsNullOrWhiteSpace(filialXml) && !_autorizacaoUsuario.ValidarPermissaoFiliais(filialXml))
                {
                    throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Usuário sem permissão à filial {filialXml}. [{NotaXml.ChaveAcesso}]");
                }

                // Returns 0 when the supplier became a pending issue.
                oidFornecedorXml = ObterFornecedorXml();

                string tpoNotaFiscal = input.HierarquiaNumeroTpO;
                // Without a TpO in the input, the pipeline's ValidarTpO left OidTpONota at 0, so
                // it is resolved here from an earlier solution or the supplier parameter and then
                // validated the same way as an input value.
                if (string.IsNullOrWhiteSpace(tpoNotaFiscal))
                {
                    tpoNotaFiscal = ObterTpOParaImportacao(oidFornecedorXml);

                    if (!string.IsNullOrWhiteSpace(tpoNotaFiscal))
                    {
                        string mensagemErro = ValidarTpO(tpoNotaFiscal);
                        
                        if (!string.IsNullOrWhiteSpace(mensagemErro))
                            throw new DocumentoFiscalXmlException(mensagemErro);
                    }
                }

                var integracoesTpO = new List<ValorIntegracaoTpOOutput>();
                // Integration values are read only for a known TpO; with an empty list the header
                // gets natureza 0, false flags and the fallback CFOP, and no fiscal book entry is
                // made.
                if (OidTpONota > 7)
                    integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput
                    {
                        TpOOid = OidTpONota,
                        TpOIntegracaoOid = new[] { 19275,
                        TpOIntegracao.INTEGRARLIVROSFISCAIS,
                        TpOIntegracao.INTEGRARCONTAPAGAR,
                        TpOIntegracao.CONTABILIDADEGERAL,
                        TpOIntegracao.CFODEFAULT },
                    }, _dbContext).RBang();

                #endregion

                // Any pending issue from filial, supplier or TpO blocks posting; the note is saved
                // with its XML text so a later run can resume once the user answers.
                if (Pendencias.Count > 0)
                {
                    output.Ocorrencias = Ocorrencias;
                    output.AguardandoResolverPendencias = true;
                    GravarPendencias(filialXml, oidFornecedorXml, texto);
                }
                else
                {
                    // The order matters: the document of origin reads the header, the fiscal books
                    // read the header, and the payable copies the document of origin.
                    MontarCapaNF(filialXml, oidFornecedorXml, tpoNotaFiscal, integracoesTpO);

                    MontarComplementoNota();

                    MontarComplementoFaturamento();

                    MontarDocDeOrigem();

                    // Same S test in any letter case as the other integration flags; a missing row
                    // means no fiscal book entry.
                    bool integraLivros = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS)
                                                    .Select(x => x.Valor)
                                                    .FirstOrDefault()?.ToUpper() == "S";

                    MontarLivrosFiscais(integraLivros);

                    MontarDadosNotaTributos();

                    MontarContaAPagar();

                    GravarNotaFiscal();

                    output.ImportacaoComSucesso = true;
                    // Read after saving so the order number assigned during persistence is
                    // returned.
                    output.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
                }
            }
            catch (DocumentoFiscalXmlException exDoc)
            {
                // Document errors are expected outcomes: the message is returned, not rethrown.
                var detalhesErro = ObterStackTraceCompleta.Obter(exDoc);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = exDoc.Message
                });
                // In automatic mode nobody sees the output, so the error is also stored as a row.
                if (input.ModoAutomatico)
                    GravarErro(exDoc.Message, filialXml, oidFornecedorXml, detalhesErro);

                output.Ocorrencias = Ocorrencias;
            }
            catch (FileNotFoundException exDoc)
            {
                // A file that disappears between validation and reading lands here rather than in
                // the generic handler, so it is returned instead of rethrown.
                var detalhesErro = ObterStackTraceCompleta.Obter(exDoc);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = exDoc.Message,
                    Detalhes = detalhesErro,
                });
                if (input.ModoAutomatico)
                    GravarErro(exDoc.Message, filialXml, oidFornecedorXml, detalhesErro);

                output.Ocorrencias = Ocorrencias;
            }
            catch (Exception ex)
            {
                // Unexpected errors are recorded the same way, then rethrown with their original
                // stack.
                var detalhesErro = ObterStackTraceCompleta.Obter(ex);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = ex.Message,
                    Detalhes = detalhesErro,
                });
                if (input.ModoAutomatico)
                    GravarErro(ex.Message, filialXml, oidFornecedorXml, detalhesErro);

                throw;
            }

            return output;
        }

        private void MontarCapaNF(string codigoFilial,
                                  int oidFornecedor,
                                  string hierarquiaNumeroTpO,
                                  List<ValorIntegracaoTpOOutput> integracoesTpO)
        {
            #region Capa

            // Entry date equals emission date. DataEmissao and ValorTotalNota are read with
            // .Value, so a note missing either throws InvalidOperationException and reaches the
            // generic handler. The number is left-padded, e.g. "123" becomes "000123"; longer
            // numbers stay as they are.
            NotaFiscal.CapaNF = new NotaFiscalEntrada
            {
                NumeroNota = NotaXml.Numero?.PadLeft(6, '0'),
                Serie = NotaXml.Serie,
                DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date,
                DataChegada = NotaXml.DataEmissao.Value.DateTime.Date,
                CodigoFilial = codigoFilial,
                OidFornecedor = oidFornecedor,
                TPO = hierarquiaNumeroTpO,
                ValorContabil = NotaXml.Totais.ValorTotalNota.Value,
                ValorOutrosIcms = NotaXml.Totais.ValorTotalNota.Value, //Como as notas de Comunicação não tem validação de ICMS (Pela duplicidade do MDFe), preenche o mesmo do Valor
                CodigoNaturezaOperacao = integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275).Select(x => x.Valor).FirstOrDefault()?.ToInt32() ?? 0,
                IntegracaoContabilidadeGeral = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                IntegracaoContaPagar = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARCONTAPAGAR).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                CFOP = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CFODEFAULT).Select(x => x.Valor).FirstOrDefault() ?? "", //Pega do TPO
                IntegracaoEstoque = "0",
                Atualizado = true,
                CustoMedio = false,
                Integrado = false,
                EspecieDocumento = "NF",
                Estado = NotaXml.Destinatario.Endereco.Uf,
                ModeloNF = "62",
            };
            // When the TpO has no default CFOP the header falls back to 1303.
            if (String.IsNullOrWhiteSpace(NotaFiscal.CapaNF.CFOP))
            {
                NotaFiscal.CapaNF.CFOP = "1303";
            }
            // When the XML has no destination UF, the state is taken from the filial's commercial
            // address, or left empty if none is found.
            if (String.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado))
            {
                NotaFiscal.CapaNF.Estado = new ObterEnderecosPessoa().Executar(new ObterEnderecosPessoaInput
                {
                    CodigoFilial = codigoFilial,
                    OidClassificacaoEndereco = new[] { Oid.Classificacao.Endereco.COMERCIAL },
                    RetornarSomenteUm = true,
                }, _dbContext).RBang().FirstOrDefault()?.SiglaUF ?? "";
            }
            #endregion
        }

        private void MontarComplementoNota()
        {
            #region Complemento Nota

            // ValorFornecido falls back to 0 when the totals or the product value are missing.
            NotaFiscal.ComplementoNF = new ComplementoNotaFiscalEntrada
            {
                ChaveDeAcessoNFe = NotaXml.ChaveAcesso,
                FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml,
                FlagPisCofins = 0,
                FlagEmissao = 1,
                ValorFornecido = NotaXml.Totais?.ValorProdutos ?? 0
            };
            
            #endregion
        }

        private void MontarComplementoFaturamento()
        {
            #region Complemento Faturamento

            // The emitter's legal name is preferred, with the trade name as fallback. The full
            // address line joins the parts, e.g. "Rua A", "10", "Sala 2" gives "Rua A, 10 - Sala
            // 2", and without a number gives "Rua A - Sala 2".
            NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento
            {
                RazaoSocial = !string.IsNullOrWhiteSpace(NotaXml.Emitente.RazaoSocial) ? NotaXml.Emitente.RazaoSocial.Trim() : NotaXml.Emitente.NomeFantasia?.Trim(),
                Cgc = NotaXml.Emitente.Cnpj?.FormatarCpfOuCnpj(),
                TipoPessoa = TipoPessoa.JURIDICA,
                InscricaoEstadual = NotaXml.Emitente.InscricaoEstadual,
                Endereco = NotaXml.Emitente.Endereco.Logradouro?.Trim() + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Numero) ? "" : ", " + NotaXml.Emitente.Endereco.Numero?.Trim()) + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Complemento) ? "" : " - " + NotaXml.Emitente.Endereco.Complemento?.Trim()),
                Logradouro = NotaXml.Emitente.Endereco.Logradouro?.Trim(),
                Numero = NotaXml.Emitente.Endereco.Numero?.Trim(),
                Complemento = NotaXml.Emitente.Endereco.Complemento?.Trim(),
                Bairro = NotaXml.Emitente.Endereco.Bairro?.Trim(),
                Cep = NotaXml.Emitente.Endereco.Cep?.Trim(),
                Cidade = NotaXml.Emitente.Endereco.Municipio?.Trim(),
                Estado = NotaXml.Emitente.Endereco.Uf?.Trim()?.ToUpper(),
            };

            #endregion
        }

        /// <summary>
        /// Must run after MontarCapaNF, since the single book entry copies number, series,
        /// supplier, CFOP, natureza and the other ICMS value from the header.
        /// </summary>
        private void MontarLivrosFiscais(bool integraLivros)
        {
            #region Livros Fiscais

            NotaFiscal.LivrosFiscais = new List<NotaFiscalEntradaCfo>();
            if (integraLivros == true)
            {
                NotaFiscal.LivrosFiscais.Add(new()
                {
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    OidFornecedor = NotaFiscal.CapaNF.OidFornecedor,
                    CodigoFiscalOperacao = NotaFiscal.CapaNF.CFOP,
                    CodigoNaturezaOperacao = NotaFiscal.CapaNF.CodigoNaturezaOperacao,
                    ValorOutrosIcms = NotaFiscal.CapaNF.ValorOutrosIcms, //Como as notas de Comunicação não tem validação de ICMS (Pela duplicidade do MDFe), preenche o mesmo do Valor

                });
            }
            #endregion
        }

        private void MontarDadosNotaTributos()
        {
            #region Tributos

            // IBS and CBS totals stay null when the XML has no such group; deferral totals are
            // fixed at zero.
            NotaFiscal.Tributos = new DadosNotaTributos
            {
                PercentualRedutor = NotaXml.CompraGovernamental?.PercentualRedutor,
                TipoEnteGovernamental = NotaXml.CompraGovernamental?.TipoEnteGovernamental?.ToByte(),
                TipoOperacaoGovernamental = NotaXml.CompraGovernamental?.TipoOperacaoGovernamental?.ToByte(),
                CodigoMunicipioFatoGeradorIBS = NotaXml.CodigoMunicipioFatoGerador?.ToInt32(),
                TotalBaseCalculoIBSCBS = NotaXml.Totais.IbsCbs?.BaseCalculo,
                TotalCBS = NotaXml.Totais.IbsCbs?.ValorCbs,
                TotalIBS = NotaXml.Totais.IbsCbs?.ValorIbsTotal,
                TotalIBSEstado = NotaXml.Totais.IbsCbs?.ValorIbsUf,
                TotalIBSMunicipio = NotaXml.Totais.IbsCbs?.ValorIbsMunicipal,
                TotalNotaFiscal = NotaXml.Totais.ValorTotalNota,
                TotalDiferimentoCBS = 0,
                TotalDiferimentoEstado = 0,
                TotalDiferimentoMunicipio = 0,
            };
            NotaFiscal.Tributos.SetPropertiesDefaultValues();

            #endregion
        }

        /// <summary>
        /// Must run after MontarCapaNF. The destination and TpO oids are looked up from the
        /// header's filial code and TpO hierarchy, and the document value equals the note total.
        /// </summary>
        private void MontarDocDeOrigem()
        {
            #region Doc. de Origem

            NotaFiscal.DocDeOrigem = new DocumentoDeOrigemAPagar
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

            NotaFiscal.ClassificacaoDocDeOrigem = new Classificacao
            {
                CategoriaOid = Oid.Classificacao.Financeiro.DOCUMENTO_DE_ORIGEM_A_PAGAR
            };

            #endregion
        }

        /// <summary>
        /// Must run after MontarDocDeOrigem, whose fields it copies.
        /// </summary>
        private void MontarContaAPagar()
        {
            #region Conta a Pagar

            // A null flag counts as false, leaving ContaAPagar null.
            if (NotaFiscal.CapaNF.IntegracaoContaPagar.GetValueOrDefault())
            {
                // The due date becomes midnight of the XML due date, or null when absent;
                // Faturamento itself is dereferenced, so it must be present. The payable is
                // created as open and confirmed.
                NotaFiscal.ContaAPagar = new ContaAPagar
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
                    Vencimento = NotaXml.Faturamento.DataVencimento?.ToDateTime(new TimeOnly(0, 0, 0)),
                    CodigoBarra = NotaXml.Faturamento.CodigoBarras,
                    SituacaoOid = Oid.Situacao.ABERTO,
                    SituacaoPrevisao = SituacaoPrevisao.Confirmado,
                };
            }
            #endregion
        }

        #region Métodos

        /// <summary>
        /// Resolves the filial code from an earlier user solution, else by the destination CNPJ.
        /// Returns the code, throws when no filial has that CNPJ, and queues a pending issue and
        /// returns null when filiais were found but none was chosen.
        /// </summary>
        private string ObterFilialXml()
        {
            var pendenciaPreExistente = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FILIAL").FirstOrDefault();

            // A solution counts only if it is a number above 7; anything else falls through to the
            // CNPJ search.
            if (pendenciaPreExistente != null && !string.IsNullOrWhiteSpace(pendenciaPreExistente.Solucao) && pendenciaPreExistente.Solucao.ToInt32() > 7)
            {
                // The stored solution is a filial oid, turned here into its code.
                var codigoFilialPreExistente = ExecutarSQL.ObterColuna<string>("FILIAL", "FILIAL_R", "OID", pendenciaPreExistente.Solucao.ToInt32(), _dbContext);
                if (!string.IsNullOrWhiteSpace(codigoFilialPreExistente))
                    return codigoFilialPreExistente;

                // Por alguma razão a filial não foi localizada, limpar as variaveis para tentar localizar novamente
                IdPendenciasRemover.Add(pendenciaPreExistente.Id);
                pendenciaPreExistente = null;
            }

            // Define a filial e caso dê erro, apresenta a mensagem de erro customizada
            var resultadoFilial = new ObterFilialXmlNFe().Executar(NotaXml.Destinatario.Cnpj, _dbContext).RBang();

            // When the search settles on a filial, any earlier FILIAL detail is no longer needed
            // and is marked for deletion.
            if (resultadoFilial.FilialEscolhida != null)
            {
                if (pendenciaPreExistente != null)
                    IdPendenciasRemover.Add(pendenciaPreExistente.Id);

                return resultadoFilial.FilialEscolhida.Codigo;
            }
            else if ((resultadoFilial.FiliaisLocalizadas?.Count ?? 0) == 0)
            {
                throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Destinatario.Cnpj)}. [{NotaXml.ChaveAcesso}]");
            }

            // Reuses the earlier detail when there is one, so saving updates it instead of adding
            // a duplicate.
            pendenciaPreExistente = ImportacaoXmlHelper.MontarPendenciaFilial(pendenciaPreExistente, NotaXml.Destinatario.Cnpj, NotaXml.Destinatario.RazaoSocial);
            Pendencias.Add(pendenciaPreExistente);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaPreExistente.Mensagem,
            });
            
            return null;
        }

        /// <summary>
        /// Resolves the supplier oid from an earlier user solution, else by the emitter's CNPJ.
        /// Exactly one match is accepted; zero or several queue a pending issue and return 0.
        /// </summary>
        private int ObterFornecedorXml()
        {
            var pendenciaPreExistente = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FORNECEDOR").FirstOrDefault();
            // As for the filial, only a numeric solution above 7 is considered.
            if (pendenciaPreExistente != null && !string.IsNullOrWhiteSpace(pendenciaPreExistente.Solucao) && pendenciaPreExistente.Solucao.ToInt32() > 7)
            {
                // The solution is used only if that supplier still exists.
                if (ExecutarSQL.ObterColuna<int>("OID", "FORNECEDOR_R", "OID", pendenciaPreExistente.Solucao.ToInt32(), _dbContext) > 0)
                    return pendenciaPreExistente.Solucao.ToInt32();

                // Por alguma razão o fornecedor não foi localizado, limpar as variaveis para tentar localizar novamente
                IdPendenciasRemover.Add(pendenciaPreExistente.Id);
                pendenciaPreExistente = null;
            }

            // Verificar se localiza pelo CNPJ
            var fornecedoresLocalizados = ExecutarSQL.ObterColunaList<int>("OID", "FORNECEDOR_R", "IDENTIFICADOR", NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext, "");
            // Ambiguous CNPJs, with two or more suppliers, are left to the user like an unknown
            // one.
            if (fornecedoresLocalizados.Count == 1)
            {
                if (pendenciaPreExistente != null)
                    IdPendenciasRemover.Add(pendenciaPreExistente.Id);

                return fornecedoresLocalizados[0];
            }

            // Carries the emitter's names and state registration so the user can pick or register
            // the supplier.
            pendenciaPreExistente = ImportacaoXmlHelper.MontarPendenciaFornecedor(pendenciaPreExistente, NotaXml.Emitente.Cnpj, NotaXml.Emitente.NomeFantasia, NotaXml.Emitente.RazaoSocial, NotaXml.Emitente.InscricaoEstadual, "");
            Pendencias.Add(pendenciaPreExistente);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaPreExistente.Mensagem,
            });

            return 0;
        }

        /// <summary>
        /// Order of resolution: a prior user resolution, then the supplier parameter
        /// "TPO_IMPORTACAO_NFCOM" (stored as a TpO oid), then a pending issue. With no supplier
        /// resolved and no supplier pending issue queued there is nothing to configure from, so it
        /// throws.
        /// </summary>
        private string ObterTpOParaImportacao(int oidFornecedor)
        {
            // The stored solution is a TpO oid; it is set into OidTpONota here, but the caller's
            // ValidarTpO looks it up again from the hierarchy it returns.
            var pendenciaPreExistente = PendenciasPreExistentes.Where(x => x.TipoPendencia == "TPO").FirstOrDefault();
            if (pendenciaPreExistente != null && !string.IsNullOrWhiteSpace(pendenciaPreExistente.Solucao) && pendenciaPreExistente.Solucao.ToInt32() > 7)
            {
                // Verifica se o TPO existe                
                string tpoRetorno = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", pendenciaPreExistente.Solucao.ToInt32(), _dbContext);
                if (!string.IsNullOrWhiteSpace(tpoRetorno))
                {
                    OidTpONota = pendenciaPreExistente.Solucao.ToInt32();
                    return tpoRetorno;
                }

                // Por alguma razão o TPO não foi localizado, limpar as variaveis para tentar localizar novamente
                IdPendenciasRemover.Add(pendenciaPreExistente.Id);
                pendenciaPreExistente = null;
                
            }
            // The supplier parameter and the TpO pending issue both need a resolved supplier.
            if (oidFornecedor > 7)
            {
                var tpOFornecedor = new ObterParametros().Executar(new ObterParametroInput
                {
                    OidItem = oidFornecedor,
                    NomeInterno = "TPO_IMPORTACAO_NFCOM",
                }, _dbContext).RBang();
                // The parameter value is parsed with Convert.ToInt32, so a non-numeric value
                // throws FormatException and reaches the generic handler.
                var oidTpOParametro = tpOFornecedor.Valor;
                if (!string.IsNullOrWhiteSpace(oidTpOParametro))
                {
                    // Verifica se o TPO existe                
                    string tpoRetorno = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO", "OID", Convert.ToInt32(oidTpOParametro), _dbContext);
                    if (!string.IsNullOrWhiteSpace(tpoRetorno))
                    {
                        OidTpONota = Convert.ToInt32(oidTpOParametro);
                        return tpoRetorno;
                    }
                }

                // Reached when the parameter is blank or names no existing TpO; the pending detail
                // records the supplier so the user can choose a TpO for it.
                pendenciaPreExistente = ImportacaoXmlHelper.MontarPendenciaTpO(pendenciaPreExistente, TipoImportacaoXmlNf.NFCom, oidFornecedor, NotaXml.Emitente.Cnpj, ExecutarSQL.ObterNome(oidFornecedor, _dbContext), NotaXml.Emitente.RazaoSocial, null);
                Pendencias.Add(pendenciaPreExistente);
                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
                {
                    TipoOcorrencia = "PENDENCIA",
                    Descricao = pendenciaPreExistente.Mensagem,
                });
            }
            else if (!Pendencias.Any(x => x.TipoPendencia == "FORNECEDOR"))
            {
                throw new DocumentoFiscalXmlException("O TpO da NFCom não foi configurado nem informado.");
            }

            return "";
        }

        /// <summary>
        /// Saves the pending header, its details and the deletions of obsolete details in one
        /// transaction, updating the header and details stored for the key by earlier runs.
        /// </summary>
        private void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
        {
            //Verificar se já há pendência gravada anteriormente, se houver criar a variável e atualizar
            var pendencia = _dbContext.ImportacaoXmlNfPendencias.Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso).FirstOrDefault();

            if (pendencia == null)
            {
                pendencia = new ImportacaoXmlNfPendencia
                {
                    ChaveAcesso = NotaXml.ChaveAcesso,
                };
            }

            // The existing-header lookup runs before the transaction; all writes run inside it.
            _transaction.BeginTransaction(_dbContext);

            try
            {
                #region Cabeçalho da Pendência
                // Database time is used so all rows share the server clock.
                pendencia.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
                pendencia.TipoNota = "E";
                pendencia.Finalidade = "";
                pendencia.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
                pendencia.Serie = NotaXml.Serie;
                pendencia.ModeloNF = NotaXml.Modelo;
                pendencia.DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date;
                pendencia.Valor = NotaXml.Totais.ValorTotalNota.Value;
                // A pending filial arrives as null and is stored as an empty string.
                pendencia.CodigoFilial = codigoFilial ?? "";
                pendencia.TpOOid = OidTpONota;
                pendencia.TextoXml = xml;
                pendencia.ArquivoXml = ArquivoXml;
                pendencia.EmitenteOid = oidEmitente;

                // A header from an earlier run is updated; a new one is saved at once so its Id is
                // available to link the detail rows below.
                if (pendencia.Id > 0)
                    _dbContext.ImportacaoXmlNfPendencias.Update(pendencia);
                else
                {
                    _dbContext.ImportacaoXmlNfPendencias.Add(pendencia);
                    _dbContext.SaveChanges();
                }
                #endregion

                foreach (var item in Pendencias)
                {
                    item.ImportacaoXmlNfPendenciaId = pendencia.Id;
                    // Details reused from an earlier run have an Id and are updated; new ones are
                    // added.
                    if (item.Id > 0)
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(item);
                    else
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(item);
                }

                foreach (var id in IdPendenciasRemover)
                {
                    // Only ids found among the earlier details can be deleted; others are ignored.
                    var pendenciaRemover = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();
                    if (pendenciaRemover != null)
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendenciaRemover);
                }

                // One save writes the header update, the details and the deletions together before
                // commit.
                _dbContext.SaveChanges();

                _transaction.Commit();
            }
            catch (Exception)
            {
                // Any failure undoes the whole pending write and is rethrown to the caller.
                _transaction.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Stores one error row for automatic mode, inside its own transaction.
        /// </summary>
        private void GravarErro(string mensagem, string codigoFilial, int oidEmitente, string detalhes)
        {
            // Clears entities tracked by the failed attempt so this SaveChanges writes only the
            // error row.
            _dbContext.ChangeTracker.Clear();
            _transaction.BeginTransaction(_dbContext);

            try
            {
                var dataHora = new ObterDataHoraBD().Executar(_dbContext);

                // NotaXml can be null when reading or extraction failed, so each note field falls
                // back to an empty value and the emission date to the processing date. The message
                // is cut to 500 characters, e.g. a 620-character message keeps its first 500.
                var erro = new ImportacaoXmlNfErro
                {
                    TipoNota = "E",
                    DataProcessamento = dataHora,
                    Finalidade = NotaXml?.FinalidadeEmissao ?? "",
                    Filial = codigoFilial ?? "",
                    NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
                    ModeloNF = NotaXml?.Modelo ?? "",
                    Serie = NotaXml?.Serie ?? "",
                    DataEmissao = NotaXml?.DataEmissao?.DateTime.Date ?? dataHora.Date,
                    Valor = NotaXml?.Totais?.ValorTotalNota ?? 0,
                    ChaveAcesso = NotaXml?.ChaveAcesso ?? "",
                    TpOOid = OidTpONota,
                    EmitenteOid = oidEmitente,
                    Mensagem = mensagem?.Length > 500 ? mensagem.Substring(0, 500) : mensagem,
                    Detalhes = detalhes,
                    ArquivoXml = ArquivoXml,
                };

                _dbContext.ImportacaoXmlNfErros.Add(erro);

                _dbContext.SaveChanges();

                _transaction.Commit();
            }
            catch (Exception)
            {
                // A failure while logging is rolled back and rethrown, replacing the exception
                // being handled by the caller.
                _transaction.Rollback();
                throw;
            }
        }

        #endregion
    }
}
