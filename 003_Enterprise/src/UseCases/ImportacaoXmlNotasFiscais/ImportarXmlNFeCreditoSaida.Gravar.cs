namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFeCreditoSaida
{
    /// <summary>
    /// Saves the exit note the Montar* steps prepared, all in one transaction: the header with its
    /// items first (under the next NumeroOrdem, which the output reads), then the rows keyed
    /// by it (complements, item complements and taxes, references, note taxes) and the fiscal book
    /// lines. The document's pending row is closed with the note.
    /// </summary>
    private void GravarNotaFiscal()
    {
        GravarNotaFiscalImportadaXml.Gravar(_dbContext, _transaction, NotaXml.ChaveAcesso, numeroOrdem =>
        {
            NotaFiscal.CapaNF.NumeroOrdem = numeroOrdem;
            _dbContext.NotasFiscaisSaidas.Add(NotaFiscal.CapaNF);

            NotaFiscal.ComplementoNF.NumeroOrdem = numeroOrdem;
            _dbContext.ComplementosNotaFiscalSaida.Add(NotaFiscal.ComplementoNF);
            NotaFiscal.ComplementoFaturamento.NumeroDeOrdem = numeroOrdem;
            _dbContext.ComplementoNotaFiscalFaturamento.Add(NotaFiscal.ComplementoFaturamento);

            foreach (var item in NotaFiscal.Itens)
            {
                item.Complemento.NumeroOrdem = numeroOrdem;
                _dbContext.Add(item.Complemento);
                item.Tributos.NumeroDeOrdem = numeroOrdem;
                _dbContext.DadosItensTributos.Add(item.Tributos);
            }

            _dbContext.NotasFiscaisSaidasCfo.AddRange(NotaFiscal.LivrosFiscais);

            foreach (var referencia in NotaFiscal.Referencias)
            {
                referencia.NumeroOrdemNFComplementar = numeroOrdem;
                _dbContext.Add(referencia);
            }

            NotaFiscal.Tributos.NumeroDeOrdem = numeroOrdem;
            _dbContext.DadosNotasTributos.Add(NotaFiscal.Tributos);
        });
    }
}
