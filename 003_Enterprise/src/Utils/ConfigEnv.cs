namespace Enterprise.Utils;

/// <summary>
/// Lê variáveis do arquivo de configuração (linhas NOME=VALOR; # inicia comentário) indicado pela
/// variável de ambiente CONFIG_ENV, ou config.env no diretório corrente.
/// </summary>
public static class ConfigEnv
{
    public static Dictionary<string, string> LerVariaveisDoConfigEnv(params string[] nomes)
    {
        var variaveis = new Dictionary<string, string>();
        string arquivo = Env._("CONFIG_ENV") ?? Path.Combine(Directory.GetCurrentDirectory(), "config.env");
        if (!File.Exists(arquivo))
            return variaveis;

        foreach (string linha in File.ReadAllLines(arquivo))
        {
            int igual = linha.IndexOf('=');
            if (linha.TrimStart().StartsWith('#') || igual <= 0)
                continue;

            string nome = linha[..igual].Trim();
            if (nomes.Contains(nome))
                variaveis[nome] = linha[(igual + 1)..].Trim();
        }

        return variaveis;
    }

    public static string? LerVariavelDoConfigEnv(string nome) =>
        LerVariaveisDoConfigEnv(nome).GetValueOrDefault(nome);
}
