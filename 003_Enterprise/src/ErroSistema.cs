/*
 * An error code and message, plus an exception that carries them.
 */
namespace Enterprise;

public class ErroSistema
{
    public string CodigoErro { get; set; }
    public string Mensagem { get; set; }
}

public class ErroSistemaException : Exception
{
    public ErroSistema Erro { get; }

    /// <summary>
    /// A null erro is allowed: Erro stays null and Message falls back to the default text.
    /// </summary>
    public ErroSistemaException(ErroSistema erro) : base(erro?.Mensagem)
    {
        Erro = erro;
    }
}
