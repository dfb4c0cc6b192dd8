/*
 * Imports fiscal-document XML files, taking either every XML file in a folder or one given file.
 * Executar validates the input, then handles the files one at a time. For each file it identifies
 * the document model and hands the file to the importer for that model, which shares the same
 * authorization services and database context. It copies that importer's result into a per-file
 * output entry and moves the file. If the import did not succeed but an access key is known,
 * pending and error rows that still point at the old path are updated to the file's new location.
 */
using Enterprise.DB;
using Enterprise.UseCases.Seguranca;
using Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;
using Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos;
using System.Collections.Generic;
using System.IO;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>Import all XML files located at the folder specified as input, or the single XML file informed.</summary>
    public class ImportarArquivosXmlNotaFiscal
    {        
        private readonly IAutorizacaoUsuarioServices _autorizacaoUsuarioServices;
        /// <summary>
        /// Created once and reused for every file in the loop.
        /// </summary>
        private readonly IdentificarModeloDocumentoFiscalXml _identificador = new IdentificarModeloDocumentoFiscalXml();
        
        public ImportarArquivosXmlNotaFiscal(IAutorizacaoUsuarioServices autorizacaoUsuarioServices)
        {
            _autorizacaoUsuarioServices = autorizacaoUsuarioServices;            
        }        
        public ResultadoOperacao<ImportarArquivosXmlNotaFiscalOutput> Executar(ImportarArquivosXmlNotaFiscalInput input, EnterpriseDBContext dbContext)
        {
            // Hands the validation delegate and the processing delegate to
            // ExecutarParaObterResultadoOperacao, which builds the ResultadoOperacao returned to
            // the caller.
            return ExecutarParaObterResultadoOperacao.Executar(input, _ => _ExecutarValidacoes(input)
                , _ => _ContinuarAposValidacoes(input, dbContext));
        }

        /// <summary>
        /// Requires exactly one of CaminhoPasta and ArquivoXml to be non-blank, and the given
        /// folder or file must exist on disk.
        /// </summary>
        private ResultadoValidacao<bool> _ExecutarValidacoes(ImportarArquivosXmlNotaFiscalInput input)
        {
            return new PipelineValidacoes<bool>(true)
                .Adicionar(_ => input != null, "Input não foi informado.")
                .Adicionar(_ => !string.IsNullOrWhiteSpace(input.CaminhoPasta) || !string.IsNullOrWhiteSpace(input.ArquivoXml), "Informe o caminho dos arquivos XML ou o próprio arquivo a ser importado.")
                .Adicionar(_ => (string.IsNullOrWhiteSpace(input.CaminhoPasta) ? 0 : 1)
                                + (string.IsNullOrWhiteSpace(input.ArquivoXml) ? 0 : 1) == 1, "Informe ou o caminho dos arquivos XML ou o próprio arquivo a ser importado. Nunca mais de um.")
                .Adicionar(_ => ValidarDiretorio(input.CaminhoPasta))
                .Adicionar(_ => string.IsNullOrWhiteSpace(input.ArquivoXml) || System.IO.File.Exists(input.ArquivoXml),
                    "Arquivo XML não encontrado [" + input?.ArquivoXml + "].")
                .Executar();
        }

        // Quando o processo esta rodando dentro de um container Docker, a mensagem orienta a informar
        // o caminho de dentro do container, mapeado por um volume para a pasta dos XML.
        private string ValidarDiretorio(string diretorio)
        {
            // A blank folder returns null here, so single-file input passes this check; the other
            // rules cover that case.
            if (!string.IsNullOrWhiteSpace(diretorio) && !System.IO.Directory.Exists(diretorio))
            {
                // Only the message text depends on whether the process runs in a container; the
                // existence check is the same.
                if (Enterprise.Utils.ObterAmbienteDeExecucao.EstaEmContainer())
                {
                    return "Pasta dos arquivos XML não encontrada no container Docker ["
                        + diretorio + "]. Informe o caminho de dentro do container, mapeado para a "
                        + "pasta dos XML por um volume do Docker (padrão: /RenreTraXMLDFe), como "
                        + "/RenreTraXMLDFe ou uma sub-pasta dele.";
                }

                return "Caminho dos arquivos XML não encontrado [" + diretorio + "].";
            }

            return null;
        }

        public ImportarArquivosXmlNotaFiscalOutput _ContinuarAposValidacoes(ImportarArquivosXmlNotaFiscalInput input, EnterpriseDBContext dbContext)
        {
            // Arquivos starts empty, so the output still has a list when the folder holds no XML
            // files.
            var output = new ImportarArquivosXmlNotaFiscalOutput { Arquivos = new List<ImportarArquivosXmlNotaFiscalArquivoOutput>() };

            var arquivosImportar = ObterArquivosImportar(input, dbContext);

            foreach (var arquivoXml in arquivosImportar)
            {
                // The entry is added before identification, so every file appears in the output,
                // including files that later fail or are unsupported.
                var item = new ImportarArquivosXmlNotaFiscalArquivoOutput { CaminhoArquivo = arquivoXml };
                output.Arquivos.Add(item);

                InformacoesBasicasDocumentoFiscal info;
                try
                {
                    // If identification throws, the message is stored on the entry and the loop
                    // moves to the next file. That file is neither imported nor moved.
                    info = _identificador.Executar(arquivoXml);
                }
                catch (System.Exception exc)
                {
                    item.MensagemNaoProcessado = "Erro ao identificar o modelo do XML: " + exc.Message;
                    continue;
                }

                // ModoAutomatico is passed through unchanged to whichever importer runs.
                var inputXml = new ImportarXmlNfInput { CaminhoArquivoXml = arquivoXml, ModoAutomatico = input.ModoAutomatico };

                item.Modelo = info.Modelo;

                ResultadoOperacao<ImportarXmlNfOutput> resultado = null;

                // Branches are checked in order. An NFe whose FinalidadeEmissao is neither "6" nor
                // "5" matches no branch and falls into the unsupported message below.
                if (info.Modelo == ModeloDocumentoFiscalXml.NFe && info.FinalidadeEmissao == "6")
                {
                    resultado = new ImportarXmlNFeDebitoEntrada(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else if (info.Modelo == ModeloDocumentoFiscalXml.NFe && info.FinalidadeEmissao == "5")
                {
                    resultado = new ImportarXmlNFeCreditoSaida(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else if (info.Modelo == ModeloDocumentoFiscalXml.NFSeNacional)
                {
                    resultado = new ImportarXmlNFSeNacional(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else if (info.Modelo == ModeloDocumentoFiscalXml.NF3e)
                {
                    resultado = new ImportarXmlNFeEnergiaEletrica(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else if (info.Modelo == ModeloDocumentoFiscalXml.NFAg)
                {
                    resultado = new ImportarXmlNFeAgua(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else if (info.Modelo == ModeloDocumentoFiscalXml.NFCom)
                {
                    resultado = new ImportarXmlNFeComunicacao(_autorizacaoUsuarioServices).Executar(inputXml, dbContext);
                }
                else
                {
                    // resultado stays null here, so the file is not moved and the entry's Status
                    // remains null.
                    item.MensagemNaoProcessado = $"Modelo de documento fiscal não suportado ou não reconhecido (modelo={info.Modelo}, finNFe={info.FinalidadeEmissao}).";
                }

                // Only files that went through an importer get results and are moved.
                if (resultado != null)
                {
                    PreencherResultado(item, resultado);
                    // Moves the file after the result is copied. resultado.Resultado may be null,
                    // which MoverArquivoXML treats as an unsuccessful import with no occurrences.
                    MoverArquivoXML(arquivoXml, resultado.Resultado, dbContext);
                }
            }

            return output;
        }

        // Quando CaminhoPasta foi informado, pega todos os XML da pasta; caso contrario,
        // usa somente o arquivo unico informado.
        private string[] ObterArquivosImportar(ImportarArquivosXmlNotaFiscalInput input, EnterpriseDBContext dbContext)
        {
            if (!string.IsNullOrWhiteSpace(input.CaminhoPasta))
            {
                // Searches only the top level of the folder; subfolders are not searched.
                return System.IO.Directory.GetFiles(input.CaminhoPasta, "*.xml");
            }

            // Single-file mode still returns an array, so the loop treats both modes the same way.
            return new[] { input.ArquivoXml.Trim() };
        }

        private static void PreencherResultado(ImportarArquivosXmlNotaFiscalArquivoOutput arquivoOutput, ResultadoOperacao<ImportarXmlNfOutput> resultado)
        {
            // Fills defaults when the importer gave no result: false for the flags, 0 for the
            // order number, and an empty Ocorrencias list so callers need not check for null.
            arquivoOutput.Status = resultado.Status;
            arquivoOutput.MensagemNaoProcessado = resultado.Erro?.Mensagem;
            arquivoOutput.ImportacaoComSucesso = resultado.Resultado?.ImportacaoComSucesso ?? false;
            arquivoOutput.NumeroDeOrdemGerado = resultado.Resultado?.NumeroDeOrdemGerado ?? 0;
            arquivoOutput.ChaveAcesso = resultado.Resultado?.ChaveAcesso;
            arquivoOutput.Ocorrencias = resultado.Resultado?.Ocorrencias ?? new List<OcorrenciaImportacaoXmlNfOutput>();
            arquivoOutput.AguardandoResolverPendencias = resultado.Resultado?.AguardandoResolverPendencias ?? false;
        }

        private void MoverArquivoXML(string arquivoXml, ImportarXmlNfOutput resultadoOutput, EnterpriseDBContext dbContext)
        {
            // The helper picks the destination from the success flag and the occurrences, and
            // returns the file's final path.
            var arquivoFinal = ImportacaoXmlHelper.MoverArquivoXML(arquivoXml, resultadoOutput?.ImportacaoComSucesso ?? false, resultadoOutput?.Ocorrencias);
            // Runs only for imports that did not succeed and have an access key. Both updates
            // match on the key and the old path, so rows with the same key but a different file
            // stay unchanged.
            if(resultadoOutput?.ImportacaoComSucesso != true &&  !string.IsNullOrWhiteSpace(resultadoOutput?.ChaveAcesso))
            {
                var sqlAtualizarArquivoXml = new SqlTextBuilder();
                sqlAtualizarArquivoXml.Adicionar("UPDATE ImportacaoXmlNfPendencia SET ArquivoXML = @ArquivoNovo WHERE ChaveAcesso = @Chave AND ArquivoXML = @ArquivoAntes")
                        .AdicionarParametro("@Chave", resultadoOutput?.ChaveAcesso)
                        .AdicionarParametro("@ArquivoNovo", arquivoFinal)
                        .AdicionarParametro("@ArquivoAntes", arquivoXml);
                sqlAtualizarArquivoXml.Executar(dbContext);

                // Clears the builder so the second UPDATE does not build on the first statement
                // and its parameters.
                sqlAtualizarArquivoXml.Limpar(false);

                sqlAtualizarArquivoXml.Adicionar("UPDATE ImportacaoXmlNfErro SET ArquivoXML = @ArquivoNovo WHERE ChaveAcesso = @Chave AND ArquivoXML = @ArquivoAntes")
                    .AdicionarParametro("@Chave", resultadoOutput?.ChaveAcesso)
                    .AdicionarParametro("@ArquivoNovo", arquivoFinal)
                    .AdicionarParametro("@ArquivoAntes", arquivoXml);
                sqlAtualizarArquivoXml.Executar(dbContext);
            }
        }
    }
    /// <summary>
    /// Caller's request: a folder or a single file, plus the mode passed to each importer.
    /// </summary>
    public record ImportarArquivosXmlNotaFiscalInput
    {
        /// <summary>Caminho da pasta contendo os arquivos XML.
        /// Informar ou o CaminhoPasta/ArquivoXml. Nunca os dois
        /// ao mesmo tempo.</summary>
        public string CaminhoPasta { get; set; }

        /// <summary>Caminho do arquivo a ser importado. Informar ou o CaminhoPasta/ArquivoXml.</summary>
        public string ArquivoXml { get; set; }

        /// <summary>
        /// Defaults to true when the caller does not set it.
        /// </summary>
        public bool ModoAutomatico { get; set; } = true;
    }
    public record ImportarArquivosXmlNotaFiscalOutput
    {
        public List<ImportarArquivosXmlNotaFiscalArquivoOutput> Arquivos { get; set; }
    }
    /// <summary>
    /// One entry per file. Status is null, and the flags keep their defaults, when identification
    /// failed or the model was unsupported.
    /// </summary>
    public record ImportarArquivosXmlNotaFiscalArquivoOutput
    {
        public string CaminhoArquivo { get; set; }
        public ModeloDocumentoFiscalXml Modelo { get; set; }

        public StatusOperacao? Status { get; set; }
        public bool ImportacaoComSucesso { get; set; }
        public int NumeroDeOrdemGerado { get; set; }
        public string ChaveAcesso { get; set; }
        public List<OcorrenciaImportacaoXmlNfOutput> Ocorrencias { get; set; }
        public bool AguardandoResolverPendencias { get; set; }

        /// <summary>Preenchido quando o arquivo nao pode ser processado (ex.: modelo de documento fiscal nao suportado).</summary>
        public string MensagemNaoProcessado { get; set; }
    }
}
