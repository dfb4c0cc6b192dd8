using Enterprise.Logging;
using Enterprise.Utils;

namespace Enterprise.UseCases.ArquivosLog;

/// <summary>
/// Lista os arquivos da pasta em que <see cref="Log"/> grava, do mais recente para o mais antigo.
/// </summary>
public class BuscarLogsExistentes
{
    public ResultadoOperacao<Output> Executar()
    {
        try
        {
            var pasta = new DirectoryInfo(Log.Pasta);
            var arquivos = pasta.Exists
                ? pasta.GetFiles().OrderByDescending(a => a.LastWriteTime).Select(a => a.Name).ToList()
                : new List<string>();

            return ResultadoOperacao<Output>.Sucesso(new Output { ArquivosLog = arquivos });
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }

    public class Output
    {
        public List<string> ArquivosLog { get; set; } = new();
    }
}
