/*
 * Imports an NF-e credit note XML as an outgoing fiscal note, or records what is still unresolved
 * so the import can be run again later. Executar resets the per-call state, checks the input and
 * any TpO supplied, then _ContinuarAposValidacoes reads and checks the XML and resolves the
 * branch, customer, TpO, products and units. Each lookup first tries a solution stored on a
 * pending item saved earlier for the same access key, and adds a new pending item when it finds no
 * match. If any pending item exists, GravarPendencias stores them with the XML text. Otherwise the
 * remaining parts are built and GravarNotaFiscal is called. All steps share the instance
 * properties, so one instance must not run two imports at the same time.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.TPO;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFeImporter;
using Enterprise.Utilitarios.NFeImporter.Contracts;
using Enterprise.Utils;
using Enterprise.Validacoes;
using GalraRo.Core;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Importa XML de NF-e Complemental de Crédito de Saída
    /// </summary>
    public partial class ImportarXmlNFeCreditoSaida
    {
        /// <summary>
        /// Used only to check that the current user may access the branch found in the XML.
        /// </summary>
        private readonly Seguranca.IAutorizacaoUsuarioServices _autorizacaoUsuario;

        /// <summary>
        /// Set again on every Executar call, before validation, because ValidarTpO already queries
        /// the database.
        /// </summary>
        private EnterpriseDBContext _dbContext { get; set; }
        private ITransactionContext _transaction { get; set; }

        /// <summary>
        /// Trimmed path of the input file, copied into pending and error records. It is null when
        /// the XML comes as text.
        /// </summary>
        private string ArquivoXml { get; set; }

        /// <summary>
        /// Pendências identificadas na importação atual
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }

        /// <summary>
        /// Todas as pendências pré-existentes referenciando a mesma chave de acesso
        /// </summary>
        private List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }
        /// <summary>
        /// Ids of earlier pending details whose stored solution no longer applies or is no longer
        /// needed. GravarPendencias deletes only those that are also found in
        /// PendenciasPreExistentes.
        /// </summary>
        private List<int> IdPendenciasRemover { get; set; }

        /// <summary>
        /// XML da Nota importado
        /// </summary>
        private NotaFiscalImportada NotaXml { get; set; }

        /// <summary>
        /// Nota Fiscal e seus itens a serem gravados na base de dados pelo repositorio
        /// </summary>
        private NotaFiscalSaidaSalvar NotaFiscal { get; set; }

        /// <summary>
        /// OID do TpO da Nota que foi definido
        /// </summary>
        private int OidTpONota { get; set; }

        /// <summary>
        /// Ocorrencias na importação da Nota
        /// </summary>
        private List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

        /// <summary>
        /// Finds the order number of an earlier note by its access key. The table searched depends
        /// on the type: "E" uses the entry complement table and any other value uses the exit one.
        /// A blank key returns 0 without running a query. MontarReferencias uses 0 to mean that
        /// nothing was referenced or found.
        /// </summary>
        private Func<string, string, EnterpriseDBContext, int> _ObterNumOrdPelaChave = new Memoize<string, string, EnterpriseDBContext, int>((chaveRef, tipoNotaRef, dbContext) =>
        {
            if (!string.IsNullOrWhiteSpace(chaveRef))
            {
                return ExecutarSQL.ObterColuna<int>("NUMORD", tipoNotaRef == "E" ? "COMPLEMENTONFENTRA" : "COMPLEMENTONFSAIDA", "CHAVEDEACESSONFE", chaveRef, dbContext);
            }

            return 0;
        })._();

        /// <summary>
        /// Construtor
        /// </summary>
        public ImportarXmlNFeCreditoSaida(Seguranca.IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            // The instance keeps per-import state in its properties, so only the authorization
            // service is injected here.
            _autorizacaoUsuario = autorizacaoUsuarioServices;
        }

        /// <summary>
        /// Returns the import result wrapped in ResultadoOperacao; expected problems with the note
        /// are reported as occurrences in that result, not as exceptions.
        /// </summary>
        public ResultadoOperacao<ImportarXmlNfOutput> Executar(ImportarXmlNfInput input, EnterpriseDBContext dbContext)
        {
            // The context must be assigned before validation runs, because ValidarTpO reads TPOs
            // through it.
            _dbContext = dbContext;
            _transaction = new TransactionContext();

            // Fresh lists on each call, so pending items and occurrences from an earlier run on
            // the same instance do not leak into this one.
            Pendencias = new List<ImportacaoXmlNfPendenciaDetalhe>();
            IdPendenciasRemover = new List<int>();
            Ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();

            NotaXml = null;
            NotaFiscal = null;

            // Trimmed here and saved in pending and error records. The file itself is read later
            // from the untrimmed input path.
            ArquivoXml = input?.CaminhoArquivoXml?.Trim();

            // Validation runs first, and the import runs only after the checks pass.
            // ExecutarParaObterResultadoOperacao turns the outcome into the returned result.
            return Utils.ExecutarParaObterResultadoOperacao.Executar(input, _input => _ExecutarValidacoes(input), _input => _ContinuarAposValidacoes(input));
        }

        /// <summary>
        /// Exactly one of file path or XML text must be given. A given path must exist on disk.
        /// ValidarTpO returns null when it passes and an error message when it fails.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
        {
            return new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !string.IsNullOrWhiteSpace(input.TextoXml),
                    "Informe o caminho do arquivo XML ou o texto XML.")
                .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || string.IsNullOrWhiteSpace(input.TextoXml),
                    "Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos.")
                .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || File.Exists(input.CaminhoArquivoXml),
                    "Arquivo XML de NF-e não encontrado.")
                .Adicionar(_ => ValidarTpO(input.HierarquiaNumeroTpO))
                .Executar();
        }

        /// <summary>
        /// Checks a TpO given by hierarchy number and returns an error message, or null when it
        /// passes. As a side effect it sets OidTpONota, which later decides whether TpO
        /// integrations are loaded and is saved with pending and error records.
        /// </summary>
        private string ValidarTpO(string hierarquiaNumeroTpO)
        {
            // Cleared first, so a blank hierarchy number passes with an oid of 0 and the TpO is
            // resolved later by ObterTpOParaImportacao.
            OidTpONota = 0;

            if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                // Only hierarchy numbers starting with "8" are accepted. The message calls these
                // other outgoing operations.
                if (!hierarquiaNumeroTpO.StartsWith("8"))
                {
                    return "O TpO da Nota de Crédito deve ser de outras saídas.";
                }

                var tpo = _dbContext.TPOs.Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO).FirstOrDefault();
                // A missing TpO gives 0, and any oid of 7 or less is reported as not found. This
                // is why tpo cannot be null at the AceitaLancamento check.
                OidTpONota = tpo?.Oid ?? 0;

                if (OidTpONota <= 7)
                {
                    return "TpO " + hierarquiaNumeroTpO + " não encontrado.";
                }

                if (!tpo.AceitaLancamento)
                {
                    return "TpO " + hierarquiaNumeroTpO + " não aceita lançamento.";
                }

                var valoresIntegracoes = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput()
                {
                    TpOOid = OidTpONota,
                    TpOIntegracaoOid = new int[] { TpOIntegracao.INTEGRARFATURAMENTO, 37579 }
                }, _dbContext, true).RBang();

                // A missing integration value gives null, which is not "S", so the TpO is
                // rejected.
                if (valoresIntegracoes.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO)
                    .Select(x => x.Valor).FirstOrDefault()?.ToUpper() != "S")
                {
                    return "TpO " + hierarquiaNumeroTpO + " não integra com faturamento.";
                }

                // The value is trimmed and must be exactly "5". A missing value also fails.
                if (valoresIntegracoes.Where(x => x.TpOIntegracaoOid == 37579)
                    .Select(x => x.Valor).FirstOrDefault()?.Trim() != "5")
                {
                    return "TPO deve estar configurado com a Finalidade emissão NF-e = 5.";
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the import after validation. Note-related failures end as "ERRO" occurrences in the
        /// returned output, and any other exception is recorded and then rethrown.
        /// </summary>
        private ImportarXmlNfOutput _ContinuarAposValidacoes(ImportarXmlNfInput input)
        {
            var retornoImportacao = new ImportarXmlNfOutput();

            // Declared outside the try block so the catch blocks can pass whatever was resolved
            // before the failure to GravarErro.
            string codigoFilial = "";
            int oidEmitente = 0;

            try
            {
                // Text given in the input takes priority. Otherwise the file is read, and a
                // FileNotFoundException from that read is handled by its own catch below.
                var textoXml = !string.IsNullOrWhiteSpace(input.TextoXml) ? input.TextoXml : File.ReadAllText(input.CaminhoArquivoXml);
                var extractor = new NFeXmlExtractor();
                NotaXml = extractor.Extract(textoXml);
                retornoImportacao.ChaveAcesso = NotaXml?.ChaveAcesso;
                NotaFiscal = new NotaFiscalSaidaSalvar();

                // The checks below accept only a note with an access key, emission purpose "5",
                // credit type "01", operation type "0" and a recipient CNPJ. Each one throws
                // DocumentoFiscalXmlException with the access key in the message.
                if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
                {
                    throw new DocumentoFiscalXmlException("XML não possui a chave de acesso da Nota de Crédito! [" + input.CaminhoArquivoXml + "]");
                }

                if (NotaXml.FinalidadeEmissao != "5")
                {
                    throw new DocumentoFiscalXmlException("XML não corresponde a uma NF-e de Crédito! [" + NotaXml.ChaveAcesso + "]");
                }

                if (NotaXml.TipoNotaCredito != "01")
                {
                    throw new DocumentoFiscalXmlException("XML não corresponde a uma NF-e de Crédito de multa e juros! [" + NotaXml.ChaveAcesso + "]");
                }

                if (NotaXml.TipoOperacao != "0")
                {
                    throw new DocumentoFiscalXmlException("XML não corresponde a uma entrada! [" + NotaXml.ChaveAcesso + "]");
                }

                // A recipient identified only by a CPF cannot be a branch, so the formatted CPF is
                // shown in the error.
                if (string.IsNullOrEmpty(NotaXml.Destinatario.Cnpj))
                {
                    throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Destinatario.Cpf)}. [{NotaXml.ChaveAcesso}]");
                }

                // An order number above zero in the exit complement table means this access key
                // was already imported.
                if (ExecutarSQL.ObterColuna<int>("NUMORD", "COMPLEMENTONFSAIDA", "CHAVEDEACESSONFE", NotaXml.ChaveAcesso, _dbContext) > 0)
                {
                    throw new DocumentoFiscalXmlException("NF-e já lançada no sistema. [" + NotaXml.ChaveAcesso + "]");
                }

                // Loads every pending detail saved earlier under this access key, by joining each
                // detail to its header. The Obter methods below reuse the solutions stored in
                // them.
                PendenciasPreExistentes = _dbContext.ImportacaoXmlNfPendenciaDetalhes
                    .Join(_dbContext.ImportacaoXmlNfPendencias, p1 => p1.ImportacaoXmlNfPendenciaId, p2 => p2.Id, (p1, p2) => new { p1, p2 })
                    .Where(x => x.p2.ChaveAcesso == NotaXml.ChaveAcesso).Select(x => x.p1).ToList();

                // ObterFilialXml returns null when it adds a pending branch item. The permission
                // check is then skipped until the branch is known.
                codigoFilial = ObterFilialXml();
                if (!string.IsNullOrWhiteSpace(codigoFilial))
                {
                    if (!_autorizacaoUsuario.ValidarPermissaoFiliais(codigoFilial))
                    {
                        throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Usuário sem permissão à filial {codigoFilial}. [{NotaXml.ChaveAcesso}]");
                    }
                }

                oidEmitente = ObterClienteXml();

                // A TpO from the input was already checked during validation. Only a TpO resolved
                // here from an earlier pending item or the customer default is validated again.
                // The empty string returned on the pending path is not validated.
                var hierarquiaNumeroTpO = input.HierarquiaNumeroTpO;
                if (string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                {
                    hierarquiaNumeroTpO = ObterTpOParaImportacao(oidEmitente);
                    if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                    {
                        var mensagemErro = ValidarTpO(hierarquiaNumeroTpO);
                        if (!string.IsNullOrWhiteSpace(mensagemErro))
                        {
                            throw new DocumentoFiscalXmlException(mensagemErro);
                        }
                    }
                }

                var integracoesTpO = new List<ValorIntegracaoTpOOutput>();
                // Integrations are read only when an oid above 7 has been set. Otherwise the empty
                // list makes MontarCapaNF use 0 for the operation nature and false for general
                // accounting.
                if (OidTpONota > 7)
                {
                    integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput()
                    {
                        TpOOid = OidTpONota,
                        TpOIntegracaoOid = new int[] { 19275, TpOIntegracao.INTEGRARLIVROSFISCAIS, TpOIntegracao.CONTABILIDADEGERAL, TpOIntegracao.CFODEFAULT }
                    }, _dbContext, true).RBang();
                }

                // The order matters: MontarItens reads the header's number, series, date, branch
                // and state, and the billing complement's state, so both must be built first.
                MontarCapaNF(codigoFilial, oidEmitente, hierarquiaNumeroTpO, integracoesTpO);
                MontarComplementoFaturamento();
                MontarItens();

                // Any pending item means the note is not saved. The pending items and the XML text
                // are stored so a later run under the same access key can reuse their solutions.
                if (Pendencias.Count > 0)
                {
                    retornoImportacao.Ocorrencias = Ocorrencias;
                    retornoImportacao.AguardandoResolverPendencias = true;
                    GravarPendencias(codigoFilial, oidEmitente, textoXml);
                }
                else
                {
                    // The header CFOP is taken from the first item, which was already adjusted by
                    // TratarCFOP. It is null when the note has no items.
                    NotaFiscal.CapaNF.Cfop = NotaFiscal.Itens.FirstOrDefault()?.Item.CodigoFiscalOperacao;

                    MontarComplementoNota();

                    // Tax books are written only when the INTEGRARLIVROSFISCAIS value is "S",
                    // compared without regard to case.
                    var integraLivros = integracoesTpO
                        .Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS)
                        .Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S";

                    MontarLivrosFiscais(integraLivros);
                    MontarReferencias();
                    MontarDadosNotaTributos();
                    GravarNotaFiscal();

                    retornoImportacao.ImportacaoComSucesso = true;
                    retornoImportacao.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
                }
            }
            catch (DocumentoFiscalXmlException exc)
            {
                // The stack trace is saved only by GravarErro, in automatic mode. The occurrence
                // for this exception type shows just the message.
                var detalhes = Logging.ObterStackTraceCompleta.Obter(exc);

                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = exc.Message
                });

                // In automatic mode the failure is also saved as an import error record, so it
                // stays visible without a caller to read the occurrences.
                if (input.ModoAutomatico)
                {
                    GravarErro(exc.Message, codigoFilial, oidEmitente, detalhes);
                }

                retornoImportacao.Ocorrencias = Ocorrencias;
            }
            catch (FileNotFoundException exc)
            {
                var detalhes = Logging.ObterStackTraceCompleta.Obter(exc);

                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = exc.Message,
                    Detalhes = detalhes
                });

                if (input.ModoAutomatico)
                {
                    GravarErro(exc.Message, codigoFilial, oidEmitente, detalhes);
                }

                retornoImportacao.Ocorrencias = Ocorrencias;
            }
            catch (Exception exc)
            {
                var detalhes = Logging.ObterStackTraceCompleta.Obter(exc);

                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
                {
                    TipoOcorrencia = "ERRO",
                    Descricao = exc.Message,
                    Detalhes = detalhes
                });

                if (input.ModoAutomatico)
                {
                    GravarErro(exc.Message, codigoFilial, oidEmitente, detalhes);
                }

                // Unexpected exceptions still reach the caller after they are recorded, unlike the
                // two handled kinds above, which return the output.
                throw;
            }

            return retornoImportacao;
        }

        /// <summary>
        /// Builds the note header from the XML. DataEmissao and ValorTotalNota are read with
        /// .Value, so both must be present in the XML.
        /// </summary>
        private void MontarCapaNF(string codigoFilial, int oidCliente, string hierarquiaNumeroTpO, List<ValorIntegracaoTpOOutput> integracoesTpO)
        {
            // The note number is padded to six digits, for example "123" becomes "000123". The
            // full note total goes into both the accounting value and the ICMS-exempt value.
            NotaFiscal.CapaNF = new NotaFiscalSaida()
            {
                NumeroNota = NotaXml.Numero?.PadLeft(6, '0'),
                Serie = NotaXml.Serie,
                DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date,
                CodigoFilial = codigoFilial,
                CodigoCliente = oidCliente,
                TPO = hierarquiaNumeroTpO,
                CodigoNaturezaOperacao = integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275).Select(x => x.Valor).FirstOrDefault()?.ToInt32() ?? 0,
                IntegracaoContabilidadeGeral = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
                IntegracaoEstoque = "0",
                ValorContabil = NotaXml.Totais.ValorTotalNota.Value,
                ValorIsentoIcms = NotaXml.Totais.ValorTotalNota.Value,
                EspecieDocumento = "NF",
                Estado = NotaXml.Destinatario.Endereco.Uf,
                ModeloNF = "55",
                Atualizado = true
            };

            // If the XML has no recipient state, the state of the branch's commercial address is
            // used. If that is missing too, the state becomes an empty string.
            if (string.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado))
            {
                NotaFiscal.CapaNF.Estado = new UseCases.Endereco.ObterEnderecosPessoa().Executar(new UseCases.Endereco.ObterEnderecosPessoaInput()
                {
                    CodigoFilial = codigoFilial,
                    OidClassificacaoEndereco = new int[] { Oids.Oid.Classificacao.Endereco.COMERCIAL },
                    RetornarSomenteUm = true
                }, _dbContext).RBang().FirstOrDefault()?.SiglaUF ?? "";
            }
        }

        /// <summary>
        /// Built only on the path without pending items. It links the saved note to the access key
        /// and marks it as a credit note created by XML import.
        /// </summary>
        private void MontarComplementoNota()
        {
            NotaFiscal.ComplementoNF = new ComplementoNotaFiscalSaida()
            {
                ChaveDeAcessoNFe = NotaXml.ChaveAcesso,
                FinalidadeNFe = FinalidadeNFe.NotaCredito,
                FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml
            };
        }

        /// <summary>
        /// Stores the XML issuer's details as the note's counterparty. The corporate name falls
        /// back to the trade name.
        /// </summary>
        private void MontarComplementoFaturamento()
        {
            // The combined address adds the number after a comma and the complement after a dash
            // only when they are filled in, for example "Rua A", "10", "Sala 2" gives "Rua A, 10 -
            // Sala 2".
            NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento()
            {
                RazaoSocial = !string.IsNullOrWhiteSpace(NotaXml.Emitente.RazaoSocial) ? NotaXml.Emitente.RazaoSocial.Trim() : NotaXml.Emitente.NomeFantasia?.Trim(),
                Cgc = NotaXml.Emitente.Cnpj?.FormatarCpfOuCnpj(),
                TipoPessoa = TipoPessoa.JURIDICA,
                InscricaoEstadual = NotaXml.Emitente.InscricaoEstadual,
                Endereco = NotaXml.Emitente.Endereco.Logradouro?.Trim()
                    + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Numero) ? "" : ", " + NotaXml.Emitente.Endereco.Numero?.Trim())
                    + (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Complemento) ? "" : " - " + NotaXml.Emitente.Endereco.Complemento?.Trim()),
                Logradouro = NotaXml.Emitente.Endereco.Logradouro?.Trim(),
                Numero = NotaXml.Emitente.Endereco.Numero?.Trim(),
                Complemento = NotaXml.Emitente.Endereco.Complemento?.Trim(),
                Bairro = NotaXml.Emitente.Endereco.Bairro?.Trim(),
                Cep = NotaXml.Emitente.Endereco.Cep?.Trim(),
                Cidade = NotaXml.Emitente.Endereco.Municipio?.Trim(),
                Estado = NotaXml.Emitente.Endereco.Uf.Trim()?.ToUpper()
            };
        }

        /// <summary>
        /// Builds one item per XML item. Product and unit lookups may add pending items along the
        /// way, and once one exists MontarDadosItemTributos returns empty taxes for the remaining
        /// items.
        /// </summary>
        private void MontarItens()
        {
            // The issuer's state. TratarCFOP compares it with the header state to choose between
            // the in-state and out-of-state CFOP.
            var estadoCliente = NotaFiscal.ComplementoFaturamento.Estado;

            NotaFiscal.Itens = new List<ItemNotaSalvar>();
            NotaFiscal.CapaNF.ItensNota = new List<ItemNotaFiscalSaida>();
            foreach (var itemXml in NotaXml.Itens)
            {
                var produto = ObterProdutoXml(itemXml, NotaXml.Emitente.Cnpj);

                // The item number is padded to five digits, for example 3 becomes "00003". The CST
                // is the first character of the product origin followed by "90", for example
                // origin "1" gives "190". It is "0" when there is no product or no origin.
                var item = new ItemNotaFiscalSaida()
                {
                    Item = itemXml.NumeroItem.ToString().PadLeft(5, '0'),
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    DataEmissao = NotaFiscal.CapaNF.DataEmissao,
                    CodigoFilial = NotaFiscal.CapaNF.CodigoFilial,
                    Preco = itemXml.ValorUnitarioComercial.GetValueOrDefault(),
                    PrecoVendaTabela = itemXml.ValorUnitarioComercial.GetValueOrDefault(),
                    Quantidade = itemXml.QuantidadeComercial.GetValueOrDefault(),
                    EstoqueAtualizado = false,
                    CodigoFiscalOperacao = TratarCFOP(itemXml.Cfop, NotaFiscal.CapaNF.Estado, estadoCliente),
                    CodigoProduto = produto?.CodigoProduto,
                    DigitoVerificador = produto?.DigitoVerificador,
                    CodigoMensagemTributaria = "",
                    CodigoClassificacaoFiscal = produto?.CodigoClassificacaoFiscal,
                    Cst = string.IsNullOrEmpty(produto?.Origem) ? "0" : produto.Origem.Substring(0, 1) + "90"
                };

                item.Unidade = ObterUnidadeProdutoXml(itemXml, produto);

                // The factor is 1 for the product's first unit, FatorConversao for the second,
                // FatorConversao3 for the third, and 0 for any other unit. With no product and no
                // unit, both sides are null, so the first comparison holds and the factor is 1.
                item.FatorConversao = item.Unidade == produto?.Unidade1 ? 1 : item.Unidade == produto?.Unidade2 ? produto?.FatorConversao ?? 0
                    : item.Unidade == produto?.Unidade3 ? produto?.FatorConversao3 ?? 0 : 0;

                // The same complement object is kept on the item and in ItemNotaSalvar, so both
                // refer to one instance.
                item.Complemento = new ItemNotaFiscalSaidaComplemento() { Item = item.Item };

                var tributos = MontarDadosItemTributos(itemXml, item);

                NotaFiscal.Itens.Add(new ItemNotaSalvar()
                {
                    Item = item,
                    Complemento = item.Complemento,
                    Tributos = tributos
                });

                NotaFiscal.CapaNF.ItensNota.Add(item);
            }
        }

        private void MontarLivrosFiscais(bool integraLivros)
        {
            NotaFiscal.LivrosFiscais = new List<NotaFiscalSaidaCfo>();

            if (integraLivros)
            {
                NotaFiscal.LivrosFiscais.Add(new NotaFiscalSaidaCfo()
                {
                    NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                    Serie = NotaFiscal.CapaNF.Serie,
                    CodigoCliente = NotaFiscal.CapaNF.CodigoCliente,
                    CodigoFiscalOperacao = NotaFiscal.CapaNF.Cfop,
                    CodigoNaturezaOperacao = NotaFiscal.CapaNF.CodigoNaturezaOperacao,
                    ValorIsentoIcms = NotaFiscal.CapaNF.ValorIsentoIcms
                });
            }
        }

        /// <summary>
        /// Copies the item's IBS/CBS values from the XML and fills in missing effective rates. Once
        /// any pending item exists it returns an empty object, because the note will not be saved
        /// in this run.
        /// </summary>
        private DadosItemTributos MontarDadosItemTributos(ItemNFe itemXml, ItemNotaFiscalSaida item)
        {
            if (Pendencias.Count > 0)
            {
                return new DadosItemTributos();
            }

            var tributosItem = new DadosItemTributos()
            {
                NumeroItem = item.Item.ToInt32(),

                // IBS/CBS
                CodigoClassificacaoTributariaCBSIBS = itemXml.Impostos.IbsCbs.ClassificacaoTributaria,
                CSTCBSIBS = itemXml.Impostos.IbsCbs.Cst,

                // CBS Federal
                ValorBaseCalculoCBSIBS = itemXml.Impostos.IbsCbs.BaseCalculo,
                PercentualReducaoAliquotaCBS = itemXml.Impostos.IbsCbs.Cbs?.PercentualReducaoAliquota,
                PercentualCBS = itemXml.Impostos.IbsCbs.Cbs?.Aliquota,
                AliquotaEfetivaCBS = itemXml.Impostos.IbsCbs.Cbs?.AliquotaEfetiva,
                ValorCBS = itemXml.Impostos.IbsCbs.Cbs?.Valor,
                PercentualDiferimentoCBS = itemXml.Impostos.IbsCbs.Cbs?.PercentualDiferimento,
                ValorDiferimentoCBS = itemXml.Impostos.IbsCbs.Cbs?.ValorDiferido,

                // IBS Estadual
                ValorIBS = itemXml.Impostos.IbsCbs.ValorIbsTotal,
                PercentualReducaoAliquotaEstado = itemXml.Impostos.IbsCbs.IbsUf?.PercentualReducaoAliquota,
                PercentualIBSEstado = itemXml.Impostos.IbsCbs.IbsUf?.Aliquota,
                AliquotaEfetivaEstado = itemXml.Impostos.IbsCbs.IbsUf?.AliquotaEfetiva,
                ValorIBSEstado = itemXml.Impostos.IbsCbs.IbsUf?.Valor,
                PercentualDiferimentoEstado = itemXml.Impostos.IbsCbs.IbsUf?.PercentualDiferimento,
                ValorDiferimentoEstado = itemXml.Impostos.IbsCbs.IbsUf?.ValorDiferido,

                // IBS Municipal
                PercentualReducaoAliquotaMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.PercentualReducaoAliquota,
                PercentualIBSMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.Aliquota,
                AliquotaEfetivaMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.AliquotaEfetiva,
                ValorIBSMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.Valor,
                PercentualDiferimentoMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.PercentualDiferimento,
                ValorDiferimentoMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.ValorDiferido,

                ChaveAcessoNFeReferenciado = itemXml.DocumentoReferenciado?.ChaveAcesso,
                NumeroItemReferenciado = itemXml.DocumentoReferenciado?.NumeroItem
            };

            // When the XML has no effective rate, it is calculated from the rate and its reduction
            // percentage by CalculadoraCBSIBS, separately for CBS, state IBS and municipal IBS.
            if (!tributosItem.AliquotaEfetivaCBS.HasValue)
            {
                tributosItem.AliquotaEfetivaCBS = CalculadoraCBSIBS.CalcularAliquotaEfetiva(
                    tributosItem.PercentualCBS,
                    tributosItem.PercentualReducaoAliquotaCBS);
            }

            if (!tributosItem.AliquotaEfetivaEstado.HasValue)
            {
                tributosItem.AliquotaEfetivaEstado = CalculadoraCBSIBS.CalcularAliquotaEfetiva(
                    tributosItem.PercentualIBSEstado,
                    tributosItem.PercentualReducaoAliquotaEstado);
            }

            if (!tributosItem.AliquotaEfetivaMunicipio.HasValue)
            {
                tributosItem.AliquotaEfetivaMunicipio = CalculadoraCBSIBS.CalcularAliquotaEfetiva(
                    tributosItem.PercentualIBSMunicipio,
                    tributosItem.PercentualReducaoAliquotaMunicipio);
            }

            // For credit type "02", the CBS and total IBS values move into the adjustment fields
            // and the regular values become zero. MontarDadosNotaTributos sums these adjustment
            // fields.
            if (NotaXml.TipoNotaCredito == "02")
            {
                tributosItem.ValorCBSAjuste = tributosItem.ValorCBS;
                tributosItem.ValorIBSAjuste = tributosItem.ValorIBS;

                tributosItem.ValorCBS = 0;
                tributosItem.ValorIBSEstado = 0;
                tributosItem.ValorIBSMunicipio = 0;
                tributosItem.ValorIBS = 0;
            }

            tributosItem.SetPropertiesDefaultValues();

            return tributosItem;
        }

        /// <summary>
        /// Links the note to the earlier note it credits. The key comes from the note-level
        /// references, or else from the first item that has a referenced key. Type "03" looks among
        /// entry notes and every other type among exit notes.
        /// </summary>
        private void MontarReferencias()
        {
            NotaFiscal.Referencias = new List<ReferenciaNotaFiscalComplementar>();

            var tipoNotaReferencia = NotaXml.TipoNotaCredito == "03" ? "E" : "S";
            var chaveReferencia = NotaXml.DocumentosReferenciados?.FirstOrDefault()?.ChaveAcesso ?? "";

            if (string.IsNullOrWhiteSpace(chaveReferencia))
            {
                chaveReferencia = NotaXml.Itens.Where(x => !string.IsNullOrWhiteSpace(x.DocumentoReferenciado?.ChaveAcesso))
                    .FirstOrDefault()?.DocumentoReferenciado.ChaveAcesso;
            }

            var numOrdReferencia = _ObterNumOrdPelaChave(chaveReferencia, tipoNotaReferencia, _dbContext);
            // A reference key with no matching note stops the import. A note with no reference key
            // at all is saved without a reference.
            if (numOrdReferencia == 0 && !string.IsNullOrWhiteSpace(chaveReferencia))
            {
                throw new DocumentoFiscalXmlException("Importação não pode ser realizada porque a nota referenciada por essa nota de crédito não foi encontrada. Chave de acesso: " + chaveReferencia);
            }
            if (numOrdReferencia > 0)
            {
                // The order number goes in the entry or the exit field according to the reference
                // type, and the other field stays 0.
                NotaFiscal.Referencias.Add(new ReferenciaNotaFiscalComplementar()
                {
                    NumeroOrdemEntrada = tipoNotaReferencia == "E" ? numOrdReferencia : 0,
                    NumeroOrdemSaida = tipoNotaReferencia != "E" ? numOrdReferencia : 0
                });
            }
        }

        /// <summary>
        /// Copies the note-level IBS/CBS totals from the XML. It must run after MontarItens,
        /// because for type "02" it sums the item adjustments.
        /// </summary>
        private void MontarDadosNotaTributos()
        {
            NotaFiscal.Tributos = new DadosNotaTributos()
            {
                TipoNotaFiscalCredito = NotaXml.TipoNotaCredito,
                PercentualRedutor = NotaXml.CompraGovernamental?.PercentualRedutor,
                TipoEnteGovernamental = NotaXml.CompraGovernamental?.TipoEnteGovernamental?.ToByte(),
                TipoOperacaoGovernamental = NotaXml.CompraGovernamental?.TipoOperacaoGovernamental?.ToByte(),
                CodigoMunicipioFatoGeradorIBS = NotaXml.CodigoMunicipioFatoGeradorIbs?.ToInt32(),
                TotalBaseCalculoIBSCBS = NotaXml.Totais.IbsCbs?.BaseCalculo,
                TotalCBS = NotaXml.Totais.IbsCbs?.ValorCbs,
                TotalIBS = NotaXml.Totais.IbsCbs?.ValorIbsTotal,
                TotalIBSEstado = NotaXml.Totais.IbsCbs?.ValorIbsUf,
                TotalIBSMunicipio = NotaXml.Totais.IbsCbs?.ValorIbsMunicipal,
                TotalNotaFiscal = NotaXml.Totais.ValorTotalNota,
                TotalDiferimentoCBS = NotaXml.Totais.IbsCbs?.ValorCbsDiferido,
                TotalDiferimentoEstado = NotaXml.Totais.IbsCbs?.ValorIbsUfDiferido,
                TotalDiferimentoMunicipio = NotaXml.Totais.IbsCbs?.ValorIbsMunicipalDiferido
            };

            // For type "02", the CBS total and the state IBS total become the sums of the item
            // adjustment values. The IBS total is set equal to the state IBS total.
            if (NotaXml.TipoNotaCredito == "02")
            {
                NotaFiscal.Tributos.TotalCBS = NotaFiscal.Itens.Sum(x => x.Tributos.ValorCBSAjuste);
                NotaFiscal.Tributos.TotalIBSEstado = NotaFiscal.Itens.Sum(x => x.Tributos.ValorIBSAjuste);
                NotaFiscal.Tributos.TotalIBS = NotaFiscal.Tributos.TotalIBSEstado;
            }

            NotaFiscal.Tributos.SetPropertiesDefaultValues();
        }

        /// <summary>
        /// Switches the CFOP between in-state (5) and out-of-state (6) according to whether the two
        /// states differ, and keeps the three digits after the first. For example, "5102" with
        /// different states becomes "6102", and "6102" with equal states becomes "5102". Other
        /// CFOPs are returned unchanged.
        /// </summary>
        private string TratarCFOP(string cfop, string estadoFilial, string estadoCliente)
        {
            if (cfop.StartsWith("5") && estadoFilial != estadoCliente)
            {
                return "6" + cfop.Substring(1, 3);
            }

            if (cfop.StartsWith("6") && estadoFilial == estadoCliente)
            {
                return "5" + cfop.Substring(1, 3);
            }

            return cfop;
        }

        /// <summary>
        /// Returns the branch code from an earlier pending item or from the recipient CNPJ. Returns
        /// null after adding a pending item when branches were located but none was chosen. Throws
        /// when no branch matches the CNPJ.
        /// </summary>
        private string ObterFilialXml()
        {
            var pendenciaFilial = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FILIAL").FirstOrDefault();
            // A stored solution counts only when it is a number above 7. It is accepted only if
            // that oid still resolves to a branch in FILIAL_R.
            if (pendenciaFilial != null && !string.IsNullOrWhiteSpace(pendenciaFilial.Solucao) && pendenciaFilial.Solucao.ToInt32() > 7)
            {
                var filialRetida = ExecutarSQL.ObterColuna<string>("FILIAL", "FILIAL_R", "OID", pendenciaFilial.Solucao.ToInt32(), _dbContext);
                if (!string.IsNullOrWhiteSpace(filialRetida))
                {
                    return filialRetida;
                }
                else
                {
                    // The stale pending item is marked for deletion, and the lookup below runs as
                    // if no solution had been stored.
                    IdPendenciasRemover.Add(pendenciaFilial.Id);
                    pendenciaFilial = null; //processar regras para encontrar uma solução
                }
            }

            var filial = new ObterFilialXmlNFe().Executar(NotaXml.Destinatario.Cnpj, _dbContext).RBang();
            if (filial.FilialEscolhida != null)
            {
                // Once the lookup finds the branch, the earlier pending item is no longer needed
                // and is deleted when the pending items are saved.
                if (pendenciaFilial != null)
                {
                    IdPendenciasRemover.Add(pendenciaFilial.Id);
                }

                return filial.FilialEscolhida.Codigo;
            }

            if ((filial.FiliaisLocalizadas?.Count ?? 0) == 0)
            {
                throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Destinatario.Cnpj)}. [{NotaXml.ChaveAcesso}]");
            }
            else
            {
                // Any earlier pending object is passed to the helper, so its existing record can
                // be updated instead of duplicated.
                pendenciaFilial = ImportacaoXmlHelper.MontarPendenciaFilial(pendenciaFilial, NotaXml.Destinatario.Cnpj, NotaXml.Destinatario.RazaoSocial);

                Pendencias.Add(pendenciaFilial);

                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
                {
                    TipoOcorrencia = "PENDENCIA",
                    Descricao = pendenciaFilial.Mensagem
                });
            }

            return null;
        }

        /// <summary>
        /// Returns the TpO hierarchy number and sets OidTpONota. It checks a solution stored on an
        /// earlier pending item first, then the customer's default parameter. Otherwise it adds a
        /// pending item and returns an empty string.
        /// </summary>
        private string ObterTpOParaImportacao(int oidCliente)
        {
            var pendenciaTpO = PendenciasPreExistentes.Where(x => x.TipoPendencia == "TPO").FirstOrDefault();
            // As with the other stored solutions, a value is used only when it is a number above 7
            // that still exists, here in TPO_R. Its oid becomes OidTpONota.
            if (pendenciaTpO != null && !string.IsNullOrWhiteSpace(pendenciaTpO.Solucao) && pendenciaTpO.Solucao.ToInt32() > 7)
            {
                var hierarquiaNumeroTpORetido = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", pendenciaTpO.Solucao.ToInt32(), _dbContext);
                if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpORetido))
                {
                    OidTpONota = pendenciaTpO.Solucao.ToInt32();
                    return hierarquiaNumeroTpORetido;
                }
                else
                {
                    IdPendenciasRemover.Add(pendenciaTpO.Id);
                    pendenciaTpO = null; //processar regras para encontrar uma solução
                }
            }

            // Without an identified customer (oid 7 or less) there is neither a default to read
            // nor a customer to attach a pendency to: the TpO stays blank while the customer is
            // pending, else the missing operation type becomes a hard error.
            if (oidCliente > 7)
            {
                // The default TpO is the value of the TPO_PADRAO_IMPORTACAO_NFE_DEBITO parameter
                // set for this customer, read as a TpO oid.
                var tpoPadraoImportacao = new UseCases.Parametro.ObterParametros().Executar(new UseCases.Parametro.ObterParametroInput()
                {
                    OidItem = oidCliente,
                    NomeInterno = "TPO_PADRAO_IMPORTACAO_NFE_DEBITO"
                }, _dbContext, true).RBang().Valor;

                if (!string.IsNullOrWhiteSpace(tpoPadraoImportacao))
                {
                    var hierarquiaNumeroTpOPadrao = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO", "OID", Convert.ToInt32(tpoPadraoImportacao), _dbContext);
                    // A default whose oid has no hierarchy number in TPO is ignored, and a pending
                    // TpO item is raised instead.
                    if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpOPadrao))
                    {
                        OidTpONota = Convert.ToInt32(tpoPadraoImportacao);
                        return hierarquiaNumeroTpOPadrao;
                    }
                }

                // The pending item records the customer's oid and name and the issuer's CNPJ and
                // corporate name, so the TpO can be chosen for that customer later.
                pendenciaTpO = ImportacaoXmlHelper.MontarPendenciaTpO(
                    pendenciaTpO,
                    TipoImportacaoXmlNf.NotaCredito,
                    oidCliente,
                    NotaXml.Emitente.Cnpj,
                    ExecutarSQL.ObterNome(oidCliente, _dbContext),
                    NotaXml.Emitente.RazaoSocial,
                    null);

                Pendencias.Add(pendenciaTpO);

                Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
                {
                    TipoOcorrencia = "PENDENCIA",
                    Descricao = pendenciaTpO.Mensagem
                });
            }
            else if (!Pendencias.Any(x => x.TipoPendencia == "CLIENTE"))
            {
                throw new DocumentoFiscalXmlException("O TpO da Nota de Crédito não foi configurado nem informado.");
            }

            return "";
        }

        /// <summary>
        /// Returns the issuer's customer oid from an earlier solution or from a lookup by formatted
        /// CNPJ. Returns 0 after adding a pending customer item.
        /// </summary>
        private int ObterClienteXml()
        {
            var pendenciaCliente = PendenciasPreExistentes.Where(x => x.TipoPendencia == "CLIENTE").FirstOrDefault();
            if (pendenciaCliente != null && !string.IsNullOrWhiteSpace(pendenciaCliente.Solucao) && pendenciaCliente.Solucao.ToInt32() > 7)
            {
                // The stored solution is accepted only while that oid still exists in CLIENTE_R.
                // The method then returns the solution value itself.
                var oidClienteRetido = ExecutarSQL.ObterColuna<int>("OID", "CLIENTE_R", "OID", pendenciaCliente.Solucao.ToInt32(), _dbContext);
                if (oidClienteRetido > 0)
                {
                    return pendenciaCliente.Solucao.ToInt32();
                }
                else
                {
                    IdPendenciasRemover.Add(pendenciaCliente.Id);
                    pendenciaCliente = null; //processar regras para encontrar uma solução
                }
            }

            var oidClienteLocalizados = ExecutarSQL.ObterColunaList<int>("OID", "CLIENTE_R", "IDENTIFICADOR",
                NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext);

            // Only a single match is accepted. Zero matches and several matches both lead to a
            // pending customer item.
            if (oidClienteLocalizados.Count == 1)
            {
                if (pendenciaCliente != null)
                {
                    IdPendenciasRemover.Add(pendenciaCliente.Id);
                }

                return oidClienteLocalizados[0];
            }

            // Uses the CPF when the issuer has no CNPJ, so the pending item still carries an
            // identifier.
            var cnpjOuCpf = !string.IsNullOrWhiteSpace(NotaXml.Emitente.Cnpj) ? NotaXml.Emitente.Cnpj : NotaXml.Emitente.Cpf;

            pendenciaCliente = ImportacaoXmlHelper.MontarPendenciaCliente(pendenciaCliente, cnpjOuCpf, NotaXml.Emitente.NomeFantasia, NotaXml.Emitente.RazaoSocial,
                NotaXml.Emitente.InscricaoEstadual, NotaXml.Emitente.InscricaoMunicipal);

            Pendencias.Add(pendenciaCliente);

            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaCliente.Mensagem
            });

            // Zero marks the customer as unresolved. ObterTpOParaImportacao treats 7 or less as
            // unresolved too and then leaves the TpO blank instead of building a pendency.
            return 0; //cliente será identificado nas pendências
        }

        /// <summary>
        /// Finds the internal product for an XML item, by a solution stored for that item number or
        /// through ObterProdutoXmlNFe using the XML code, the barcode and the issuer CNPJ. Returns
        /// null after adding a pending product item.
        /// </summary>
        private ProdutoLocalizadoXml ObterProdutoXml(ItemNFe itemXml, string cnpj)
        {
            var pendencia = PendenciasPreExistentes.Where(x => x.TipoPendencia == "PRODUTO" && x.NumeroItem == itemXml.NumeroItem).FirstOrDefault();
            // Here the solution is a product code, not an oid, so there is no greater-than-7
            // check. Only its existence in Produtos is checked.
            if (pendencia != null && !string.IsNullOrWhiteSpace(pendencia.Solucao))
            {
                var produto = _dbContext.Produtos.Where(x => x.Codigo == pendencia.Solucao).FirstOrDefault();
                if (produto != null)
                {
                    return new ProdutoLocalizadoXml()
                    {
                        CodigoProduto = produto.Codigo,
                        DigitoVerificador = produto.DigitoVerificador,
                        Descricao = produto.DescricaoCurta,
                        Unidade1 = produto.Unidade1,
                        Unidade2 = produto.Unidade2,
                        Unidade3 = produto.Unidade3,
                        Origem = produto.Origem,
                        FatorConversao = produto.FatorConversao,
                        FatorConversao3 = produto.FatorConversao3,
                        CodigoClassificacaoFiscal = produto.CodigoClassificacaoFiscal
                    };
                }
                else
                {
                    IdPendenciasRemover.Add(pendencia.Id);
                    pendencia = null; //processar regras para encontrar uma solução
                }
            }

            var input = new ObterProdutoXmlNFeInput()
            {
                CodigoProdutoXml = itemXml.CodigoProduto,
                CodigoEanXml = itemXml.CodigoBarras,
                CnpjEmitente = cnpj
            };

            var retorno = new ObterProdutoXmlNFe().Executar(input, _dbContext).RBang();

            if (retorno.ProdutoEscolhido != null)
            {
                if (pendencia != null)
                {
                    IdPendenciasRemover.Add(pendencia.Id);
                }

                return retorno.ProdutoEscolhido;
            }

            pendencia = ImportacaoXmlHelper.MontarPendenciaProduto(pendencia, itemXml, cnpj);

            Pendencias.Add(pendencia);

            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendencia.Mensagem
            });

            return null;
        }

        /// <summary>
        /// Returns the unit symbol for the item. A stored solution is kept only if a product is
        /// known and the solution matches one of its three units, compared by IsInIgnoreCase on
        /// trimmed values.
        /// </summary>
        private string ObterUnidadeProdutoXml(ItemNFe itemXml, ProdutoLocalizadoXml produto)
        {
            var pendencia = PendenciasPreExistentes.Where(x => x.TipoPendencia == "UNIDADE" && x.NumeroItem == itemXml.NumeroItem).FirstOrDefault();
            if (pendencia != null && !string.IsNullOrWhiteSpace(pendencia.Solucao))
            {
                if (produto != null)
                {
                    if (pendencia.Solucao.Trim().IsInIgnoreCase(produto.Unidade1?.Trim(), produto.Unidade2?.Trim(), produto.Unidade3?.Trim()))
                    {
                        return pendencia.Solucao;
                    }
                }

                // Reached when there is no product, or when the stored unit does not match any of
                // its units. In both cases the old pending item is deleted and the lookup runs
                // again.
                IdPendenciasRemover.Add(pendencia.Id);
                pendencia = null; //processar regras para encontrar uma solução
            }

            var input = new ObterUnidadeProdutoXmlNFeInput()
            {
                UnidadeXml = itemXml.UnidadeComercial,
                Unidade1 = produto?.Unidade1,
                Unidade2 = produto?.Unidade2,
                Unidade3 = produto?.Unidade3
            };

            var unidade = new ObterUnidadeProdutoXmlNFe().Executar(input, _dbContext).RBang();
            // An oid above 7 means ObterUnidadeProdutoXmlNFe matched a unit. Anything else adds a
            // pending unit item and returns null.
            if (unidade.Oid > 7)
            {
                if (pendencia != null)
                {
                    IdPendenciasRemover.Add(pendencia.Id);
                }

                return unidade.Simbolo;
            }

            pendencia = ImportacaoXmlHelper.MontarPendenciaUnidadeProduto(pendencia, itemXml, produto);
            Pendencias.Add(pendencia);

            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendencia.Mensagem
            });

            return null;
        }

        /// <summary>
        /// Saves the pending header for this access key and its details in one transaction. A
        /// header that already exists is updated, and every detail is re-linked to it.
        /// </summary>
        private void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
        {
            var pendenciaChaveAcesso = _dbContext.ImportacaoXmlNfPendencias
                .Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso).FirstOrDefault();

            if (pendenciaChaveAcesso == null)
            {
                pendenciaChaveAcesso = new ImportacaoXmlNfPendencia()
                {
                    ChaveAcesso = NotaXml.ChaveAcesso
                };
            }

            _transaction.BeginTransaction(_dbContext);
            try
            {
                // The import time comes from the database clock, and the full XML text is stored
                // so the import can be repeated from this record.
                pendenciaChaveAcesso.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
                pendenciaChaveAcesso.TipoNota = "S";
                pendenciaChaveAcesso.Finalidade = NotaXml.FinalidadeEmissao;
                pendenciaChaveAcesso.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
                pendenciaChaveAcesso.Serie = NotaXml.Serie;
                pendenciaChaveAcesso.ModeloNF = NotaXml.Modelo;
                pendenciaChaveAcesso.DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date;
                pendenciaChaveAcesso.Valor = NotaXml.Totais.ValorTotalNota.Value;
                pendenciaChaveAcesso.CodigoFilial = codigoFilial ?? "";
                pendenciaChaveAcesso.EmitenteOid = oidEmitente;
                pendenciaChaveAcesso.TpOOid = OidTpONota;
                pendenciaChaveAcesso.TextoXml = xml;
                pendenciaChaveAcesso.ArquivoXml = ArquivoXml;

                // A new header is saved at once so its generated Id exists before the details
                // below are linked to it. An existing header is only marked for update.
                if (pendenciaChaveAcesso.Id > 0)
                {
                    _dbContext.ImportacaoXmlNfPendencias.Update(pendenciaChaveAcesso);
                }
                else
                {
                    _dbContext.ImportacaoXmlNfPendencias.Add(pendenciaChaveAcesso);
                    _dbContext.SaveChanges();
                }

                foreach (var pendencia in Pendencias)
                {
                    pendencia.ImportacaoXmlNfPendenciaId = pendenciaChaveAcesso.Id;

                    // Details reused from earlier runs keep their Id and are updated, and new ones
                    // are inserted.
                    if (pendencia.Id > 0)
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(pendencia);
                    }
                    else
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(pendencia);
                    }
                }

                // Only ids found among the earlier details are deleted. Any other id is ignored.
                foreach (var id in IdPendenciasRemover)
                {
                    var pendenciaRemover = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();
                    if (pendenciaRemover != null)
                    {
                        _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendenciaRemover);
                    }
                }

                // One SaveChanges writes the header update, the details and the deletions
                // together, and a failure rolls all of them back before rethrowing.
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
        /// Saves an import error record. Every field falls back to a default, because NotaXml can
        /// be null when the failure happened before or during XML extraction.
        /// </summary>
        private void GravarErro(string mensagem, string codigoFilial, int oidEmitente, string detalhes)
        {
            // Drops entities still tracked from the failed attempt, so this SaveChanges writes
            // only the error record.
            _dbContext.ChangeTracker.Clear();

            _transaction.BeginTransaction(_dbContext);
            try
            {
                var dataProcessamento = new ObterDataHoraBD().Executar(_dbContext);

                var erro = new ImportacaoXmlNfErro()
                {
                    TipoNota = "S",
                    Finalidade = NotaXml?.FinalidadeEmissao ?? "",
                    Filial = codigoFilial ?? "",
                    NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
                    ModeloNF = NotaXml?.Modelo ?? "",
                    Serie = NotaXml?.Serie ?? "",
                    DataEmissao = NotaXml?.DataEmissao?.DateTime.Date ?? dataProcessamento.Date,
                    Valor = NotaXml?.Totais?.ValorTotalNota ?? 0m,
                    ChaveAcesso = NotaXml?.ChaveAcesso ?? "",
                    EmitenteOid = oidEmitente,
                    TpOOid = OidTpONota,
                    DataProcessamento = dataProcessamento,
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

        /// <summary>
        /// Gathers every part of the outgoing note built in memory: header, complements, tax books,
        /// references, items and note-level taxes. Its parts are built in order by the Montar
        /// methods.
        /// </summary>
        private class NotaFiscalSaidaSalvar
        {
            public NotaFiscalSaida CapaNF { get; set; }
            public ComplementoNotaFiscalSaida ComplementoNF { get; set; }
            public ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; set; }
            public List<NotaFiscalSaidaCfo> LivrosFiscais { get; set; }
            public List<ReferenciaNotaFiscalComplementar> Referencias { get; set; }
            public List<ItemNotaSalvar> Itens { get; set; }
            public DadosNotaTributos Tributos { get; set; }
        }

        /// <summary>
        /// Keeps each item together with its complement and its IBS/CBS data.
        /// MontarDadosNotaTributos sums the items' adjustment values from this data.
        /// </summary>
        private class ItemNotaSalvar
        {
            public ItemNotaFiscalSaida Item { get; set; }
            public ItemNotaFiscalSaidaComplemento Complemento { get; set; }
            public DadosItemTributos Tributos { get; set; }
        }
    }
}
