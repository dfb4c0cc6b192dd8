/*
 * Imports an NF-e debit note XML, given as a file path or as raw text, as an entry note. Executar
 * resets the per-call state, validates the input and the optional TpO, then
 * _ContinuarAposValidacoes parses the XML and checks that it is an outgoing debit note not yet
 * recorded. It resolves branch, supplier, TpO, products and units, reusing solutions stored in
 * earlier pendency records for the same access key. Any unresolved lookup adds a pendency. If any
 * exist, the XML and pendencies are saved for a later run; otherwise the Montar* steps build the
 * NotaFiscal aggregate and GravarNotaFiscal receives it. Instance fields carry state between
 * steps, so calls on one instance must not overlap.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using GalraRo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Logging;
using Enterprise.Models;
using Enterprise.Oids;
using Enterprise.UseCases.Endereco;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.Parametro;
using Enterprise.UseCases.Seguranca;
using Enterprise.UseCases.TPO;
using Enterprise.Utilitarios;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFeImporter;
using Enterprise.Utilitarios.NFeImporter.Contracts;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFeDebitoEntrada
{
    /// <summary>
    /// Used only to check the user's permission on the resolved branch code.
    /// </summary>
    readonly IAutorizacaoUsuarioServices _autorizacaoUsuario;
    /// <summary>
    /// Context passed to Executar; every lookup and save in this class goes through it, and the
    /// transaction below is begun on it.
    /// </summary>
    private EnterpriseDBContext _dbContext { get; set; }
    /// <summary>
    /// Created fresh on each Executar; GravarPendencias and GravarErro each open and close their
    /// own transaction on it.
    /// </summary>
    private ITransactionContext _transaction { get; set; }
    /// <summary>
    /// Trimmed input path, null when the XML came as text; stored on pendency and error records.
    /// </summary>
    private string ArquivoXml { get; set; }
    /// <summary>
    /// True when the XML's debit note type is "06". It selects the TpO parameter and pendency type,
    /// forbids a branch as supplier, and makes MontarDocDeOrigem build a payable document.
    /// </summary>
    private bool PagamentoAntecipado { get; set; }
    /// <summary>
    /// Pendencies found in this run. Any entry makes the run save pendencies instead of the note,
    /// and makes MontarDadosItemTributos stop building taxes.
    /// </summary>
    private List<ImportacaoXmlNfPendenciaDetalhe> Pendencias { get; set; }
    /// <summary>
    /// Pendency details already stored for this access key; each resolver method reads its Solucao
    /// to reuse a choice made after an earlier pending run.
    /// </summary>
    private List<ImportacaoXmlNfPendenciaDetalhe> PendenciasPreExistentes { get; set; }
    /// <summary>
    /// Ids of pre-existing pendencies whose solution no longer resolves or is no longer needed;
    /// GravarPendencias deletes them.
    /// </summary>
    private List<int> IdPendenciasRemover { get; set; }
    private NotaFiscalImportada NotaXml { get; set; }
    /// <summary>
    /// Aggregate filled by the Montar* methods, in the order set in _ContinuarAposValidacoes.
    /// </summary>
    private NotaFiscalEntradaSalvar NotaFiscal { get; set; }
    /// <summary>
    /// Oid of the TpO in use, 0 when none. It is set as a side effect of ValidarTpO and
    /// ObterTpOParaImportacao, read when fetching integration values, and saved on pendency and
    /// error records.
    /// </summary>
    private int OidTpONota { get; set; }
    /// <summary>
    /// Messages returned to the caller: one PENDENCIA per new pendency plus ERRO entries from
    /// caught exceptions.
    /// </summary>
    private List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

    public ImportarXmlNFeDebitoEntrada(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
    {
        _autorizacaoUsuario = autorizacaoUsuarioServices;
    }

    /// <summary>
    /// Resets every per-call field before running, because the same instance keeps them between
    /// calls. The validation pipeline and the import body are then passed as two steps to
    /// ExecutarParaObterResultadoOperacao.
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
        PagamentoAntecipado = false;
        ArquivoXml = input?.CaminhoArquivoXml?.Trim();

        return ExecutarParaObterResultadoOperacao.Executar<ImportarXmlNfInput, ImportarXmlNfOutput>(input,
            _ => _ExecutarValidacoes(input),
            _ => _ContinuarAposValidacoes(input)
        );
    }

    /// <summary>
    /// Rules: the input is present; exactly one of path and text is filled (both empty fails the
    /// first check, both filled the second); a given path must exist; and a given TpO must pass
    /// ValidarTpO. The last check returns a message or null rather than a boolean.
    /// </summary>
    private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarXmlNfInput input)
    {
        return new PipelineValidacoes<bool>(true)
            .Adicionar(_ => input != null, "Input não foi informado.")
            .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || !string.IsNullOrWhiteSpace(input.TextoXml),
                "Informe o caminho do arquivo XML ou o texto XML.")
            .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || string.IsNullOrWhiteSpace(input.TextoXml),
                "Informe o caminho do arquivo XML ou o texto XML, nunca os dois juntos.")
            .Adicionar(_ => string.IsNullOrWhiteSpace(input.CaminhoArquivoXml) || File.Exists(input.CaminhoArquivoXml), "Arquivo XML de NF-e não encontrado.")
            .Adicionar(_ => ValidarTpO(input.HierarquiaNumeroTpO)
            ).Executar();
    }

    /// <summary>
    /// Returns an error message or null. An empty TpO is accepted here with OidTpONota left at 0,
    /// so the import later picks one itself. When a TpO is given and valid, OidTpONota stays set,
    /// and _ContinuarAposValidacoes relies on it without validating again.
    /// </summary>
    private string ValidarTpO(string? hierarquiaNumeroTpO)
    {
        OidTpONota = 0;
        if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
        {
            // Debit note TpOs must have a hierarchy number starting with "7": one starting with
            // "7" passes this check, one starting with "1" fails.
            if (!hierarquiaNumeroTpO.StartsWith("7"))
                return $"O TpO da Nota de Débito deve ser de outras entradas.";

            var entidadeTpO = _dbContext.TPOs.Where(x => x.HierarquiaNumero == hierarquiaNumeroTpO).FirstOrDefault();
            OidTpONota = entidadeTpO?.Oid ?? 0;
            // A TpO that does not exist yields oid 0; any oid of 7 or below is reported as not
            // found.
            if (OidTpONota <= 7)
                return $"TpO {hierarquiaNumeroTpO} não encontrado.";
            if (!entidadeTpO.AceitaLancamento)
                return $"TpO {hierarquiaNumeroTpO} não aceita lançamento.";

            // Both required integration values are fetched in one call.
            var integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput
            {
                TpOOid = OidTpONota,
                TpOIntegracaoOid = new[] { TpOIntegracao.INTEGRARFATURAMENTO, 37579 }
            }, _dbContext, true).RBang();

            // The faturamento integration must be "S" in any letter case; a missing value fails.
            if (integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARFATURAMENTO).Select(x => x.Valor).FirstOrDefault()?.ToUpper() != "S")
                return $"TpO {hierarquiaNumeroTpO} não integra com faturamento.";
            // The second value, compared after trimming, must be exactly "6", the emission purpose
            // named in the message.
            if (integracoesTpO.Where(x => x.TpOIntegracaoOid == 37579).Select(x => x.Valor).FirstOrDefault()?.Trim() != "6")
                return "TPO deve estar configurado com a Finalidade emissão NF-e = 6.";
        }

        return null;
    }

    /// <summary>
    /// Runs the import body. DocumentoFiscalXmlException and FileNotFoundException become ERRO
    /// occurrences in the returned output. Any other exception is recorded the same way and
    /// rethrown. codigoFilial and oidFornecedor are declared outside the try so that the error
    /// record carries whatever was resolved before the failure.
    /// </summary>
    private ImportarXmlNfOutput _ContinuarAposValidacoes(ImportarXmlNfInput input)
    {
        var output = new ImportarXmlNfOutput();
        var codigoFilial = "";
        var oidFornecedor = 0;

        try
        {
            // Validation guarantees exactly one source: raw text wins, otherwise the file is read.
            string textoXml = !string.IsNullOrWhiteSpace(input.TextoXml) ? input.TextoXml : File.ReadAllText(input.CaminhoArquivoXml);

            NotaXml = new NFeXmlExtractor().Extract(textoXml);
            output.ChaveAcesso = NotaXml?.ChaveAcesso;

            // Created before the checks so the Montar* methods always find an aggregate.
            NotaFiscal = new();
            if (string.IsNullOrWhiteSpace(NotaXml.ChaveAcesso))
                throw new DocumentoFiscalXmlException($"XML não possui a chave de acesso da Nota de Débito! [{input.CaminhoArquivoXml}]");

            // Only finalidade "6" (debit note) and operation type "1" (outgoing, per the message)
            // are accepted; the issuer's outgoing document is recorded here as an entry.
            if (NotaXml.FinalidadeEmissao != "6")
                throw new DocumentoFiscalXmlException($"XML não corresponde a uma NF-e de Débito! [{NotaXml.ChaveAcesso}]");

            if (NotaXml.TipoOperacao != "1")
                throw new DocumentoFiscalXmlException($"XML não corresponde a uma saída! [{NotaXml.ChaveAcesso}]");

            // Debit type "06" marks advance payment; types "02" and "07" are handled later in the
            // tax and reference steps.
            PagamentoAntecipado = NotaXml.TipoNotaDebito == "06";

            // Only notes addressed to a CNPJ can belong to a branch, so a CPF recipient is
            // rejected and the message shows the formatted CPF.
            if (string.IsNullOrEmpty(NotaXml.Destinatario.Cnpj))
                throw new DocumentoFiscalXmlException($"Nota Fiscal não foi emitida para uma filial do sistema. CPF {new FormatarCpfCnpj().FormatarCPF(NotaXml.Destinatario.Cpf)}. [{NotaXml.ChaveAcesso}]");

            // A positive NUMORD in COMPLEMENTONFENTRA for this key means the note is already
            // recorded.
            if (ExecutarSQL.ObterColuna<int>("NUMORD", "COMPLEMENTONFENTRA", "CHAVEDEACESSONFE", NotaXml.ChaveAcesso, _dbContext) > 0)
                throw new DocumentoFiscalXmlException($"NF-e já lançada no sistema. [{NotaXml.ChaveAcesso}]");

            // Loads the details of any pendency header with this access key, so that the resolvers
            // below reuse their solutions.
            PendenciasPreExistentes = _dbContext.ImportacaoXmlNfPendenciaDetalhes
                .Join(_dbContext.ImportacaoXmlNfPendencias, p1 => p1.ImportacaoXmlNfPendenciaId, p2 => p2.Id, (p1, p2) => new
                {
                    p1,
                    p2
                })
                .Where(p2 => p2.p2.ChaveAcesso == NotaXml.ChaveAcesso)
                .Select(p1 => p1.p1)
                .ToList();

            // The branch is resolved first. Null means it became a pendency, and the permission
            // check is then skipped.
            codigoFilial = ObterFilialXml();
            if (!string.IsNullOrWhiteSpace(codigoFilial) && !_autorizacaoUsuario.ValidarPermissaoFiliais(codigoFilial))
                throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Usuário sem permissão à filial {codigoFilial}. [{NotaXml.ChaveAcesso}]");

            // Supplier oid, or 0 when it became a pendency.
            oidFornecedor = ObterFornecedorXml();
            // For advance payment the supplier must not be a branch, which is checked by looking
            // for a branch with the same oid.
            if (PagamentoAntecipado && oidFornecedor > 7)
            {
                var fornecedorEhFilial = _dbContext.Filiais.Where(x => x.Oid == oidFornecedor).FirstOrDefault();
                if (fornecedorEhFilial != null)
                    throw new DocumentoFiscalXmlException($"NF-e não pode ser importada. Fornecedor {NotaXml.Emitente.RazaoSocial} é uma filial. [{NotaXml.ChaveAcesso}]");
            }

            // A TpO given in the input was already validated and set OidTpONota. Otherwise one
            // comes from a pendency solution or the supplier parameter and is validated here, and
            // a failed check ends the import.
            var hierarquiaNumeroTpO = input.HierarquiaNumeroTpO;
            if (string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                hierarquiaNumeroTpO = ObterTpOParaImportacao(oidFornecedor);
                if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                {
                    var mensagemErroValidacaoTpO = ValidarTpO(hierarquiaNumeroTpO);
                    if (!string.IsNullOrWhiteSpace(mensagemErroValidacaoTpO))
                        throw new DocumentoFiscalXmlException(mensagemErroValidacaoTpO);
                }
            }

            // Integration values are read only for a resolved TpO; with none, the empty list
            // leaves natureza at 0 and the integration flags false.
            var integracoesTpO = new List<ValorIntegracaoTpOOutput>();
            if (OidTpONota > 7)
            {
                integracoesTpO = new ObterValorIntegracoesTpO().Executar(new ObterValorIntegracoesTpOInput
                {
                    TpOOid = OidTpONota,
                    TpOIntegracaoOid = new[]
                    {
                        19275,
                        TpOIntegracao.INTEGRARLIVROSFISCAIS,
                        TpOIntegracao.CONTABILIDADEGERAL,
                        TpOIntegracao.CFODEFAULT
                    }
                }, _dbContext, true).RBang();
            }

            // Order matters: MontarItens reads the header's state and branch and the billing
            // complement's supplier state to adjust each CFOP.
            MontarCapaNF(codigoFilial, oidFornecedor, hierarquiaNumeroTpO, integracoesTpO);
            MontarComplementoFaturamento();
            MontarItens();

            // Pending run: nothing is booked. The header, the XML text and the pendencies are
            // stored, and the output is flagged as waiting.
            if (Pendencias.Count > 0)
            {
                output.Ocorrencias = Ocorrencias;
                output.AguardandoResolverPendencias = true;
                GravarPendencias(codigoFilial, oidFornecedor, textoXml);
            }
            else
            {
                // The header takes the first item's adjusted CFOP; MontarLivrosFiscais reads it,
                // so this line must run before that call.
                NotaFiscal.CapaNF.CFOP = NotaFiscal.Itens.FirstOrDefault()?.Item.CFOP;
                MontarComplementoNota();
                MontarDocDeOrigem();
                // A fiscal books row is written only when the TpO's books integration is "S".
                var integraLivros = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.INTEGRARLIVROSFISCAIS).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S";
                MontarLivrosFiscais(integraLivros);
                MontarReferencias();
                MontarDadosNotaTributos();
                // The success output carries the order number of the saved header.
                GravarNotaFiscal();

                output.ImportacaoComSucesso = true;
                output.NumeroDeOrdemGerado = NotaFiscal.CapaNF.NumeroOrdem;
            }
        }
        catch (DocumentoFiscalXmlException docXmlEx)
        {
            var detalhes = ObterStackTraceCompleta.Obter(docXmlEx);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput { TipoOcorrencia = "ERRO", Descricao = docXmlEx.Message });
            // In automatic mode the failure is also stored through GravarErro.
            if (input.ModoAutomatico)
                GravarErro(docXmlEx.Message, codigoFilial, oidFornecedor, detalhes);
            // Expected failures are returned, not thrown, so the caller reads them from
            // Ocorrencias.
            output.Ocorrencias = Ocorrencias;
        }
        catch (FileNotFoundException fileEx)
        {
            var detalhes = ObterStackTraceCompleta.Obter(fileEx);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput { TipoOcorrencia = "ERRO", Descricao = fileEx.Message, Detalhes = detalhes });
            if (input.ModoAutomatico)
                GravarErro(fileEx.Message, codigoFilial, oidFornecedor, detalhes);
            output.Ocorrencias = Ocorrencias;
        }
        catch (Exception ex)
        {
            var detalhes = ObterStackTraceCompleta.Obter(ex);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput { TipoOcorrencia = "ERRO", Descricao = ex.Message, Detalhes = detalhes });
            if (input.ModoAutomatico)
                GravarErro(ex.Message, codigoFilial, oidFornecedor, detalhes);
            // Unexpected errors propagate after being recorded.
            throw;
        }

        return output;
    }

    /// <summary>
    /// Builds the header from the XML and the resolved branch, supplier and TpO. Emission and
    /// arrival dates both take the emission date, and ValorContabil and ValorIsentoIcms both take
    /// the note total. The number is left-padded, so "123" becomes "000123". Natureza is the value
    /// read under integration 19275 converted to int, or 0 when absent.
    /// </summary>
    private void MontarCapaNF(string codigoFilial, int oidFornecedor, string hierarquiaNumeroTpO, List<ValorIntegracaoTpOOutput> integracoesTpO)
    {
        NotaFiscal.CapaNF = new NotaFiscalEntrada
        {
            NumeroNota = NotaXml.Numero?.PadLeft(6, '0'),
            Serie = NotaXml.Serie,
            DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date,
            DataChegada = NotaXml.DataEmissao.Value.DateTime.Date,
            CodigoFilial = codigoFilial,
            OidFornecedor = oidFornecedor,
            TPO = hierarquiaNumeroTpO,
            CodigoNaturezaOperacao = integracoesTpO.Where(x => x.TpOIntegracaoOid == 19275).Select(x => x.Valor).FirstOrDefault()?.ToInt32() ?? 0,
            ValorContabil = NotaXml.Totais.ValorTotalNota.Value,
            ValorIsentoIcms = NotaXml.Totais.ValorTotalNota.Value,
            IntegracaoContabilidadeGeral = integracoesTpO.Where(x => x.TpOIntegracaoOid == TpOIntegracao.CONTABILIDADEGERAL).Select(x => x.Valor).FirstOrDefault()?.ToUpper() == "S",
            IntegracaoEstoque = "0",
            EspecieDocumento = "NF",
            Atualizado = true,
            CustoMedio = false,
            Integrado = false,
            Estado = NotaXml.Destinatario.Endereco.Uf,
            ModeloNF = "55"
        };

        // When the recipient's address has no UF, the branch's commercial address supplies it, or
        // "" if none is found.
        if (string.IsNullOrWhiteSpace(NotaFiscal.CapaNF.Estado))
        {
            NotaFiscal.CapaNF.Estado = new ObterEnderecosPessoa().Executar(new ObterEnderecosPessoaInput
            {
                CodigoFilial = codigoFilial,
                OidClassificacaoEndereco = new[] { Oid.Classificacao.Endereco.COMERCIAL },
                RetornarSomenteUm = true
            }, _dbContext).RBang().FirstOrDefault()?.SiglaUF ?? "";
        }
    }

    /// <summary>
    /// Marks the entry complement as a debit note created by XML import and keeps the access key.
    /// </summary>
    private void MontarComplementoNota()
    {
        NotaFiscal.ComplementoNF = new ComplementoNotaFiscalEntrada
        {
            ChaveDeAcessoNFe = NotaXml.ChaveAcesso,
            FinalidadeNFe = FinalidadeNFe.NotaDebito,
            FlagCriacao = FlagCriacaoNotaFiscal.CriadoPelaEnterpriseViaImportacaoXml,
            FlagPisCofins = 0,
            FlagEmissao = 1
        };
    }

    /// <summary>
    /// Copies the issuer's data, with razão social falling back to nome fantasia. Endereco joins
    /// street, number and complement, adding each separator only when its part is present: "Rua A",
    /// "10", "Sala 2" gives "Rua A, 10 - Sala 2". Estado is uppercased, and MontarItens compares it
    /// with the header's state.
    /// </summary>
    private void MontarComplementoFaturamento()
    {
        NotaFiscal.ComplementoFaturamento = new ComplementoNotaFiscalFaturamento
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
            Estado = NotaXml.Emitente.Endereco.Uf?.Trim()?.ToUpper()
        };
    }

    /// <summary>
    /// For each XML item, resolves the product and unit, either of which may become a pendency and
    /// come back null, then builds the entry item and its taxes. Each item goes both into
    /// NotaFiscal.Itens, with its complement and taxes, and into the header's ItensNota.
    /// </summary>
    private void MontarItens()
    {
        var estadoFornecedor = NotaFiscal.ComplementoFaturamento.Estado;
        NotaFiscal.Itens = new List<ItemNotaSalvar>();
        NotaFiscal.CapaNF.ItensNota = new List<ItemNotaFiscalEntrada>();
        foreach (var itemXml in NotaXml.Itens)
        {
            var produto = ObterProdutoXml(itemXml, NotaXml.Emitente.Cnpj);

            // The item number is padded to five digits, so 3 becomes "00003". PrecoTotal is unit
            // price times quantity, with missing values as 0, passed to MathHelper.Arredondar with
            // 2. Cst is the first character of the product's origin followed by "90" (origin "1"
            // gives "190"), or "0" without an origin.
            var item = new ItemNotaFiscalEntrada
            {
                Item = itemXml.NumeroItem.ToString().PadLeft(5, '0'),
                NumeroNota = NotaFiscal.CapaNF.NumeroNota,
                Serie = NotaFiscal.CapaNF.Serie,
                DataChegada = NotaFiscal.CapaNF.DataChegada,
                CodigoFilial = NotaFiscal.CapaNF.CodigoFilial,
                Preco = itemXml.ValorUnitarioComercial ?? 0,
                Quantidade = itemXml.QuantidadeComercial ?? 0,
                PrecoTotal = MathHelper.Arredondar((itemXml.ValorUnitarioComercial ?? 0) * (itemXml.QuantidadeComercial ?? 0), 2),
                EstoqueAtualizado = false,
                CFOP = TratarCFOP(itemXml.Cfop, NotaFiscal.CapaNF.Estado, estadoFornecedor),
                CodigoProduto = produto?.CodigoProduto,
                DigitoVerificador = produto?.DigitoVerificador,
                CodigoMensagemTributaria = "",
                CodigoClassificacaoFiscal = produto?.CodigoClassificacaoFiscal,
                Cst = string.IsNullOrEmpty(produto?.Origem) ? "0" : produto.Origem.Substring(0, 1) + "90"
            };
            // The unit is resolved after the item is built because it needs the product found
            // above.
            item.Unidade = ObterUnidadeProdutoXml(itemXml, produto);
            // Compares the unit with the product's units in order: Unidade1 gives 1, Unidade2
            // gives FatorConversao, Unidade3 gives FatorConversao3 (0 when that factor is
            // missing), and no match gives 0.
            item.FatorConversao = item.Unidade == produto?.Unidade1 ? 1
                : item.Unidade == produto?.Unidade2 ? produto?.FatorConversao ?? 0
                : item.Unidade == produto?.Unidade3 ? produto?.FatorConversao3 ?? 0
                : 0;

            // Runs after product and unit are resolved, so their pendencies for this item are
            // already counted.
            var tributos = MontarDadosItemTributos(itemXml, item);

            // The complement shares the item's number.
            item.Complemento = new ItemNotaFiscalEntradaComplemento
            {
                Item = item.Item
            };

            NotaFiscal.Itens.Add(new ItemNotaSalvar
            {
                Item = item,
                Complemento = item.Complemento,
                Tributos = tributos
            });
            NotaFiscal.CapaNF.ItensNota.Add(item);
        }
    }

    /// <summary>
    /// Always replaces the list. It adds one row, from the header's CFOP, natureza and exempt
    /// value, only when the fiscal books integrate.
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
                ValorIsentoIcms = NotaFiscal.CapaNF.ValorIsentoIcms,
            });
        }
    }

    /// <summary>
    /// Copies the item's CBS/IBS data from the XML. Once any pendency exists it returns an empty
    /// object, since a pending run saves no items. Later steps may override values: a competence
    /// adjustment, effective rates missing from the XML, and debit types "02" and "07".
    /// </summary>
    private DadosItemTributos MontarDadosItemTributos(ItemNFe itemXml, ItemNotaFiscalEntrada item)
    {
        if (Pendencias.Count > 0)
            return new();

        var tributos = new DadosItemTributos
        {
            NumeroItem = item.Item.ToInt32(),
            CodigoClassificacaoTributariaCBSIBS = itemXml.Impostos.IbsCbs.ClassificacaoTributaria,
            CSTCBSIBS = itemXml.Impostos.IbsCbs.Cst,
            ValorBaseCalculoCBSIBS = itemXml.Impostos.IbsCbs.BaseCalculo,
            PercentualReducaoAliquotaCBS = itemXml.Impostos.IbsCbs.Cbs?.PercentualReducaoAliquota,
            PercentualCBS = itemXml.Impostos.IbsCbs.Cbs?.Aliquota,
            AliquotaEfetivaCBS = itemXml.Impostos.IbsCbs.Cbs?.AliquotaEfetiva,
            ValorCBS = itemXml.Impostos.IbsCbs.Cbs?.Valor,
            PercentualDiferimentoCBS = itemXml.Impostos.IbsCbs.Cbs?.PercentualDiferimento,
            ValorDiferimentoCBS = itemXml.Impostos.IbsCbs.Cbs?.ValorDiferido,
            ValorIBS = itemXml.Impostos.IbsCbs.ValorIbsTotal,
            PercentualReducaoAliquotaEstado = itemXml.Impostos.IbsCbs.IbsUf?.PercentualReducaoAliquota,
            PercentualIBSEstado = itemXml.Impostos.IbsCbs.IbsUf?.Aliquota,
            AliquotaEfetivaEstado = itemXml.Impostos.IbsCbs.IbsUf?.AliquotaEfetiva,
            ValorIBSEstado = itemXml.Impostos.IbsCbs.IbsUf?.Valor,
            PercentualDiferimentoEstado = itemXml.Impostos.IbsCbs.IbsUf?.PercentualDiferimento,
            ValorDiferimentoEstado = itemXml.Impostos.IbsCbs.IbsUf?.ValorDiferido,
            PercentualReducaoAliquotaMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.PercentualReducaoAliquota,
            PercentualIBSMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.Aliquota,
            AliquotaEfetivaMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.AliquotaEfetiva,
            ValorIBSMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.Valor,
            PercentualDiferimentoMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.PercentualDiferimento,
            ValorDiferimentoMunicipio = itemXml.Impostos.IbsCbs.IbsMunicipal?.ValorDiferido,
            ChaveAcessoNFeReferenciado = itemXml.DocumentoReferenciado?.ChaveAcesso,
            NumeroItemReferenciado = itemXml.DocumentoReferenciado?.NumeroItem
        };

        // With a competence adjustment, its CBS and IBS values replace the item values, and all
        // IBS goes to the state with the municipal share at 0. The CBS and state rates are then
        // recalculated from the base and these values through CalculadoraCBSIBS, and each
        // effective rate is set equal to its rate.
        if (itemXml.Impostos.IbsCbs.AjusteCompetencia is not null)
        {
            tributos.ValorCBS = itemXml.Impostos.IbsCbs.AjusteCompetencia.ValorCbs;
            tributos.ValorIBS = itemXml.Impostos.IbsCbs.AjusteCompetencia.ValorIbs;
            tributos.ValorIBSEstado = tributos.ValorIBS;
            tributos.ValorIBSMunicipio = 0;
            tributos.PercentualCBS = CalculadoraCBSIBS.CalcularAliquotaImpostoPorValor(tributos.ValorBaseCalculoCBSIBS, tributos.ValorCBS, 0);
            tributos.AliquotaEfetivaCBS = tributos.PercentualCBS;
            tributos.PercentualIBSEstado = CalculadoraCBSIBS.CalcularAliquotaImpostoPorValor(tributos.ValorBaseCalculoCBSIBS, tributos.ValorIBSEstado, 0);
            tributos.AliquotaEfetivaEstado = tributos.PercentualIBSEstado;
        }

        // Effective rates still missing are derived from the rate and its reduction percentage;
        // values set above or read from the XML are kept.
        tributos.AliquotaEfetivaCBS ??= CalculadoraCBSIBS.CalcularAliquotaEfetiva(tributos.PercentualCBS, tributos.PercentualReducaoAliquotaCBS, 0);
        tributos.AliquotaEfetivaEstado ??= CalculadoraCBSIBS.CalcularAliquotaEfetiva(tributos.PercentualIBSEstado, tributos.PercentualReducaoAliquotaEstado, 0);
        tributos.AliquotaEfetivaMunicipio ??= CalculadoraCBSIBS.CalcularAliquotaEfetiva(tributos.PercentualIBSMunicipio, tributos.PercentualReducaoAliquotaMunicipio, 0);

        // Type "02" moves CBS and IBS into the adjustment fields and type "07" into the credit
        // reversal fields, zeroing the regular values in both cases. For example, CBS 12 becomes
        // ValorCBSAjuste 12 and ValorCBS 0. MontarDadosNotaTributos sums these fields for the
        // totals.
        if (NotaXml.TipoNotaDebito == "02")
        {
            tributos.ValorCBSAjuste = tributos.ValorCBS;
            tributos.ValorIBSAjuste = tributos.ValorIBS;
            tributos.ValorCBS = 0;
            tributos.ValorIBSEstado = 0;
            tributos.ValorIBSMunicipio = 0;
            tributos.ValorIBS = 0;
        }
        else if (NotaXml.TipoNotaDebito == "07")
        {
            tributos.ValorCBSEstornoCredito = tributos.ValorCBS;
            tributos.ValorIBSEstornoCredito = tributos.ValorIBS;
            tributos.ValorCBS = 0;
            tributos.ValorIBSEstado = 0;
            tributos.ValorIBSMunicipio = 0;
            tributos.ValorIBS = 0;
        }

        tributos.SetPropertiesDefaultValues();

        return tributos;
    }

    /// <summary>
    /// Links the debit note to the note it refers to. Type "07" points to an entry note, and any
    /// other type to an outgoing one. The key comes from the note-level references, or else from
    /// the first item that carries one.
    /// </summary>
    private void MontarReferencias()
    {
        NotaFiscal.Referencias = new List<ReferenciaNotaFiscalComplementar>();
        var tipoNotaReferenciada = NotaXml.TipoNotaDebito == "07" ? "E" : "S";
        var chaveAcessoNotaReferenciada = NotaXml.DocumentosReferenciados?.FirstOrDefault()?.ChaveAcesso ?? "";
        if (string.IsNullOrWhiteSpace(chaveAcessoNotaReferenciada))
            chaveAcessoNotaReferenciada = NotaXml.Itens.Where(x => !string.IsNullOrWhiteSpace(x.DocumentoReferenciado?.ChaveAcesso)).FirstOrDefault()?.DocumentoReferenciado.ChaveAcesso;
        // A key that matches no recorded note stops the import; no key at all means no reference
        // row.
        var numOrdNotaReferenciada = _ObterNumOrdPelaChave(chaveAcessoNotaReferenciada, tipoNotaReferenciada, _dbContext);
        if (numOrdNotaReferenciada == 0 && !string.IsNullOrWhiteSpace(chaveAcessoNotaReferenciada))
            throw new DocumentoFiscalXmlException($"Importação não pode ser realizada porque a nota referenciada por essa nota de débito não foi encontrada. Chave de acesso: " + chaveAcessoNotaReferenciada);

        // Only the order number matching the referenced type is filled; the other stays 0.
        if (numOrdNotaReferenciada > 0)
            NotaFiscal.Referencias.Add(new ReferenciaNotaFiscalComplementar
            {
                NumeroOrdemEntrada = tipoNotaReferenciada == "E" ? numOrdNotaReferenciada : 0,
                NumeroOrdemSaida = tipoNotaReferenciada != "E" ? numOrdNotaReferenciada : 0
            });
    }

    /// <summary>
    /// Note-level CBS/IBS totals are first copied from the XML totals. When the first item carries
    /// a competence period, the CBS and state IBS totals are re-summed from the item values
    /// replaced in MontarDadosItemTributos, and TotalIBS equals the state total because the
    /// municipal share was zeroed. For "02" and "07", totals are summed from the adjustment or
    /// reversal fields instead, overriding those sums because the regular item values are 0.
    /// </summary>
    private void MontarDadosNotaTributos()
    {
        NotaFiscal.Tributos = new DadosNotaTributos
        {
            TipoNotaFiscalDebito = NotaXml.TipoNotaDebito,
            PercentualRedutor = NotaXml.CompraGovernamental?.PercentualRedutor,
            TipoEnteGovernamental = NotaXml.CompraGovernamental?.TipoEnteGovernamental?.ToByte(),
            TipoOperacaoGovernamental = NotaXml.CompraGovernamental?.TipoOperacaoGovernamental?.ToByte(),
            CodigoMunicipioFatoGeradorIBS = NotaXml.CodigoMunicipioFatoGeradorIbs?.ToInt32(),

            CompetenciaApuracao = NotaXml.Itens.FirstOrDefault()?.Impostos.IbsCbs?.AjusteCompetencia?.CompetenciaApuracao,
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

        if (!string.IsNullOrWhiteSpace(NotaFiscal.Tributos.CompetenciaApuracao))
        {
            NotaFiscal.Tributos.TotalCBS = NotaFiscal.Itens.Sum(x => x.Tributos.ValorCBS);
            NotaFiscal.Tributos.TotalIBSEstado = NotaFiscal.Itens.Sum(x => x.Tributos.ValorIBSEstado);
            NotaFiscal.Tributos.TotalIBS = NotaFiscal.Tributos.TotalIBSEstado;
        }

        if (NotaXml.TipoNotaDebito == "02")
        {
            NotaFiscal.Tributos.TotalCBS = NotaFiscal.Itens.Sum(x => x.Tributos.ValorCBSAjuste);
            NotaFiscal.Tributos.TotalIBSEstado = NotaFiscal.Itens.Sum(x => x.Tributos.ValorIBSAjuste);
            NotaFiscal.Tributos.TotalIBS = NotaFiscal.Tributos.TotalIBSEstado;
        }
        else if (NotaXml.TipoNotaDebito == "07")
        {
            NotaFiscal.Tributos.TotalCBS = NotaFiscal.Itens.Sum(x => x.Tributos.ValorCBSEstornoCredito);
            NotaFiscal.Tributos.TotalIBSEstado = NotaFiscal.Itens.Sum(x => x.Tributos.ValorIBSEstornoCredito);
            NotaFiscal.Tributos.TotalIBS = NotaFiscal.Tributos.TotalIBSEstado;
        }

        NotaFiscal.Tributos.SetPropertiesDefaultValues();
    }

    /// <summary>
    /// Only advance payment notes get a payable origin document. Its destination oid is read from
    /// FILIALCAD by branch code and its TPO oid by hierarchy number. Both supplier fields come from
    /// the header, and the value equals ValorContabil. The classification uses the payable origin
    /// document category.
    /// </summary>
    private void MontarDocDeOrigem()
    {
        if (PagamentoAntecipado)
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
    }

    /// <summary>
    /// With branch "SP" and supplier "RJ", "5102" becomes "6102"; with both in "SP", "6102" becomes
    /// "5102". Substring(1, 3) keeps the three digits after the first, so the CFOP must have at
    /// least four characters.
    /// </summary>
    private string TratarCFOP(string cfop, string estadoFilial, string estadoFornecedor)
    {
        // Notas de fornecedor de outro estado deveriam vir com CFOP iniciando em 6, mas como as notas de saída de uma filial são lançadas para ela própria no Enterprise e o CFOP delas
        // inicia em 5, se a nota do fornecedor for com CFOP 5 ela fica desbalanceada e não abate as pendências de fiscal para essa filial. Por isso ajustamos o CFOP das notas de outros estados
        // para fins de importação. O mesmo acontece com CFOP 6 de entrada do estado mas na realidade é 5.
        if (cfop.StartsWith("5") && estadoFilial != estadoFornecedor)
            return "6" + cfop.Substring(1, 3);
        if (cfop.StartsWith("6") && estadoFilial == estadoFornecedor)
            return "5" + cfop.Substring(1, 3);

        return cfop;
    }

    /// <summary>
    /// Returns the NUMORD of a recorded note for an access key, searching the entry complements for
    /// "E" and the outgoing complements otherwise. A blank key returns 0 without a query.
    /// </summary>
    private Func<string?, string?, EnterpriseDBContext, int> _ObterNumOrdPelaChave = new Memoize<string?, string?, EnterpriseDBContext, int>(new Func<string?, string?, EnterpriseDBContext, int>((chaveRef, tipoNotaRef, dbContext) =>
    {
        if (!string.IsNullOrWhiteSpace(chaveRef))
            return ExecutarSQL.ObterColuna<int>("NUMORD", tipoNotaRef == "E" ? "COMPLEMENTONFENTRA" : "COMPLEMENTONFSAIDA", "CHAVEDEACESSONFE", chaveRef, dbContext);
        return 0;
    }))._();

    /// <summary>
    /// Resolves the branch code. A stored solution is a branch oid above 7; if it maps to a branch
    /// code, that code is used, otherwise the pendency is queued for removal. Then
    /// ObterFilialXmlNFe is tried with the recipient CNPJ. A chosen branch clears any old pendency;
    /// no candidates fails the import; candidates without a choice create a branch pendency and
    /// return null.
    /// </summary>
    private string ObterFilialXml()
    {
        var pendenciaFilial = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FILIAL").FirstOrDefault();
        if (pendenciaFilial != null && !string.IsNullOrWhiteSpace(pendenciaFilial.Solucao) && pendenciaFilial.Solucao.ToInt32() > 7)
        {
            var escolhido = ExecutarSQL.ObterColuna<string>("FILIAL", "FILIAL_R", "OID", pendenciaFilial.Solucao.ToInt32(), _dbContext);
            if (!string.IsNullOrWhiteSpace(escolhido))
                return escolhido;
            IdPendenciasRemover.Add(pendenciaFilial.Id);
            pendenciaFilial = null;
        }

        var resultado = new ObterFilialXmlNFe().Executar(NotaXml.Destinatario.Cnpj, _dbContext).RBang();
        if (resultado.FilialEscolhida != null)
        {
            if (pendenciaFilial != null)
                IdPendenciasRemover.Add(pendenciaFilial.Id);
            return resultado.FilialEscolhida.Codigo;
        }

        if ((resultado.FiliaisLocalizadas?.Count ?? 0) == 0)
            throw new DocumentoFiscalXmlException($"CNPJ do destinatário não cadastrado como filial. CNPJ {new FormatarCpfCnpj().FormatarCNPJ(NotaXml.Destinatario.Cnpj)}. [{NotaXml.ChaveAcesso}]");

        // Any existing unsolved pendency is passed in so the helper can build on it.
        pendenciaFilial = ImportacaoXmlHelper.MontarPendenciaFilial(
            pendenciaFilial,
            NotaXml.Destinatario.Cnpj,
            NotaXml.Destinatario.RazaoSocial
        );
        Pendencias.Add(pendenciaFilial);
        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
        {
            TipoOcorrencia = "PENDENCIA",
            Descricao = pendenciaFilial.Mensagem
        });

        return null;
    }

    /// <summary>
    /// Picks the TpO when the input has none, setting OidTpONota together with the returned
    /// hierarchy number. Order: a pendency solution naming an existing TpO, then the supplier's
    /// parameter (advance payment or debit default), then a new TpO pendency. An empty string means
    /// no TpO.
    /// </summary>
    private string ObterTpOParaImportacao(int oidFornecedor)
    {
        var pendenciaTpO = PendenciasPreExistentes.Where(x => x.TipoPendencia == "TPO").FirstOrDefault();
        if (pendenciaTpO != null && !string.IsNullOrWhiteSpace(pendenciaTpO.Solucao) && pendenciaTpO.Solucao.ToInt32() > 7)
        {
            var hierarquiaNumeroTpO = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", pendenciaTpO.Solucao.ToInt32(), _dbContext);
            if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
            {
                OidTpONota = pendenciaTpO.Solucao.ToInt32();
                return hierarquiaNumeroTpO;
            }
            IdPendenciasRemover.Add(pendenciaTpO.Id);
            pendenciaTpO = null;
        }

        // Without a resolved supplier there is no parameter to read. The TpO stays blank while the
        // supplier is pending; with no supplier pendency the import fails unless a TpO is supplied.
        if (oidFornecedor > 7)
        {
            // The parameter value is a TpO oid: "1234" would be looked up by OID and, if found,
            // its hierarchy number returned.
            var parametro = PagamentoAntecipado ? "TPO_IMPORTACAO_NFE_PAGAMENTO_ANTECIPADO" : "TPO_PADRAO_IMPORTACAO_NFE_DEBITO";
            var tpoOid = new ObterParametros().Executar(new ObterParametroInput { OidItem = oidFornecedor, NomeInterno = parametro }, _dbContext, true).RBang().Valor;
            if (!string.IsNullOrWhiteSpace(tpoOid))
            {
                var hierarquiaNumeroTpO = ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO", "OID", Convert.ToInt32(tpoOid), _dbContext);
                if (!string.IsNullOrWhiteSpace(hierarquiaNumeroTpO))
                {
                    OidTpONota = Convert.ToInt32(tpoOid);
                    return hierarquiaNumeroTpO;
                }
            }

            // When the parameter is missing or points to no TpO, the TpO becomes a pendency for
            // this supplier.
            pendenciaTpO = ImportacaoXmlHelper.MontarPendenciaTpO(
                pendenciaTpO,
                PagamentoAntecipado ? TipoImportacaoXmlNf.NotaDebitoPagamentoAntecipado : TipoImportacaoXmlNf.NotaDebito,
                oidFornecedor: oidFornecedor,
                cnpjFornecedor: NotaXml.Emitente.Cnpj,
                nomeFornecedor: ExecutarSQL.ObterNome(oidFornecedor, _dbContext),
                NotaXml.Emitente.RazaoSocial,
                null
            );
            Pendencias.Add(pendenciaTpO);
            Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
            {
                TipoOcorrencia = "PENDENCIA",
                Descricao = pendenciaTpO.Mensagem
            });
        }
        else if (!Pendencias.Any(x => x.TipoPendencia == "FORNECEDOR"))
            throw new DocumentoFiscalXmlException($"O TpO da Nota de Débito não foi configurado nem informado.");

        return "";
    }

    /// <summary>
    /// Resolves the supplier oid. A stored solution is kept if that oid exists in FORNECEDOR_R,
    /// otherwise queued for removal. Then exactly one supplier whose identifier equals the
    /// formatted issuer CNPJ is accepted. None or several create a supplier pendency and return 0.
    /// </summary>
    private int ObterFornecedorXml()
    {
        var pendenciaFornecedor = PendenciasPreExistentes.Where(x => x.TipoPendencia == "FORNECEDOR").FirstOrDefault();
        if (pendenciaFornecedor != null && !string.IsNullOrWhiteSpace(pendenciaFornecedor.Solucao) && pendenciaFornecedor.Solucao.ToInt32() > 7)
        {
            var oidFornecedor = ExecutarSQL.ObterColuna<int>("OID", "FORNECEDOR_R", "OID", pendenciaFornecedor.Solucao.ToInt32(), _dbContext);
            if (oidFornecedor > 0)
                return pendenciaFornecedor.Solucao.ToInt32();

            IdPendenciasRemover.Add(pendenciaFornecedor.Id);
            pendenciaFornecedor = null;
        }

        var listaFornecedorCnpj = ExecutarSQL.ObterColunaList<int>("OID", "FORNECEDOR_R", "IDENTIFICADOR", NotaXml.Emitente.Cnpj.FormatarCNPJ(true), _dbContext);
        if (listaFornecedorCnpj.Count == 1)
        {
            if (pendenciaFornecedor != null)
                IdPendenciasRemover.Add(pendenciaFornecedor.Id);
            return listaFornecedorCnpj[0];
        }

        // Não achei pelo identificador. Vamos passar cpf ou cnpj para tentar localizar no banco
        var identificador = !string.IsNullOrWhiteSpace(NotaXml.Emitente.Cnpj) ? NotaXml.Emitente.Cnpj : NotaXml.Emitente.Cpf;
        pendenciaFornecedor = ImportacaoXmlHelper.MontarPendenciaFornecedor(
            pendenciaFornecedor,
            identificador,
            NotaXml.Emitente.NomeFantasia,
            NotaXml.Emitente.RazaoSocial,
            NotaXml.Emitente.InscricaoEstadual,
            NotaXml.Emitente.InscricaoMunicipal
        );
        Pendencias.Add(pendenciaFornecedor);
        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
        {
            TipoOcorrencia = "PENDENCIA",
            Descricao = pendenciaFornecedor.Mensagem
        });
        return 0;
    }

    /// <summary>
    /// Resolves an item's product. Here a stored solution is a product code rather than an oid, and
    /// it is used if such a product exists. Otherwise ObterProdutoXmlNFe searches by the item's
    /// code, barcode and issuer CNPJ, and when nothing is chosen a pendency for this item number is
    /// created and null returned.
    /// </summary>
    private ProdutoLocalizadoXml? ObterProdutoXml(ItemNFe itemXml, string cnpj)
    {
        var pendenciaProduto = PendenciasPreExistentes.Where(x => x.TipoPendencia == "PRODUTO" && x.NumeroItem == itemXml.NumeroItem).FirstOrDefault();
        if (pendenciaProduto != null && !string.IsNullOrWhiteSpace(pendenciaProduto.Solucao))
        {
            var produto = _dbContext.Produtos.Where(x => x.Codigo == pendenciaProduto.Solucao).FirstOrDefault();
            if (produto != null)
                return new ProdutoLocalizadoXml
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
                    CodigoClassificacaoFiscal = produto.CodigoClassificacaoFiscal,
                };

            IdPendenciasRemover.Add(pendenciaProduto.Id);
            pendenciaProduto = null;
        }

        var input = new ObterProdutoXmlNFeInput
        {
            CodigoProdutoXml = itemXml.CodigoProduto,
            CodigoEanXml = itemXml.CodigoBarras,
            CnpjEmitente = cnpj
        };
        var resultado = new ObterProdutoXmlNFe().Executar(input, _dbContext).RBang();
        if (resultado.ProdutoEscolhido != null)
        {
            if (pendenciaProduto != null)
                IdPendenciasRemover.Add(pendenciaProduto.Id);
            return resultado.ProdutoEscolhido;
        }

        pendenciaProduto = ImportacaoXmlHelper.MontarPendenciaProduto(pendenciaProduto, itemXml, cnpj);
        Pendencias.Add(pendenciaProduto);
        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
        {
            TipoOcorrencia = "PENDENCIA",
            Descricao = pendenciaProduto.Mensagem
        });
        return null;
    }

    /// <summary>
    /// Resolves the item's unit symbol. A stored solution is kept only when it matches one of the
    /// product's three units, ignoring case and surrounding spaces, and is returned as stored; with
    /// no product it is discarded. Then ObterUnidadeProdutoXmlNFe is tried, an oid above 7 meaning
    /// a unit was found. Otherwise a unit pendency is created and null returned.
    /// </summary>
    private string ObterUnidadeProdutoXml(ItemNFe itemXml, ProdutoLocalizadoXml produto)
    {
        var pendenciaUnidade = PendenciasPreExistentes.Where(x => x.TipoPendencia == "UNIDADE" && x.NumeroItem == itemXml.NumeroItem).FirstOrDefault();
        if (pendenciaUnidade != null && !string.IsNullOrWhiteSpace(pendenciaUnidade.Solucao))
        {
            if (produto != null)
            {
                if (pendenciaUnidade.Solucao.Trim().IsInIgnoreCase(produto.Unidade1?.Trim(), produto.Unidade2?.Trim(), produto.Unidade3?.Trim()))
                    return pendenciaUnidade.Solucao;
            }
            IdPendenciasRemover.Add(pendenciaUnidade.Id);
            pendenciaUnidade = null;
        }

        var input = new ObterUnidadeProdutoXmlNFeInput
        {
            UnidadeXml = itemXml.UnidadeComercial,
            Unidade1 = produto?.Unidade1,
            Unidade2 = produto?.Unidade2,
            Unidade3 = produto?.Unidade3
        };
        var unidadeEscolhida = new ObterUnidadeProdutoXmlNFe().Executar(input, _dbContext).RBang();
        if (unidadeEscolhida.Oid > 7)
        {
            if (pendenciaUnidade != null)
                IdPendenciasRemover.Add(pendenciaUnidade.Id);
            return unidadeEscolhida.Simbolo;
        }

        pendenciaUnidade = ImportacaoXmlHelper.MontarPendenciaUnidadeProduto(pendenciaUnidade, itemXml, produto);
        Pendencias.Add(pendenciaUnidade);
        Ocorrencias.Add(new OcorrenciaImportacaoXmlNfOutput
        {
            TipoOcorrencia = "PENDENCIA",
            Descricao = pendenciaUnidade.Mensagem
        });
        return null;
    }

    /// <summary>
    /// Saves the pending state in one transaction. The header for this access key is reused or
    /// created and its fields refreshed with the XML text. Then details are added or updated and
    /// stale ones deleted. Any failure rolls back and rethrows.
    /// </summary>
    private void GravarPendencias(string codigoFilial, int oidEmitente, string xml)
    {
        var pendenciaXmlNf = _dbContext.ImportacaoXmlNfPendencias.Where(x => x.ChaveAcesso == NotaXml.ChaveAcesso).FirstOrDefault();
        if (pendenciaXmlNf == null)
            pendenciaXmlNf = new ImportacaoXmlNfPendencia { ChaveAcesso = NotaXml.ChaveAcesso };

        _transaction.BeginTransaction(_dbContext);
        try
        {
            pendenciaXmlNf.DataImportacao = new ObterDataHoraBD().Executar(_dbContext);
            pendenciaXmlNf.TipoNota = "E";
            pendenciaXmlNf.Finalidade = NotaXml.FinalidadeEmissao;
            pendenciaXmlNf.NumeroNota = NotaXml.Numero?.PadLeft(6, '0');
            pendenciaXmlNf.Serie = NotaXml.Serie;
            pendenciaXmlNf.ModeloNF = NotaXml.Modelo;
            pendenciaXmlNf.DataEmissao = NotaXml.DataEmissao.Value.DateTime.Date;
            pendenciaXmlNf.Valor = NotaXml.Totais.ValorTotalNota.Value;
            pendenciaXmlNf.CodigoFilial = codigoFilial ?? "";
            pendenciaXmlNf.TpOOid = OidTpONota;
            pendenciaXmlNf.TextoXml = xml;
            pendenciaXmlNf.ArquivoXml = ArquivoXml;
            pendenciaXmlNf.EmitenteOid = oidEmitente;

            if (pendenciaXmlNf.Id > 0)
                _dbContext.ImportacaoXmlNfPendencias.Update(pendenciaXmlNf);
            else
            {
                // A new header is saved first so that its generated Id exists for the details
                // below.
                _dbContext.ImportacaoXmlNfPendencias.Add(pendenciaXmlNf);
                _dbContext.SaveChanges();
            }

            foreach (var pendenciaDetalhe in Pendencias)
            {
                pendenciaDetalhe.ImportacaoXmlNfPendenciaId = pendenciaXmlNf.Id;
                if (pendenciaDetalhe.Id > 0)
                    _dbContext.ImportacaoXmlNfPendenciaDetalhes.Update(pendenciaDetalhe);
                else
                    _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(pendenciaDetalhe);
            }

            // Removal uses the tracked entities loaded at the start; an id not found among them is
            // skipped.
            foreach (var id in IdPendenciasRemover)
            {
                var pendenciasParaRemover = PendenciasPreExistentes.Where(x => x.Id == id).FirstOrDefault();
                if (pendenciasParaRemover != null)
                    _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(pendenciasParaRemover);
            }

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
    /// Stores one error row in its own transaction, committing on success and rolling back and
    /// rethrowing on failure.
    /// </summary>
    private void GravarErro(string? mensagem, string? codigoFilial, int oidEmitente, string? detalhes)
    {
        // Clears tracked entities first, so changes left by the failed import are not written by
        // the SaveChanges below.
        _dbContext.ChangeTracker.Clear();
        _transaction.BeginTransaction(_dbContext);
        try
        {
            var data = new ObterDataHoraBD().Executar(_dbContext);
            // Fields fall back to "" or 0 when the XML was not parsed, and the emission date falls
            // back to the database date. A message over 500 characters is cut to its first 500, so
            // 620 characters become 500.
            var erro = new ImportacaoXmlNfErro
            {
                TipoNota = "E",
                Finalidade = NotaXml?.FinalidadeEmissao ?? "",
                Filial = codigoFilial ?? "",
                NumeroNota = NotaXml?.Numero?.PadLeft(6, '0') ?? "",
                ModeloNF = NotaXml?.Modelo ?? "",
                Serie = NotaXml?.Serie ?? "",
                DataEmissao = NotaXml?.DataEmissao?.DateTime.Date ?? data.Date,
                Valor = NotaXml?.Totais?.ValorTotalNota ?? 0,
                DataProcessamento = data,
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

    /// <summary>
    /// Groups every record built for one entry note: header, complements, fiscal books, references,
    /// items, taxes and, for advance payment, the origin document.
    /// </summary>
    private class NotaFiscalEntradaSalvar
    {
        public NotaFiscalEntrada CapaNF { get; set; }
        public ComplementoNotaFiscalEntrada ComplementoNF { get; set; }
        public ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; set; }
        public List<NotaFiscalEntradaCfo> LivrosFiscais { get; set; }
        public List<ReferenciaNotaFiscalComplementar> Referencias { get; set; }
        public List<ItemNotaSalvar> Itens { get; set; }
        public DadosNotaTributos Tributos { get; set; }
        public DocumentoDeOrigemAPagar DocDeOrigem { get; set; }
        public Classificacao? ClassificacaoDocDeOrigem { get; set; }
    }

    /// <summary>
    /// One item with its complement and taxes; MontarItens sets Complemento to the same object as
    /// Item.Complemento.
    /// </summary>
    private class ItemNotaSalvar
    {
        public ItemNotaFiscalEntrada Item { get; set; }
        public ItemNotaFiscalEntradaComplemento Complemento { get; set; }
        public DadosItemTributos Tributos { get; set; }
    }
}
