/*
 * Reprocesses a stored XML fiscal document import that was left as a pending item or recorded as
 * an error. Executar checks that exactly one of the two IDs was given. _ContinuarAposValidacoes
 * then loads the matching database record and takes either a file path or stored XML text from it.
 * A path goes to ImportarArquivosXmlNotaFiscal, while text is routed by document model and purpose
 * code to one model-specific importer. That importer's result is copied into a single
 * ReprocessarImportacaoXmlNotaFiscalOutput.
 */
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utils;
using Enterprise.Validacoes;
using System.Runtime.InteropServices;
using System.Xml;
using Utils;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

/// <summary>
/// Registered under the NotasFiscais module with the Reprocessar route. The only state the use case
/// holds is the authorization service.
/// </summary>
[Module(nameof(NotasFiscais))]
[Route("Reprocessar", typeof(ReprocessarImportacaoXmlNotaFiscal))]
[Funcionalidade("Reprocessar Importação Xml Nota Fiscal")]
[FuncionalidadeHabilitadaPadrao(false)]
public class ReprocessarImportacaoXmlNotaFiscal
{
    /// <summary>
    /// Passed unchanged to whichever importer is built below, so the reprocessed import runs with
    /// the same authorization dependency as the caller.
    /// </summary>
    private readonly IAutorizacaoUsuarioServices _autorizacaoUsuarioServices;

    public ReprocessarImportacaoXmlNotaFiscal(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
    {
        _autorizacaoUsuarioServices = autorizacaoUsuarioServices;
    }

    /// <summary>
    /// Reprocessa a importação de um XML de nota fiscal que ficou pendente ou com erro.
    /// Busca o registro, lê o XML do arquivo ou do texto armazenado, e reenvia para o fluxo correto de importação.
    /// </summary>
    public ResultadoOperacao<ReprocessarImportacaoXmlNotaFiscalOutput> Executar(ReprocessarImportacaoXmlNotaFiscalInput input, EnterpriseDBContext dbContext)
    {
        // Validation is given as the first delegate. _ContinuarAposValidacoes, the step that reads
        // the database and imports, is given as the second.
        return ExecutarParaObterResultadoOperacao.Executar(input, _ => _ExecutarValidacoes(input), _ => _ContinuarAposValidacoes(input, dbContext));
    }

    /// <summary>
    /// Exactly one of the two IDs must be positive. Example: IdPendenciaXml = 3 and IdErroXml = 0
    /// passes; 0 and 0 fails the second rule; 3 and 7 fails the third. The continuation relies on
    /// this to treat "pending ID not positive" as "error ID given".
    /// </summary>
    private ResultadoValidacao<bool> _ExecutarValidacoes(ReprocessarImportacaoXmlNotaFiscalInput input) =>
        new PipelineValidacoes<bool>(true)
        .Adicionar(_ => input != null, "Input não foi informado.")
        .Adicionar(_ => input.IdPendenciaXml > 0 || input.IdErroXml > 0, "Informe o ID da pendência ou do erro para reprocessamento.")
        .Adicionar(_ => !(input.IdPendenciaXml > 0 && input.IdErroXml > 0), "Informe o ID da pendência ou o ID do erro para reprocessamento, nunca os dois juntos.")
        .Executar();

    /// <summary>
    /// Loads the source record, then picks the import path. A non-blank file path wins over stored
    /// text, and only pending records supply text. A missing record, missing file, blank source or
    /// unsupported model each ends in a ValidacaoException with a message for the user.
    /// </summary>
    public ReprocessarImportacaoXmlNotaFiscalOutput _ContinuarAposValidacoes(ReprocessarImportacaoXmlNotaFiscalInput input, EnterpriseDBContext dbContext)
    {
        ReprocessarImportacaoXmlNotaFiscalOutput output = null;
        string caminhoArquivo = "";
        string textoXml = "";
        string modeloNF = "";
        string finalidade = "";

        if (input.IdPendenciaXml > 0)
        {
            var pendencia = dbContext.ImportacaoXmlNfPendencias.Where(x => x.Id == input.IdPendenciaXml).FirstOrDefault();
            if (pendencia == null)
            {
                throw new ValidacaoException($"Não foi encontrada pendência com ID {input.IdPendenciaXml}");
            }

            caminhoArquivo = pendencia.ArquivoXml;
            textoXml = pendencia.TextoXml;
            modeloNF = pendencia.ModeloNF;
            finalidade = pendencia.Finalidade;
        }
        else
        {
            // Reached only when IdPendenciaXml is not positive, which after validation means
            // IdErroXml > 0. textoXml stays empty here, so an error record without a file path
            // ends at the blank-source exception below.
            var erroXml = dbContext.ImportacaoXmlNfErros.Where(x => x.Id == input.IdErroXml).FirstOrDefault();
            if (erroXml == null)
            {
                throw new ValidacaoException($"Não foi encontrado erro com ID {input.IdErroXml}");
            }

            caminhoArquivo = erroXml.ArquivoXml;
            modeloNF = erroXml.ModeloNF;
            finalidade = erroXml.Finalidade;
        }

        // Resolved before the branch, but only the text branch uses it; the file branch reports
        // the model returned by the file importer.
        ModeloDocumentoFiscalXml modelo = ImportacaoXmlHelper.ObterModeloDocumentoFiscalXml(modeloNF);

        if (!string.IsNullOrWhiteSpace(caminhoArquivo))
        {
            // When the recorded path no longer exists, the message depends on whether the process
            // runs in a container. Inside one, it points to the server whose mapped folder holds
            // the file; otherwise it suggests the file was moved, deleted or imported elsewhere.
            if (!File.Exists(caminhoArquivo))
            {
                if (ObterAmbienteDeExecucao.EstaEmContainer())
                {
                    throw new ValidacaoException($"Arquivo XML não encontrado neste servidor [{caminhoArquivo}]. O reprocessamento precisa ser feito pela API do servidor onde a importação foi feita, que tem a pasta mapeada geralmente em {"/RenreTraXMLDFe"}.");
                }
                else
                {
                    throw new ValidacaoException($"Arquivo XML não encontrado [{caminhoArquivo}]. Verifique se ele foi movido ou apagado, ou se a importação foi feita por outro servidor.");
                }
            }
            else
            {
                // Reuses the regular file import with a single path, so its result list is read at
                // index 0. ModoAutomatico is not forwarded on this path.
                var saidaReprocessar = new ImportarArquivosXmlNotaFiscal(_autorizacaoUsuarioServices).Executar(
                    new ImportarArquivosXmlNotaFiscalInput()
                    {
                        ArquivoXml = caminhoArquivo
                    },
                    dbContext).RBang();

                output = new ReprocessarImportacaoXmlNotaFiscalOutput()
                {
                    Status = saidaReprocessar.Arquivos[0].Status,
                    CaminhoArquivo = saidaReprocessar.Arquivos[0].CaminhoArquivo,
                    ImportacaoComSucesso = saidaReprocessar.Arquivos[0].ImportacaoComSucesso,
                    AguardandoResolverPendencias = saidaReprocessar.Arquivos[0].AguardandoResolverPendencias,
                    Modelo = saidaReprocessar.Arquivos[0].Modelo,
                    ChaveAcesso = saidaReprocessar.Arquivos[0].ChaveAcesso,
                    NumeroDeOrdemGerado = saidaReprocessar.Arquivos[0].NumeroDeOrdemGerado,
                    Ocorrencias = saidaReprocessar.Arquivos[0].Ocorrencias,
                };
            }
        }
        else
        {
            // Both sources are blank here. Error records get a message that they can only be
            // reprocessed from a file; pending records get one saying neither file nor text was
            // kept.
            if (string.IsNullOrWhiteSpace(textoXml))
            {
                throw new ValidacaoException(input.IdErroXml > 0 ? "Reprocessamento de erro só é possível para importação via arquivo." : "Reprocessamento de pendência não será possível, pois não foi gravado o arquivo nem o texto xml da importação.");
            }
            else
            {
                var importarXmlNfInput = new ImportarXmlNfInput()
                {
                    TextoXml = textoXml,
                    ModoAutomatico = input.ModoAutomatico,
                };
                ResultadoOperacao<ImportarXmlNfOutput> saidaRecriar = null;

                // NFe is matched only with purpose code "6" or "5". An NFe with any other purpose
                // code, or an unlisted model, reaches the final else and throws with both values
                // in the message. Example: ModeloNF mapping to NFe with Finalidade "5" runs
                // ImportarXmlNFeCreditoSaida; the same model with Finalidade "1" throws.
                if (modelo == ModeloDocumentoFiscalXml.NFe && finalidade == "6")
                {
                    saidaRecriar = new ImportarXmlNFeDebitoEntrada(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else if (modelo == ModeloDocumentoFiscalXml.NFe && finalidade == "5")
                {
                    saidaRecriar = new ImportarXmlNFeCreditoSaida(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else if (modelo == ModeloDocumentoFiscalXml.NFSeNacional)
                {
                    saidaRecriar = new ImportarXmlNFSeNacional(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else if (modelo == ModeloDocumentoFiscalXml.NF3e)
                {
                    saidaRecriar = new ImportarXmlNFeEnergiaEletrica(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else if (modelo == ModeloDocumentoFiscalXml.NFAg)
                {
                    saidaRecriar = new ImportarXmlNFeAgua(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else if (modelo == ModeloDocumentoFiscalXml.NFCom)
                {
                    saidaRecriar = new ImportarXmlNFeComunicacao(_autorizacaoUsuarioServices).Executar(importarXmlNfInput, dbContext);
                }
                else
                {
                    throw new ValidacaoException($"Modelo de documento fiscal não suportado ou não reconhecido (modelo={modeloNF}, finNFe={finalidade}).");
                }

                if (saidaRecriar != null)
                {
                    // Falls back to false, 0 and an empty list when Resultado is null, so the
                    // output fields stay filled even when the importer returned only a status.
                    // Modelo comes from the stored model code, not from the importer.
                    output = new ReprocessarImportacaoXmlNotaFiscalOutput()
                    {
                        Status = saidaRecriar.Status,
                        ImportacaoComSucesso = saidaRecriar.Resultado?.ImportacaoComSucesso ?? false,
                        AguardandoResolverPendencias = saidaRecriar.Resultado?.AguardandoResolverPendencias ?? false,
                        Modelo = modelo,
                        ChaveAcesso = saidaRecriar.Resultado?.ChaveAcesso,
                        NumeroDeOrdemGerado = saidaRecriar.Resultado?.NumeroDeOrdemGerado ?? 0,
                        Ocorrencias = saidaRecriar.Resultado?.Ocorrencias ?? new(),
                    };
                }
            }

        }

        // The file branch always sets output, so null is returned only if the text importer
        // returned no result object.
        return output;
    }
}

/// <summary>
/// Carries one of two IDs, per the validation rules. ModoAutomatico reaches only the text-based
/// importers.
/// </summary>
[Route(typeof(ReprocessarImportacaoXmlNotaFiscal))]
public record ReprocessarImportacaoXmlNotaFiscalInput
{
    public int IdPendenciaXml { get; set; }
    public int IdErroXml { get; set; }
    public bool ModoAutomatico { get; set; }
}

/// <summary>
/// Filled from whichever importer ran. CaminhoArquivo is set only when reprocessing from a file and
/// stays null for text.
/// </summary>
[Route(typeof(ReprocessarImportacaoXmlNotaFiscal))]
public record ReprocessarImportacaoXmlNotaFiscalOutput()
{
    public string? CaminhoArquivo { get; set; }

    public ModeloDocumentoFiscalXml Modelo { get; set; }

    /// <summary>
    /// On the file path this is that file's own status; on the text path it is the status of the
    /// whole importer operation.
    /// </summary>
    public StatusOperacao? Status { get; set; }

    public bool ImportacaoComSucesso { get; set; }

    /// <summary>
    /// Defaults to 0 when the text importer gives no result.
    /// </summary>
    public int NumeroDeOrdemGerado { get; set; }

    public string ChaveAcesso { get; set; }

    public List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }

    public bool AguardandoResolverPendencias { get; set; }
}
