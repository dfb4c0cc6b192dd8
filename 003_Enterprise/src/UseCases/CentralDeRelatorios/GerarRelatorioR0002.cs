/*
 * Generates a simplified DANFE PDF for one order. Executar validates the input first, then loads a
 * DanfeSimplificadoDataSet from the database and writes its JSON to a temporary file. A Python
 * script then fills a Jasper template from that file into a temporary PDF. The PDF bytes are read
 * back and both temporary files are deleted. A validation failure returns a Falha result with
 * error code E000A; any exception, including a non-zero script exit, is converted by
 * ObterResultadoOperacaoParaExcecao.
 */
using Enterprise.DB;
using Enterprise.Datasets.Danfe;
using Enterprise.Logging;
using Enterprise.UseCases.Erros;
using Enterprise.Utils;
using Enterprise.Validacoes;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Enterprise.UseCases.CentralDeRelatorios;



public class GerarRelatorioR0002
{
    public record Input
    {
        public int NumeroOrdem { get; init; }
        public int FilialOid { get; init; }
        public int NumeroCasasDecimaisQuantidade { get; init; }
        public byte[] Logotipo { get; init; }
    }

    public record Output
    {
        public byte[] ConteudoPdf { get; init; }
    }

    public ResultadoOperacao<Output> Executar(Input input, EnterpriseDBContext dbContext)
    {
        try
        {
            // Validation runs first, so the database is queried only for input that passed every
            // rule.
            if (!_ExecutarValidacoes(input, out ErroSistema erroSistema))
            {
                return ResultadoOperacao<Output>.Falha(erroSistema);
            }

            return ResultadoOperacao<Output>.Sucesso(_ContinuarAposValidacoes(input, dbContext));

        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }

    private static bool _ExecutarValidacoes(Input input, out ErroSistema erroSistema)
    {
        // The rules require a non-null input, a NumeroOrdem above 0 and a FilialOid above 7; for
        // example, FilialOid 7 fails while 8 passes.
        var resultado = new PipelineValidacoes<Input>(input)
            .Adicionar(p => p is not null, "Dados de entrada inválidos.")
            .Adicionar(p => p.NumeroOrdem > 0, p => $"Campo {nameof(Input.NumeroOrdem)} deve ser maior que {0}.")
            .Adicionar(p => p.FilialOid > 7, p => $"Campo {nameof(Input.FilialOid)} deve ser maior que {7}.")
            .Executar();


        if (!resultado.DadosValidos)
        {
            // The pipeline's Mensagem is placed into the E000A message through the %mensagem key.
            erroSistema = new ErroSistema
            {
                CodigoErro = "E000A",
                Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                {
                    {"%mensagem", resultado.Mensagem}
                })
            };

            return false;
        }

        // The out parameter must be set on the success path too; null means no error.
        erroSistema = null;
        return true;
    }
    
    private Output _ContinuarAposValidacoes(Input input, EnterpriseDBContext dbContext)
    {
        var log = new Logging.Log("GerarRelatorioR0002");
        var dataset = new DanfeSimplificadoDataSet(
            dbContext, 
            input.NumeroOrdem, 
            input.FilialOid, 
            input.NumeroCasasDecimaisQuantidade, 
            input.Logotipo);
        
        
        // The dataset is loaded and serialized before any file or process work starts.
        var json = dataset.Carregar().ToJson();
        
        var tempFileJson = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName() + ".json");
        
        var arquivoPy = "";
        var arquivoJasper = "";
        
        var pathPython = "";
        
        // The JSON is written in code page 1252 with Windows paths only when a debugger is
        // attached on Windows. Otherwise File.WriteAllText writes UTF-8 and fixed Linux paths are
        // used.
        if (Debugger.IsAttached && RuntimeInformation.OSDescription.Contains("Windows", StringComparison.CurrentCultureIgnoreCase))
        {
            System.IO.File.WriteAllText(tempFileJson, json, Encoding.GetEncoding(1252));
            arquivoPy = @"C:\TrabalhoWeb\Enterprise\Relatorios\jsprrun.py";
            arquivoJasper = @"C:\TrabalhoWeb\Enterprise\Relatorios\Jasper\R0002.jrxml";
            pathPython = @"C:\GalraroWeb\python\python.exe";
        }
        else
        {
            System.IO.File.WriteAllText(tempFileJson, json);
            arquivoPy = @"/Relatorios/jsprrun.py";
            arquivoJasper = @"/Relatorios/Jasper/R0002.jrxml";
            pathPython = @"/usr/bin/python3";
        }

        // The script always receives this as an empty quoted third argument.
        var arquivoImagem = string.Empty;
        
        var tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName() + ".pdf");
        using (var process = new Process())
        {
            process.StartInfo.FileName = pathPython;
            // Each argument is quoted so that a path containing spaces stays one argument.
            process.StartInfo.Arguments = $"\"{arquivoPy}\" \"{arquivoJasper}\" \"{arquivoImagem}\" \"{tempFileJson}\" \"{tempFile}\"";
            process.Start();
            process.WaitForExit();

            // The JSON file is removed right after the script ends, before the exit code is
            // checked, so it is gone on failure as well.
            System.IO.File.Delete(tempFileJson);

            if (process.ExitCode != 0)
            {
                log.Error($"Erro ao gerar relatório: {process.ExitCode}");
                throw new Exception("Erro ao gerar relatório");
            }

            // The PDF is read into memory and then deleted only after a zero exit code.
            var output = new Output
            {
                ConteudoPdf = System.IO.File.ReadAllBytes(tempFile)
            };

            System.IO.File.Delete(tempFile);
            
            return output;
        }

    }
}
