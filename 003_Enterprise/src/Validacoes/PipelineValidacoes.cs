namespace Enterprise.Validacoes;

/// <summary>
/// Regras de validação executadas na ordem em que foram adicionadas. Executar para na primeira
/// regra que falha, porque as regras seguintes podem ler o que as anteriores garantem.
/// </summary>
public class PipelineValidacoes<T>
{
    private readonly T _dados;
    private readonly List<Func<T, string?>> _regras = new();

    public PipelineValidacoes(T dados = default)
    {
        _dados = dados;
    }

    public PipelineValidacoes<T> Adicionar(Func<T, bool> regra, string resultado) =>
        Adicionar(dados => regra(dados) ? null : resultado);

    /// <summary>A mensagem só é montada quando a regra falha.</summary>
    public PipelineValidacoes<T> Adicionar(Func<T, bool> regra, Func<T, string> mensagem) =>
        Adicionar(dados => regra(dados) ? null : mensagem(dados));

    /// <summary>Regra que devolve a mensagem de erro, ou null (ou vazio) quando os dados são válidos.</summary>
    public PipelineValidacoes<T> Adicionar(Func<T, string?> regra)
    {
        _regras.Add(regra);
        return this;
    }

    public ResultadoValidacao<T> Executar()
    {
        foreach (var regra in _regras)
        {
            string? mensagem = regra(_dados);
            if (!string.IsNullOrEmpty(mensagem))
                return new ResultadoValidacao<T> { DadosValidos = false, Mensagem = mensagem };
        }

        return new ResultadoValidacao<T> { DadosValidos = true };
    }
}
