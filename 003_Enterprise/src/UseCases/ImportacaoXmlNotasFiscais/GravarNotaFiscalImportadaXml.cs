using Enterprise.DB;
using Enterprise.DB.TransactionContext;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

/// <summary>
/// What every importer's GravarNotaFiscal shares: the transaction and the order number of the note,
/// and closing the document's pending row.
/// </summary>
public static class GravarNotaFiscalImportadaXml
{
    private static readonly object _numeracao = new();

    /// <summary>
    /// Saves a note in one transaction: <paramref name="gravar"/> adds the note under the order
    /// number it is given and the rows keyed by it, then all is saved and committed (rolled back on
    /// a failure). One note at a time in this process, so that two imports never take one number.
    /// </summary>
    public static void Gravar(EnterpriseDBContext dbContext, ITransactionContext transacao, Action<int> gravar)
    {
        lock (_numeracao)
        {
            transacao.BeginTransaction(dbContext);
            try
            {
                gravar(ObterProximoNumeroOrdem(dbContext));
                dbContext.SaveChanges();
                transacao.Commit();
            }
            catch (Exception)
            {
                transacao.Rollback();
                throw;
            }
        }
    }

    /// <summary>
    /// The next order number (NUMORD) of a note. Entry and exit notes share the numbering, since
    /// the rows keyed by it (COMPLNFFAT, DADOSNOTATRIBUTOS, DADOSITEMTRIBUTOS, ...) serve both. Read
    /// inside the caller's transaction.
    /// </summary>
    public static int ObterProximoNumeroOrdem(EnterpriseDBContext dbContext)
    {
        var linha = new SqlTextBuilder()
            .Adicionar("SELECT COALESCE(MAX(N.NUMORD), 0) + 1 NUMORD")
            .Adicionar("FROM (SELECT NUMORD FROM NFENTRACAD UNION ALL SELECT NUMORD FROM NFSAIDACAD) N")
            .BuscarDadosDinamicos(dbContext).Single();
        return Convert.ToInt32(linha.NUMORD);
    }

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
