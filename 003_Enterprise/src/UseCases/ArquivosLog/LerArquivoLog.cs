using System.Net;
using Enterprise.Logging;
using Enterprise.Utils;

namespace Enterprise.UseCases.ArquivosLog;

/// <summary>
/// Le um arquivo da pasta de <see cref="Log"/> e devolve o texto como HTML (codificado, dentro de &lt;pre&gt;).
/// </summary>
public class LerArquivoLog
{
    public ResultadoOperacao<Output> Executar(Input input)
    {
        try
        {
            // So o nome do arquivo conta: caminhos fora da pasta de log nao sao lidos.
            var caminho = Path.Combine(Log.Pasta, Path.GetFileName(input?.NomeArquivo ?? string.Empty));
            if (string.IsNullOrEmpty(input?.NomeArquivo) || !File.Exists(caminho))
                return ResultadoOperacao<Output>.ErroValidacao($"Arquivo de log [{input?.NomeArquivo}] não encontrado.");

            using var leitor = new StreamReader(new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return ResultadoOperacao<Output>.Sucesso(new Output
            {
                Conteudo = "<pre>" + WebUtility.HtmlEncode(leitor.ReadToEnd()) + "</pre>"
            });
        }
        catch (Exception ex)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(ex);
        }
    }

    public class Input
    {
        public string NomeArquivo { get; set; } = string.Empty;
    }

    public class Output
    {
        public string Conteudo { get; set; } = string.Empty;
    }
}
