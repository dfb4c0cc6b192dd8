using Enterprise.Utils;

namespace Enterprise.Logging;

/// <summary>
/// Grava linhas de log em arquivos texto {nome}_{aaaa-MM-dd}.log na pasta indicada pela variável
/// PASTA_LOGS (sem ela, a pasta logs do diretório corrente).
/// </summary>
public class Log
{
    private static readonly object _trava = new();

    /// <summary>Pasta onde os arquivos de log são gravados; as páginas /logs leem esta mesma pasta.</summary>
    public static string Pasta => Env._("PASTA_LOGS") ?? Path.Combine(Directory.GetCurrentDirectory(), "logs");

    private readonly string _nomeArquivo;
    private readonly bool _escreverNoConsole;
    private readonly bool _registrarDebug;

    public Log(string nome, string? nomeArquivo = null, bool escreverNoConsole = false, bool registrarDebug = true)
    {
        _nomeArquivo = nomeArquivo ?? nome;
        _escreverNoConsole = escreverNoConsole;
        _registrarDebug = registrarDebug;
    }

    public void Debug(string mensagem)
    {
        if (_registrarDebug)
            _Gravar("DEBUG", mensagem);
    }

    public void Info(string mensagem) => _Gravar("INFO", mensagem);

    public void Warn(string mensagem) => _Gravar("WARN", mensagem);

    public void Error(string mensagem) => _Gravar("ERROR", mensagem);

    private void _Gravar(string nivel, string mensagem)
    {
        DateTime agora = DateTime.Now;
        string linha = $"{agora:yyyy-MM-dd HH:mm:ss.fff} [{nivel}] {mensagem}{Environment.NewLine}";
        if (_escreverNoConsole)
            Console.Write(linha);

        try
        {
            lock (_trava)
            {
                string pasta = Pasta;
                Directory.CreateDirectory(pasta);
                File.AppendAllText(Path.Combine(pasta, $"{_nomeArquivo}_{agora:yyyy-MM-dd}.log"), linha);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Uma falha ao gravar o log não pode derrubar quem estava registrando o erro.
            Console.Error.Write($"[Log {_nomeArquivo}] {ex.Message}: {linha}");
        }
    }
}
