namespace Enterprise.Utils;

public static class ObterAmbienteDeExecucao
{
    public enum AmbienteExecucao
    {
        Desktop,
        Servidor
    }

    /// <summary>Dentro de um container Docker (as imagens do .NET definem DOTNET_RUNNING_IN_CONTAINER).</summary>
    public static bool EstaEmContainer() =>
        Env._("DOTNET_RUNNING_IN_CONTAINER") == "true" || File.Exists("/.dockerenv");

    /// <summary>Desktop quando roda numa sessão interativa fora de container; senão Servidor.</summary>
    public static AmbienteExecucao _() =>
        Environment.UserInteractive && !EstaEmContainer() ? AmbienteExecucao.Desktop : AmbienteExecucao.Servidor;
}
