/*
 * Generates a PDF report by running a Python script with python3 in a child process. The script
 * gets a Jasper template, a dataset name, a fixed JSON test dataset and an output path.
 * _GerarRelatorio returns that path. Executar wraps the call: on success it returns a SUCCESS
 * result holding the path, and any exception, including a non-zero script exit, becomes the result
 * built by ObterResultadoOperacaoParaExcecao.
 */
using Enterprise.Utils;
using System.Diagnostics;

namespace Enterprise.UseCases.CentralDeRelatorios;

public class GerarRelatorioR0001
{
    public record Input;

    public record Output
    {
        public string? ArquivoPdf { get; init; }
    }

    private string _GerarRelatorio()
    {
        var log = new Logging.Log("GerarRelatorioR0001");
        var arquivoPy = "/Relatorios/jsprrun.py";
        var arquivoJasper = "/Relatorios/Jasper/R0001.jrxml";
        var dataset = "dados.vendedores";
        // arquivo de teste
        var arquivoJsonDataset = "/Relatorios/DatasetsTeste/R0001_teste.json";
        
        // GetTempFileName creates an empty .tmp file; replacing ".tmp" gives a .pdf path for the
        // script to write, while the .tmp file stays on disk.
        var tempFile = System.IO.Path.GetTempFileName().Replace(".tmp", ".pdf");

        using (var process = new Process())
        {
            process.StartInfo.FileName = @"/usr/bin/python3";
            process.StartInfo.Arguments = $"{arquivoPy} {arquivoJasper} {dataset} {arquivoJsonDataset} {tempFile}";
            log.Debug("argumentos: " + process.StartInfo.Arguments);
            process.Start();
            // Waits with no timeout until the script ends.
            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                log.Error($"Erro ao gerar relatório: {process.ExitCode}");
                throw new Exception("Erro ao gerar relatório");
            }

            return tempFile;
        }
    }

    public ResultadoOperacao<Output> Executar()
    {
        try
        {
            var resultado = new ResultadoOperacao<Output>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = new Output
                {
                    ArquivoPdf = _GerarRelatorio()
                },
                Erro = null
            };

            return resultado;
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }
}
