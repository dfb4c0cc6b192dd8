using Enterprise.DB;
using Enterprise.DB.TransactionContext;
using Enterprise.Models;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

/// <summary>
/// What every importer's GravarNotaFiscal shares: the transaction and the order number of the note,
/// closing the document's pending row and the payable document of an entry note; and the whole
/// save of a bill (water, communication, electricity), whose three importers prepare the same rows.
/// </summary>
public static class GravarNotaFiscalImportadaXml
{
    private static readonly object _numeracao = new();

    /// <summary>
    /// Saves a note in one transaction: the pending row of its document (access key) is closed with
    /// the order number (FecharPendencias), <paramref name="gravar"/> adds the note under that number
    /// and the rows keyed by it (and may open the pending row again), then all is saved and committed
    /// (rolled back on a failure). One note at a time in this process, so that two imports never take
    /// one number.
    /// </summary>
    public static void Gravar(EnterpriseDBContext dbContext, ITransactionContext transacao, string chaveAcesso, Action<int> gravar)
    {
        lock (_numeracao)
        {
            transacao.BeginTransaction(dbContext);
            try
            {
                int numeroOrdem = ObterProximoNumeroOrdem(dbContext);
                FecharPendencias(chaveAcesso, numeroOrdem, dbContext);
                gravar(numeroOrdem);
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
    /// list of imported documents shows the saved note only.
    /// </summary>
    private static void FecharPendencias(string chaveAcesso, int numeroOrdem, EnterpriseDBContext dbContext)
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

    /// <summary>
    /// The payable document of an entry note, under a new OID, and its classification keyed by it.
    /// </summary>
    public static void AdicionarDocumentoDeOrigem(EnterpriseDBContext dbContext, DocumentoDeOrigemAPagar docDeOrigem, Classificacao classificacao)
    {
        docDeOrigem.Oid = new GerarOid().Executar<DocumentoDeOrigemAPagar>(dbContext);
        dbContext.DocumentosDeOrigemAPagar.Add(docDeOrigem);
        classificacao.ItemOid = docDeOrigem.Oid;
        dbContext.Classificacoes.Add(classificacao);
    }

    /// <summary>
    /// Saves the entry note an importer of a bill prepared (a header, no items), all in one
    /// transaction: the header first (it takes the next NumeroOrdem of entry and exit notes, which
    /// the output reads), then the rows keyed by it (complements, note taxes), the fiscal book lines,
    /// the payable document with its classification and, when the TpO integrates with payables, the
    /// payable. The document's pending row is closed with the note.
    /// </summary>
    internal static void GravarConta(EnterpriseDBContext dbContext, ITransactionContext transacao, string chaveAcesso, INotaFiscalContaSalvar nota)
    {
        Gravar(dbContext, transacao, chaveAcesso, numeroOrdem =>
        {
            nota.CapaNF.NumeroOrdem = numeroOrdem;
            dbContext.NotasFiscaisEntradas.Add(nota.CapaNF);

            nota.ComplementoNF.NumeroOrdem = numeroOrdem;
            dbContext.ComplementosNotaFiscalEntrada.Add(nota.ComplementoNF);
            nota.ComplementoFaturamento.NumeroDeOrdem = numeroOrdem;
            dbContext.ComplementoNotaFiscalFaturamento.Add(nota.ComplementoFaturamento);
            dbContext.NotasFiscaisEntradasCfo.AddRange(nota.LivrosFiscais);
            nota.Tributos.NumeroDeOrdem = numeroOrdem;
            dbContext.DadosNotasTributos.Add(nota.Tributos);

            AdicionarDocumentoDeOrigem(dbContext, nota.DocDeOrigem, nota.ClassificacaoDocDeOrigem);

            if (nota.ContaAPagar != null)
            {
                nota.ContaAPagar.Oid = new GerarOid().Executar<ContaAPagar>(dbContext);
                dbContext.ContasAPagar.Add(nota.ContaAPagar);
            }
        });
    }
}

/// <summary>
/// What the importers of a bill (ImportarXmlNFeAgua, ImportarXmlNFeComunicacao,
/// ImportarXmlNFeEnergiaEletrica) prepare for one note in their NotaFiscalEntradaSalvar.
/// </summary>
internal interface INotaFiscalContaSalvar
{
    NotaFiscalEntrada CapaNF { get; }
    ComplementoNotaFiscalEntrada ComplementoNF { get; }
    ComplementoNotaFiscalFaturamento ComplementoFaturamento { get; }
    List<NotaFiscalEntradaCfo> LivrosFiscais { get; }
    DadosNotaTributos Tributos { get; }
    DocumentoDeOrigemAPagar DocDeOrigem { get; }
    Classificacao ClassificacaoDocDeOrigem { get; }
    ContaAPagar ContaAPagar { get; }
}
