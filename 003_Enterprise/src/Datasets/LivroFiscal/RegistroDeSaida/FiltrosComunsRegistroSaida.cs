namespace Enterprise.Datasets.LivroFiscal.RegistroDeSaida;

/// <summary>
/// Base dos filtros R001D. Sem campos: nada lê nenhum (o RegistroDeSaidaDataSet que os leria não
/// existe; ver README).
/// </summary>
public record FiltrosComunsRegistroSaida;
