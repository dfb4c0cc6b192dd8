using Enterprise.Models;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFeAgua
{
    /// <summary>
    /// Saves the entry note the Montar* steps prepared for a water and sanitation bill (a header, no items),
    /// all in one transaction: the header first (it takes the next NumeroOrdem of entry and exit notes, which the
    /// output reads), then the rows keyed by it (complements, note taxes), the fiscal book lines,
    /// the payable document with its classification and, when the TpO integrates with payables,
    /// the payable. The document's pending row is closed with the note.
    /// </summary>
    private void GravarNotaFiscal()
    {
        GravarNotaFiscalImportadaXml.Gravar(_dbContext, _transaction, NotaXml.ChaveAcesso, numeroOrdem =>
        {
            NotaFiscal.CapaNF.NumeroOrdem = numeroOrdem;
            _dbContext.NotasFiscaisEntradas.Add(NotaFiscal.CapaNF);

            NotaFiscal.ComplementoNF.NumeroOrdem = numeroOrdem;
            _dbContext.ComplementosNotaFiscalEntrada.Add(NotaFiscal.ComplementoNF);
            NotaFiscal.ComplementoFaturamento.NumeroDeOrdem = numeroOrdem;
            _dbContext.ComplementoNotaFiscalFaturamento.Add(NotaFiscal.ComplementoFaturamento);
            _dbContext.NotasFiscaisEntradasCfo.AddRange(NotaFiscal.LivrosFiscais);
            NotaFiscal.Tributos.NumeroDeOrdem = numeroOrdem;
            _dbContext.DadosNotasTributos.Add(NotaFiscal.Tributos);

            GravarNotaFiscalImportadaXml.AdicionarDocumentoDeOrigem(_dbContext, NotaFiscal.DocDeOrigem, NotaFiscal.ClassificacaoDocDeOrigem);

            if (NotaFiscal.ContaAPagar != null)
            {
                NotaFiscal.ContaAPagar.Oid = new GerarOid().Executar<ContaAPagar>(_dbContext);
                _dbContext.ContasAPagar.Add(NotaFiscal.ContaAPagar);
            }

        });
    }
}
