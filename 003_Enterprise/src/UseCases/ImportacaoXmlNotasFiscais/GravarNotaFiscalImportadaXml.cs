using Enterprise.DB;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

/// <summary>
/// What every importer's GravarNotaFiscal does after saving its note, inside the same transaction.
/// </summary>
public static class GravarNotaFiscalImportadaXml
{
    /// <summary>
    /// The document (access key) is no longer pending: its pending row gets the note's order number
    /// and ResolvidoEm (kept when already set), and its error rows are marked resolved, so that the
    /// list of imported documents shows the saved note only. Saved by the caller's SaveChanges.
    /// </summary>
    public static void FecharPendencias(string chaveAcesso, int numeroOrdem, EnterpriseDBContext dbContext)
    {
        var agora = new ObterDataHoraBD().Executar(dbContext);

        foreach (var pendencia in dbContext.ImportacaoXmlNfPendencias.Where(x => x.ChaveAcesso == chaveAcesso).ToList())
        {
            pendencia.NumeroOrdem = numeroOrdem;
            pendencia.ResolvidoEm ??= agora;
        }

        foreach (var erro in dbContext.ImportacaoXmlNfErros.Where(x => x.ChaveAcesso == chaveAcesso && !x.Resolvido).ToList())
            erro.Resolvido = true;
    }
}
