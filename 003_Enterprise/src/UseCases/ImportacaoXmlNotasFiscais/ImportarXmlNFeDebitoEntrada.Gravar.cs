namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFeDebitoEntrada
{
    /// <summary>
    /// Saves the entry note the Montar* steps prepared, all in one transaction: the header with its
    /// items first (under the next NumeroOrdem, which the output reads), then the rows keyed
    /// by it (complements, item complements and taxes, references, note taxes), the fiscal book
    /// lines and, for an advance payment, the payable document with its classification. The
    /// document's pending row is closed with the note.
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

            foreach (var item in NotaFiscal.Itens)
            {
                item.Complemento.NumeroOrdem = numeroOrdem;
                _dbContext.Add(item.Complemento);
                item.Tributos.NumeroDeOrdem = numeroOrdem;
                _dbContext.DadosItensTributos.Add(item.Tributos);
            }

            _dbContext.NotasFiscaisEntradasCfo.AddRange(NotaFiscal.LivrosFiscais);

            foreach (var referencia in NotaFiscal.Referencias)
            {
                referencia.NumeroOrdemNFComplementar = numeroOrdem;
                _dbContext.Add(referencia);
            }

            NotaFiscal.Tributos.NumeroDeOrdem = numeroOrdem;
            _dbContext.DadosNotasTributos.Add(NotaFiscal.Tributos);

            if (NotaFiscal.DocDeOrigem != null)
                GravarNotaFiscalImportadaXml.AdicionarDocumentoDeOrigem(_dbContext, NotaFiscal.DocDeOrigem, NotaFiscal.ClassificacaoDocDeOrigem);
        });
    }
}
