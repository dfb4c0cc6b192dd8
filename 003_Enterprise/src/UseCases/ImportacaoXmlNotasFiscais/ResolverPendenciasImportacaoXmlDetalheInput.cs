/*
 * One submitted solution: a pendência detail id and the value that resolves it.
 */
namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public record ResolverPendenciasImportacaoXmlDetalheInput
{
    #region Propriedades
    public int Id { get; set; }
    public string ValorParaSolucao { get; set; }
    #endregion Propriedades
}
