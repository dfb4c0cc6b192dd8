namespace Enterprise.UseCases.Erros;

public class ObterMensagemErro
{
    private static readonly Dictionary<string, string> _modelos = new()
    {
        ["E0000"] = "Erro inesperado: %mensagem",
        ["E0009"] = "Assinatura de acesso do dispositivo recusada: %mensagem",
        ["E000A"] = "Dados inválidos: %mensagem"
    };

    /// <summary>Mensagem do código de erro, com cada chave (ex.: %mensagem) trocada pelo seu valor.</summary>
    public string Executar(string codigo, Dictionary<string, string> parametros)
    {
        string mensagem = _modelos.GetValueOrDefault(codigo, "%mensagem");
        foreach (var (chave, valor) in parametros ?? new())
            mensagem = mensagem.Replace(chave, valor);

        return mensagem;
    }
}
