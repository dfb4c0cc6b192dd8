namespace Enterprise.Datasets.Estoque.GiroDeEstoque;

/// <summary>
/// Base dos filtros R000C e R001C. Sem campos: nada lê nenhum (o GiroDeEstoqueDataSet que os leria
/// não existe; ver README).
/// </summary>
public record FiltrosGiroDeEstoque;
