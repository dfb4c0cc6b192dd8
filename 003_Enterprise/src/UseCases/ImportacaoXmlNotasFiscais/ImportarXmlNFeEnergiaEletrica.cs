/*
 * Imports an electric-energy invoice XML (model 66) as an incoming invoice, or parks it as pending
 * issues when branch, supplier or TpO cannot be resolved. Executar resets the per-run state, runs
 * the input validations and then _ContinuarAposValidacoes, which parses the XML, rejects
 * duplicates and resolves branch, supplier and TpO, each resolver adding to Pendencias and
 * Ocorrencias when it cannot decide. With no issue queued, the Montar* steps fill NotaFiscal in a
 * fixed order and GravarNotaFiscal saves it. Otherwise GravarPendencias saves the XML and the
 * issues under the access key so a later run can reuse their resolutions. In automatic mode, every
 * caught failure is also written as an error row by GravarErro.
 */
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Logging;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utils;
using Enterprise.Utilitarios.NF3eImporter;
using Enterprise.Utilitarios.NF3eImporter.Contracts;
using Enterprise.Validacoes;
using GalraRo.Core;
using Microsoft.AspNetCore.Razor.Runtime;
using Microsoft.VisualBasic;


namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFeEnergiaEletrica(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
{
    /// <summary>
    /// Used only to check that the current user may work with the branch resolved from the XML.
    /// </summary>
    readonly IAutorizacaoUsuarioServices _autorizacaoUsuario = autorizacaoUsuarioServices;

    /// <summary>
    /// Given a blank key the lambda returns 0 without querying; otherwise it reads NUMORD by access
    /// key, from the entry complement table when the note type is "E" and from the exit complement
    /// table for any other type.
    /// </summary>
    Func<string, string, EnterpriseDBContext, int> _ObterNumOrdPelaChave = new Memoize<string, string, EnterpriseDBContext, int>((chaveRef, tipoNotaRef, dbContext) =>
                                                                                                 {
                                                                                                   if (!string.IsNullOrWhiteSpace(chaveRef))
                                                                                                     return ExecutarSQL.ObterColuna<int>("NUMORD", tipoNotaRef == "E" ? "COMPLEMENTONFENTRA" : "COMPLEMENTONFSAIDA", "CHAVEDEACESSONFE", chaveRef, dbContext);
                                                                                                   else
                                                                                                     return 0;
                                                                                                 })._();

    /// <summary>
    /// Context handed in by Executar; every query and save in the class goes through it.
    /// </summary>
    EnterpriseDBContext _dbContext { get; set; }

    /// <summary>
    /// Created fresh for each run and shared by GravarPendencias, GravarErro and the note save,
    /// each of which opens its own transaction on it.
    /// </summary>
    ITransactionContext _transaction { get; set; }

    /// <summary>
    /// Trimmed file path from the input; null when the XML arrived as text. It is copied into
    /// pending and error rows.
    /// </summary>
    string ArquivoXml { get; set; }
    /// <summary>
    /// Issues raised by the resolvers in this run; any entry here sends the run to GravarPendencias
    /// instead of saving a note.
    /// </summary>
    List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }

    /// <summary>
    /// Issue details saved by earlier runs for the same access key; the resolvers read their
    /// Solucao values to reuse decisions already made.
    /// </summary>
    List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }

    /// <summary>
    /// Ids of earlier issue details that are resolved or whose resolution no longer points to an
    /// existing record; only rows also found in PendenciasPreExistentes are deleted.
    /// </summary>
    List<int> IdPendenciasRemover { get; set; }

    /// <summary>
    /// Parsed XML content; stays null when reading or parsing fails, which is why GravarErro reads
    /// it with null checks.
    /// </summary>
    NotaFiscalEnergiaImportada NotaXml { get; set; }
    NotaFiscalEntradaSalvar NotaFiscal { get; set; }

    /// <summary>
    /// Written as a side effect by ValidarTpO and ObterTpOParaImportacao and read later to load TpO
    /// integrations and to fill pending and error rows.
    /// </summary>
    int OidTpONota { get; set; }

    List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

    /// <summary>
    /// Fields are reset on every call because one instance reuses them across runs; the validation
    /// pipeline runs first and _ContinuarAposValidacoes only after it succeeds.
    /// </summary>
    public ResultadoOperacao<ImportarXmlNfOutput> Executar(ImportarXmlNfInput input,
                                                            EnterpriseDBContext dbContext)
    {
      _dbContext = dbContext;
      _transaction = new TransactionContext();
      Pendencias = new List<ImportacaoXmlNfPendenciaDetalhe>();
      IdPendenciasRemover = new List<int>();
      Ocorrencias = new List<OcorrenciaImportacaoXmlNfOutput>();
      NotaXml = null;
      NotaFiscal = null;
      ArquivoXml = input?.CaminhoArquivoXml?.Trim();
      return ExecutarParaObterResultadoOperacao.Executar(input,
                                                       _ => _ExecutarValidacoes(input),
                                                       _ => _ContinuarAposValidacoes(input));
    }

    /// <summary>
    /// Requires exactly one of path or text, an existing file when a path is given, and a valid TpO
    /// when one is informed; ValidarTpO also sets OidTpONota here.
    /// </summary>
    ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
    {
      return new PipelineValidacoes<bool>(true)
             .Adicionar(_ => input != null, "Input não foi informado.")
             .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !string.IsNullOrWhiteSpace(input.TextoXml), "Informe o caminho do arquivo XML ou o texto XML.")
             .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || string.IsNullOrWhiteSpace(input.TextoXml), "Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos.")
             .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || File.Exists(input.CaminhoArquivoXml), "Arquivo XML de NF-e não encontrado.")
             .Adicionar(_ => ValidarTpO(input.HierarquiaNumeroTpO))
             .Executar();
    }

    /// <summary>
    /// Returns null when the hierarchy is blank or valid, or a message for the first failed rule,
    /// and leaves OidTpONota holding the found Oid (0 when no row matches).
    /// </summary>
    private string ValidarTpO(string hierarquiaNumeroTpO)
    {
      OidTpONota = 0;

      if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
      {
        // Only hierarchies starting with "1" or "7" pass, so "1.2.03" continues while "5.1" is
        // rejected at once.
        if (!hierarquiaNumeroTpO.StartsWith("1") && !hierarquiaNumeroTpO.StartsWith("7"))
          return "O TpO da Nota de Energia Elétrica deve ser de Entradas ou Outras Entradas [" + hierarquiaNumeroTpO + "].";

        var tpOPropria = this._dbContext.TPOs.Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO).FirstOrDefault();

        OidTpONota = tpOPropria?.Oid ?? 0;

        // An Oid of 7 or less, including the 0 set when no row exists, is reported as not found.
        if (OidTpONota <= 7)
          return "TpO " + hierarquiaNumeroTpO + " não encontrado.";

        if (!tpOPropria.AceitaLancamento)
          return "TpO " + hierarquiaNumeroTpO + " não aceita lançamento.";

        var integracoesTpO = new UseCases.TPO.ObterValorIntegracoesTpO()
          .Executar(new UseCases.TPO.ObterValorIntegracoesTpOInput()
          {
            TpOOid = OidTpONota,
            TpOIntegracaoOid = new[] { TpOIntegracao.INTEGRARFATURAMENTO, TpOIntegracao.DEDUZICUSTO },
          }, _dbContext, true).RBang();

        // The faturamento integration value must be "S" in any case; a missing integration row
        // gives null, which also fails.
        if (integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO).Select(x => x.Valor).FirstOrDefault()?.ToUpper() != "S")
          return "TpO " + hierarquiaNumeroTpO + " não integra com faturamento.";
      }

      return null;
    }

    /// <summary>
    /// Exceptions decide the outcome: DocumentoFiscalXmlException and FileNotFoundException become
    /// an ERRO occurrence in the returned output, while any other exception is recorded and
    /// rethrown to the caller.
    /// </summary>
    private ImportarXmlNfOutput _ContinuarAposValidacoes(ImportarXmlNfInput input)
    {
      var output = new ImportarXmlNfOutput();
      var codigoFilial = "";
      int oidEmitente = 0;

      try
      {
        // An empty TextoXml means the validations already ensured the file path exists, so the
        // file is read; otherwise the text is used as given.
        var xml = string.IsNullOrWhiteSpace(input.TextoXml) ? File.ReadAllText(input.CaminhoArquivoXml) : input.TextoXml;
        NotaXml = new NF3eXmlExtractor().Extract(xml);

        // Set before the key and model checks so an error output still carries whatever key was
        // parsed.
        output.ChaveAcesso = NotaXml?.ChaveAcesso;
        NotaFiscal = new NotaFiscalEntradaSalvar();

        if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
          throw new DocumentoFiscalXmlException($"XML não possui a chave de acesso da Nota de Energia Elétrica! [{input.CaminhoArquivoXml}]");

        if (NotaXml.Modelo != "66")
          throw new DocumentoFiscalXmlException($"XML não corresponde a uma NF-e de Energia Elétrica! [{NotaXml.ChaveAcesso}]");

        // A destination without a CNPJ is taken as a person; the message formats the CPF instead.
        if (string.IsNullOrEmpty(NotaXml.Destinatario.Cnpj))
          throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Destinatario.Cpf)}. [{NotaXml.ChaveAcesso}]");

        // Any NUMORD above zero for this key in the entry complement table means the note was
        // already imported, so the run stops.
        var numordChave = ExecutarSQL.ObterColuna<int>("NUMORD", "COMPLEMENTONFENTRA", "CHAVEDEACESSONFE", NotaXml.ChaveAcesso, this._dbContext);

        if (numordChave > 0)
          throw new DocumentoFiscalXmlException($"NF-e já lançada no sistema. [{NotaXml.ChaveAcesso}]");

        // Loads issue details saved for this access key by previous runs; it must run before the
        // resolvers below, which read it.
        PendenciasPreExistentes = this._dbContext.ImportacaoXmlNfPendenciaDetalhes.Join(this._dbContext.ImportacaoXmlNfPendencias, p1 => p1.ImportacaoXmlNfPendenciaId, p2 => p2.Id, (p1, p2) => new { p1, p2 }).Where(x => x.p2.ChaveAcesso == NotaXml.ChaveAcesso).Select(x => x.p1).ToList();

        // Returns null when the branch became a pending issue; the permission check below then
        // skips, since there is no code to check.
        codigoFilial = ObterFilialXml();

        if (!string.IsNullOrWhiteSpace(codigoFilial) && !_autorizacaoUsuario.ValidarPermissaoFiliais(codigoFilial))
          throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Usuário sem permissão à filial {codigoFilial}. [{NotaXml.ChaveAcesso}]");

        // Returns 0 when the supplier became a pending issue.
        oidEmitente = ObterFornecedorXml();

        string hierarquiaNumeroTPO = input.HierarquiaNumeroTpO;

        // Only when the input gave no TpO is one looked up from earlier resolutions or the
        // supplier parameter; the result is then checked with the same rules as an informed TpO.
        if (string.IsNullOrWhiteSpace(hierarquiaNumeroTPO))
        {
          hierarquiaNumeroTPO = ObterTpOParaImportacao(oidEmitente);

          if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTPO))
          {
            var mensagemErroValidacaoTpO = ValidarTpO(hierarquiaNumeroTPO);

            if (!string.IsNullOrWhiteSpace(mensagemErroValidacaoTpO))
              throw new DocumentoFiscalXmlException(mensagemErroValidacaoTpO);
          }
        }

        // Stays empty unless a TpO Oid above 7 is known; MontarCapaNF then falls back to defaults
        // for each missing integration.
        var integracoesTPO = new List<UseCases.TPO.ValorIntegracaoTpOOutput>();

        if (OidTpONota > 7)
        {
          integracoesTPO = new UseCases.TPO.ObterValorIntegracoesTpO()
                          .Executar(new UseCases.TPO.ObterValorIntegracoesTpOInput()
                          {
                            TpOOid = OidTpONota,
                            TpOIntegracaoOid = new[] { 19275, TpOIntegracao.INTEGRARLIVROSFISCAIS, TpOIntegracao.INTEGRARCONTAPAGAR, TpOIntegracao.CONTABILIDADEGERAL, TpOIntegracao.CFODEFAULT },
                          }, _dbContext, true).RBang();
        }

        // Any issue queued by the resolvers stops the import here; nothing is built and the XML is
        // stored with the issues for later resolution.
        if (Pendencias.Count > 0)
        {
          output.Ocorrencias = Ocorrencias;
          output.AguardandoResolverPendencias = true;
          GravarPendencias(codigoFilial, oidEmitente, xml);
        }
        else
        {
          // Order matters: DocDeOrigem copies values from CapaNF, and MontarContaAPagar copies
          // from DocDeOrigem, so the capa must be built first and the account payable after the
          // origin document.
          MontarCapaNF(codigoFilial, oidEmitente, hierarquiaNumeroTPO, integracoesTPO);
          MontarComplementoNota();
          MontarComplementoFaturamento();
          MontarDocDeOrigem();

          // A missing or non-"S" value leaves the fiscal books list empty.
          bool integraLivros = integracoesTPO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S";

          MontarLivrosFiscais(integraLivros);
          MontarDadosNotaTributos();
          MontarContaAPagar();
          GravarNotaFiscal();
          output.ImportacaoComSucesso = true;
          output.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
        }
      }
      catch (DocumentoFiscalXmlException ex)
      {
        var stackTrace = ObterStackTraceCompleta.Obter(ex);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
        {
          TipoOcorrencia = "ERRO",
          Descricao = ex.Message,
        });

        // Error rows are written only in automatic mode; an interactive caller just gets the
        // occurrence.
        if (input.ModoAutomatico)
          GravarErro(ex.Message, codigoFilial, oidEmitente, stackTrace);

        output.Ocorrencias = Ocorrencias;
      }
      catch (FileNotFoundException ex)
      {
        var stackTrace = ObterStackTraceCompleta.Obter(ex);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
        {
          TipoOcorrencia = "ERRO",
          Descricao = ex.Message,
          Detalhes = stackTrace
        });

        if (input.ModoAutomatico)
          GravarErro(ex.Message, codigoFilial, oidEmitente, stackTrace);

        output.Ocorrencias = Ocorrencias;
      }
      catch (Exception ex)
      {
        var stackTrace = ObterStackTraceCompleta.Obter(ex);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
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

    /// <summary>
    /// DataEmissao.Value and ValorTotalNota.Value throw when the XML lacked them; the generic catch
    /// then records and rethrows.
    /// </summary>
    void MontarCapaNF(string codigoFilial, int oidFornecedor, string hierarquiaNumeroTpO, List<UseCases.TPO.ValorIntegracaoTpOOutput> integracoesTpO)
    {
      // The note number is padded to six digits, so "123" becomes "000123"; arrival date equals
      // emission date and the full note value is booked both as accounting value and as other
      // ICMS.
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
        ValorOutrosIcms = NotaXml.Totais.ValorTotalNota.Value,
        EspecieDocumento = "NF",
        Estado = NotaXml.Destinatario.Endereco.Uf,
        ModeloNF = "66",
        CodigoNaturezaOperacao = integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275).Select(x => x.Valor).FirstOrDefault()?.ToInt32() ?? 0,
        IntegracaoContabilidadeGeral = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
        IntegracaoContaPagar = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARCONTAPAGAR).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
        CFOP = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CFODEFAULT).Select(x => x.Valor).FirstOrDefault() ?? "",
        IntegracaoEstoque = "0",
        Atualizado = true,
        CustoMedio = false,
        Integrado = false
      };

      // A TpO without a default CFOP integration value gets the fixed CFOP "1253".
      if (string.IsNullOrWhiteSpace(NotaFiscal.CapaNF.CFOP))
        NotaFiscal.CapaNF.CFOP = "1253";

      // When the XML gives no destination UF, the state comes from the branch's commercial
      // address, or stays empty if none is found.
      if (string.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado))
        NotaFiscal.CapaNF.Estado = new UseCases.Endereco.ObterEnderecosPessoa().Executar(new UseCases.Endereco.ObterEnderecosPessoaInput()
        {
          CodigoFilial = codigoFilial,
          OidClassificacaoEndereco = [Oid.Classificacao.Endereco.COMERCIAL],
          RetornarSomenteUm = true
        }, _dbContext).RBang().FirstOrDefault()?.SiglaUF ?? "";
    }

    /// <summary>
    /// Marks the note as created by the XML import and stores products value as supplied value, 0
    /// when totals are missing.
    /// </summary>
    void MontarComplementoNota()
    {
      NotaFiscal.ComplementoNF = new ComplementoNotaFiscalEntrada
      {
        ChaveDeAcessoNFe = NotaXml.ChaveAcesso,
        FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml,
        ValorFornecido = NotaXml.Totais?.ValorProdutos ?? 0,
        FlagPisCofins = 0,
        FlagEmissao = 1
      };
    }

    /// <summary>
    /// Supplier data for billing comes from the XML emitter; the company name falls back to the
    /// trade name when blank.
    /// </summary>
    void MontarComplementoFaturamento()
    {
      NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento
      {
        RazaoSocial = !string.IsNullOrWhiteSpace(NotaXml.Emitente.RazaoSocial) ? NotaXml.Emitente.RazaoSocial.Trim() : NotaXml.Emitente.NomeFantasia?.Trim(),
        Cgc = NotaXml.Emitente.Cnpj?.FormatarCpfOuCnpj(),
        TipoPessoa = TipoPessoa.JURIDICA,
        InscricaoEstadual = NotaXml.Emitente.InscricaoEstadual,
        Endereco = NotaXml.Emitente.Endereco.Logradouro?.Trim() +
              (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Numero) ? "" : (", " + NotaXml.Emitente.Endereco.Numero?.Trim())) +
              (string.IsNullOrWhiteSpace(NotaXml.Emitente.Endereco.Complemento) ? "" : (" - " + NotaXml.Emitente.Endereco.Complemento?.Trim())),
        Logradouro = NotaXml.Emitente.Endereco.Logradouro?.Trim(),
        Numero = NotaXml.Emitente.Endereco.Numero?.Trim(),
        Complemento = NotaXml.Emitente.Endereco.Complemento?.Trim(),
        Bairro = NotaXml.Emitente.Endereco.Bairro?.Trim(),
        Cep = NotaXml.Emitente.Endereco.Cep?.Trim(),
        Cidade = NotaXml.Emitente.Endereco.Municipio?.Trim(),
        Estado = NotaXml.Emitente.Endereco.Uf?.Trim()?.ToUpper()
      };
    }

    /// <summary>
    /// Always leaves a list, empty when the TpO does not integrate with fiscal books, otherwise
    /// with one entry copied from the capa.
    /// </summary>
    void MontarLivrosFiscais(bool integraLivros)
    {
      NotaFiscal.LivrosFiscais = [];

      if (integraLivros)
      {
        NotaFiscal.LivrosFiscais.Add(new NotaFiscalEntradaCfo()
        {
          NumeroNota = NotaFiscal.CapaNF.NumeroNota,
          Serie = NotaFiscal.CapaNF.Serie,
          OidFornecedor = NotaFiscal.CapaNF.OidFornecedor,
          CodigoFiscalOperacao = NotaFiscal.CapaNF.CFOP,
          CodigoNaturezaOperacao = NotaFiscal.CapaNF.CodigoNaturezaOperacao,
          ValorOutrosIcms = NotaFiscal.CapaNF.ValorOutrosIcms,
        });
      }
    }

    /// <summary>
    /// Government purchase fields stay null when the XML has no such group; all deferral totals are
    /// fixed at 0.
    /// </summary>
    void MontarDadosNotaTributos()
    {
      NotaFiscal.Tributos = new DadosNotaTributos
      {
        TipoEnteGovernamental = NotaXml.CompraGovernamental?.TipoEnteGovernamental?.ToByte(),
        TipoOperacaoGovernamental = NotaXml.CompraGovernamental?.TipoOperacaoGovernamental?.ToByte(),
        PercentualRedutor = NotaXml.CompraGovernamental?.PercentualRedutor,

        CodigoMunicipioFatoGeradorIBS = NotaXml.CodigoMunicipioFatoGerador?.ToInt32(),

        TotalBaseCalculoIBSCBS = NotaXml.Totais.IbsCbs?.BaseCalculo,

        TotalCBS = NotaXml.Totais.IbsCbs?.ValorCbs,
        TotalDiferimentoCBS = 0,

        TotalIBS = NotaXml.Totais.IbsCbs?.ValorIbsTotal,
        TotalIBSEstado = NotaXml.Totais.IbsCbs?.ValorIbsUf,
        TotalIBSMunicipio = NotaXml.Totais.IbsCbs?.ValorIbsMunicipal,

        TotalDiferimentoEstado = 0,
        TotalDiferimentoMunicipio = 0,

        TotalNotaFiscal = NotaXml.Totais.ValorTotalNota,
      };

      NotaFiscal.Tributos.SetPropertiesDefaultValues();
    }

    /// <summary>
    /// Branch and TpO Oids are looked up again from the capa's branch code and TpO hierarchy, so
    /// both must already be set on CapaNF.
    /// </summary>
    void MontarDocDeOrigem()
    {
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
        ValorNaMoeda1 = NotaFiscal.CapaNF.ValorContabil
      };

      NotaFiscal.ClassificacaoDocDeOrigem = new Classificacao
      {
        CategoriaOid = Oid.Classificacao.Financeiro.DOCUMENTO_DE_ORIGEM_A_PAGAR
      };
    }

    /// <summary>
    /// Only created when the TpO integrates with accounts payable; a null flag counts as false and
    /// leaves ContaAPagar null.
    /// </summary>
    void MontarContaAPagar()
    {
      if (NotaFiscal.CapaNF.IntegracaoContaPagar.GetValueOrDefault())
      {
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
          Vencimento = NotaXml.Faturamento.DataVencimento?.ToDateTime(TimeOnly.MinValue),
          CodigoBarra = NotaXml.Faturamento.CodigoBarras,
          SituacaoOid = Oid.Situacao.ABERTO,
          SituacaoPrevisao = SituacaoPrevisao.Confirmado
        };
      }
    }

    /// <summary>
    /// Tries an earlier resolution first, then the destination CNPJ lookup; returns a branch code,
    /// or null after queuing a FILIAL issue, or throws when no branch has that CNPJ.
    /// </summary>
    string ObterFilialXml()
    {
      var pendenciaJulgada = PendenciasPreExistentes.Where(x => x.TipoPendencia == TipoPendenciaImportacaoXmlNf.FILIAL).FirstOrDefault();

      if (pendenciaJulgada != null && !string.IsNullOrWhiteSpace(pendenciaJulgada.Solucao))
      {
        // A resolution is used only when it parses to an Oid above 7; lower values leave the old
        // issue in place so it is reused and updated below.
        if (pendenciaJulgada.Solucao.ToInt32() > 7)
        {
          var apelido = ExecutarSQL.ObterColuna<string>("FILIAL", "FILIAL_R", "OID", pendenciaJulgada.Solucao.ToInt32(), _dbContext);

          if (!string.IsNullOrWhiteSpace(apelido))
            return apelido;

          // The saved resolution points to no branch, so the old issue is deleted and the lookup
          // starts fresh.
          IdPendenciasRemover.Add(pendenciaJulgada.Id);
          pendenciaJulgada = null;
        }
      }

      var resultado = new ObterFilialXmlNFe().Executar(NotaXml.Destinatario.Cnpj, _dbContext).RBang();

      if (resultado.FilialEscolhida != null)
      {
        // A resolved lookup makes any earlier branch issue obsolete, so it is queued for deletion.
        if (pendenciaJulgada != null)
          IdPendenciasRemover.Add(pendenciaJulgada.Id);

        return resultado.FilialEscolhida.Codigo;
      }
      else if ((resultado.FiliaisLocalizadas?.Count ?? 0) == 0)
      {
        throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Destinatario.Cnpj)}. [{NotaXml.ChaveAcesso}]");
      }
      else
      {
        // More than one branch matched, so an issue is built, reusing the earlier one when present
        // so its row is updated rather than duplicated.
        pendenciaJulgada = ImportacaoXmlHelper.MontarPendenciaFilial(pendenciaJulgada, NotaXml.Destinatario.Cnpj, NotaXml.Destinatario.RazaoSocial);

        Pendencias.Add(pendenciaJulgada);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
        {
          TipoOcorrencia = "PENDENCIA",
          Descricao = pendenciaJulgada.Mensagem
        });

        return null;
      }
    }

    /// <summary>
    /// Same pattern as ObterFilialXml for the supplier: earlier resolution first, then a CNPJ
    /// search that must match exactly one supplier.
    /// </summary>
    int ObterFornecedorXml()
    {
      var pendenciaJulgada = PendenciasPreExistentes.Where(x => x.TipoPendencia == TipoPendenciaImportacaoXmlNf.FORNECEDOR).FirstOrDefault();

      if (pendenciaJulgada != null && !string.IsNullOrWhiteSpace(pendenciaJulgada.Solucao))
      {
        if (pendenciaJulgada.Solucao.ToInt32() > 7)
        {
          var oidFornecedorExistente = ExecutarSQL.ObterColuna<int>("OID", "FORNECEDOR_R", "OID", pendenciaJulgada.Solucao.ToInt32(), _dbContext);

          // The resolution is accepted only if that Oid exists as a supplier; the value returned
          // is the resolution itself.
          if (oidFornecedorExistente > 0)
            return pendenciaJulgada.Solucao.ToInt32();

          IdPendenciasRemover.Add(pendenciaJulgada.Id);
          pendenciaJulgada = null;
        }
      }

      var fornecedoresEncontrados = ExecutarSQL.ObterColunaList<int>("OID", "FORNECEDOR_R", "IDENTIFICADOR", NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext);

      // Zero matches and several matches both end in a pending issue; only a single match is
      // taken.
      if (fornecedoresEncontrados.Count == 1)
      {
        if (pendenciaJulgada != null)
          IdPendenciasRemover.Add(pendenciaJulgada.Id);

        return fornecedoresEncontrados[0];
      }
      else
      {
        pendenciaJulgada = ImportacaoXmlHelper.MontarPendenciaFornecedor(pendenciaJulgada, NotaXml.Emitente.Cnpj, NotaXml.Emitente.NomeFantasia, NotaXml.Emitente.RazaoSocial, NotaXml.Emitente.InscricaoEstadual, "");

        Pendencias.Add(pendenciaJulgada);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
        {
          TipoOcorrencia = "PENDENCIA",
          Descricao = pendenciaJulgada.Mensagem
        });

        return 0;
      }
    }

    /// <summary>
    /// Returns a TpO hierarchy and sets OidTpONota, or returns "" after queuing a TPO issue; when
    /// the supplier is unknown and nothing else is pending, it throws instead.
    /// </summary>
    string ObterTpOParaImportacao(int oidFornecedor)
    {
      var pendenciaJulgada = PendenciasPreExistentes.Where(x => x.TipoPendencia == TipoPendenciaImportacaoXmlNf.TPO).FirstOrDefault();

      if (pendenciaJulgada != null && !string.IsNullOrWhiteSpace(pendenciaJulgada.Solucao))
      {
        if (pendenciaJulgada.Solucao.ToInt32() > 7)
        {
          var hierarquiaNumeroTPOPendencia = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", pendenciaJulgada.Solucao.ToInt32(), _dbContext);

          if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTPOPendencia))
          {
            // OidTpONota is set here but ValidarTpO later recomputes it from the returned
            // hierarchy.
            this.OidTpONota = pendenciaJulgada.Solucao.ToInt32();
            return hierarquiaNumeroTPOPendencia;
          }

          IdPendenciasRemover.Add(pendenciaJulgada.Id);
          pendenciaJulgada = null;
        }
      }

      // Supplier oid 0 means the supplier is itself pending; then no TpO parameter can be read, the
      // TpO stays blank and the queued issues are saved; with no queued issue the import fails with
      // a configuration error instead of adding a TpO issue.
      if (oidFornecedor > 7)
      {
        // The supplier parameter is expected to hold a TpO Oid; Convert.ToInt32 throws on a
        // non-numeric value, which reaches the generic catch.
        var parametroTpO = new UseCases.Parametro.ObterParametros().Executar(new UseCases.Parametro.ObterParametroInput()
        {
          OidItem = oidFornecedor,
          NomeInterno = "TPO_IMPORTACAO_NF3E"
        }, _dbContext, true).RBang();

        if (!string.IsNullOrWhiteSpace(parametroTpO.Valor))
        {
          var hierarquiaNumeroTPO = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO", "OID", Convert.ToInt32(parametroTpO.Valor), _dbContext);

          if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTPO))
          {
            this.OidTpONota = Convert.ToInt32(parametroTpO.Valor);
            return hierarquiaNumeroTPO;
          }
        }

        // No usable parameter or TpO row was found, so a TPO issue naming the supplier is queued.
        pendenciaJulgada = ImportacaoXmlHelper.MontarPendenciaTpO(pendenciaJulgada, TipoImportacaoXmlNf.NF3e, oidFornecedor, NotaXml.Emitente.Cnpj, ExecutarSQL.ObterNome(oidFornecedor, _dbContext), NotaXml.Emitente.RazaoSocial, null);

        Pendencias.Add(pendenciaJulgada);

        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput()
        {
          TipoOcorrencia = "PENDENCIA",
          Descricao = pendenciaJulgada.Mensagem
        });
      }
      else if (Pendencias.Count == 0)
        throw new DocumentoFiscalXmlException("O TpO da NF3-e não foi configurado nem informado.");

      return "";
    }

    /// <summary>
    /// Saves the pending header and its issue details in one transaction; a failure rolls back and
    /// rethrows to the generic catch.
    /// </summary>
    void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
    {
      // One header per access key: an existing header is updated in place, so repeated runs never
      // create a second one.
      var notaFiscalPendente = _dbContext.ImportacaoXmlNfPendencias.Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso).FirstOrDefault();

      if (notaFiscalPendente == null)
      {
        notaFiscalPendente = new ImportacaoXmlNfPendencia()
        {
          ChaveAcesso = NotaXml.ChaveAcesso
        };
      }

      _transaction.BeginTransaction(_dbContext);

      try
      {
        notaFiscalPendente.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
        notaFiscalPendente.TipoNota = "E";
        notaFiscalPendente.Finalidade = "";
        notaFiscalPendente.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
        notaFiscalPendente.Serie = NotaXml.Serie;
        notaFiscalPendente.ModeloNF = NotaXml.Modelo;
        notaFiscalPendente.DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date;
        notaFiscalPendente.Valor = NotaXml.Totais.ValorTotalNota.Value;
        notaFiscalPendente.CodigoFilial = codigoFilial ?? "";
        notaFiscalPendente.TpOOid = this.OidTpONota;
        notaFiscalPendente.TextoXml = xml;
        notaFiscalPendente.ArquivoXml = ArquivoXml;
        notaFiscalPendente.EmitenteOid = oidEmitente;

        // A new header is saved right away so its generated Id exists before the details below
        // reference it.
        if (notaFiscalPendente.Id > 0)
          _dbContext.ImportacaoXmlNfPendencias.Update(notaFiscalPendente);
        else
        {
          _dbContext.ImportacaoXmlNfPendencias.Add(notaFiscalPendente);
          _dbContext.SaveChanges();
        }

        foreach (var item in Pendencias)
        {
          // Every current issue is linked to this header; issues reused from earlier runs keep
          // their Id and are updated, new ones are added.
          item.ImportacaoXmlNfPendenciaId = notaFiscalPendente.Id;

          if (item.Id > 0)
            _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(item);
          else
            _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(item);
        }

        // Deletes only obsolete issues that were loaded from the database in this run; unknown ids
        // are skipped.
        foreach (var id in this.IdPendenciasRemover)
        {
          var pendencia = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();

          if (pendencia != null)
            _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendencia);
        }

        // Second save writes details, header updates and deletions together before the commit.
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
    /// Grava a mensagem de erro caso a importação em modo automático não gere uma nota fiscal validada.
    /// </summary>
    /// <param name="detalhes">StackTrace da exceção ou outra informação diagnóstica.</param>
    void GravarErro(string mensagem, string codigoFilial, int oidFornecedor, string detalhes)
    {
      // Clearing tracked changes first keeps half-built entities from the failed attempt from
      // being saved together with the error row.
      _dbContext.ChangeTracker.Clear();

      _transaction.BeginTransaction(_dbContext);

      try
      {
        var dataAtual = new ObterDataHoraBD().Executar(_dbContext);

        // Every XML field is read with null checks because the failure may have happened before or
        // during parsing; the emission date then falls back to the database date.
        var erroImportacao = new ImportacaoXmlNfErro
        {
          TipoNota = "E",
          DataProcessamento = dataAtual,
          Finalidade = NotaXml?.FinalidadeEmissao ?? "",
          Filial = codigoFilial ?? "",
          NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
          ModeloNF = NotaXml?.Modelo ?? "",
          Serie = NotaXml?.Serie ?? "",
          DataEmissao = NotaXml?.DataEmissao?.DateTime.Date ?? dataAtual.Date,
          Valor = NotaXml?.Totais?.ValorTotalNota ?? 0,
          ChaveAcesso = NotaXml?.ChaveAcesso ?? "",
          TpOOid = this.OidTpONota,
          EmitenteOid = oidFornecedor,
          Mensagem = mensagem?.Length > 500 ? mensagem.Substring(0, 500) : mensagem,
          Detalhes = detalhes,
          ArquivoXml = ArquivoXml
        };

        _dbContext.ImportacaoXmlNfErros.Add(erroImportacao);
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
    /// Saves the assembled note through the shared helper using this run's transaction context,
    /// keyed by the access key.
    /// </summary>
    private void GravarNotaFiscal() => GravarNotaFiscalImportadaXml.GravarConta(_dbContext, _transaction, NotaXml.ChaveAcesso, NotaFiscal);

    /// <summary>
    /// Holds every part the Montar* steps build, in the shape the shared save helper expects;
    /// Referencias is not filled by this class.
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
