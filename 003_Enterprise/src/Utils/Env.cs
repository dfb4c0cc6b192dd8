namespace Enterprise.Utils;

public static class Env
{
    /// <summary>Valor da variável de ambiente, ou null quando não está definida.</summary>
    public static string? _(string nome) => Environment.GetEnvironmentVariable(nome);
}
