namespace Enterprise.Datasets.Lib;

internal interface ISeries
{
    IReadOnlyList<object?> Valores { get; }
    void Adicionar(object? valor);
}

/// <summary>
/// Os valores de uma coluna do relatório, na ordem das linhas. Aceita null também quando T é um
/// tipo de valor (uma data não informada).
/// </summary>
public class Series<T> : ISeries
{
    private readonly List<object?> _valores = new();

    IReadOnlyList<object?> ISeries.Valores => _valores;

    void ISeries.Adicionar(object? valor) => _valores.Add(valor);
}
