
/*
 * Returns true only when a ResultadoOperacao has status SUCESSO, and false for any other status.
 */
namespace Enterprise.Validacoes;

public static class ValidarResultadoOperacao
{
    public static bool Executar<T>(ResultadoOperacao<T> resultadoOperacao)
    {
        if (resultadoOperacao.Status == StatusOperacao.SUCESSO)
        {
            return true;
        }

        return false;
    }
}
