namespace Enterprise.Validacoes;

/// <summary>Falha de validação encontrada durante o processamento; vira um erro E000A.</summary>
public class ValidacaoException : Exception
{
    public ValidacaoException(string mensagem) : base(mensagem)
    {
    }
}
