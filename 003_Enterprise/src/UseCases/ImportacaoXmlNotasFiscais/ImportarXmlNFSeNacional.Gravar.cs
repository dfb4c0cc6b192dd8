namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public partial class ImportarXmlNFSeNacional
{
    /// <summary>
    /// Saves the entry note the Montar* steps prepared, all in one transaction: the header with its
    /// service item first (under the next NumeroOrdem, which the output reads), then the rows
    /// keyed by it (complements, item complement), the fiscal book lines, the payable document with
    /// its classification and the NFS-e data keyed by that document. The document's pending row is
    /// closed with the note; when the TpO integrates with payables it stays open instead, with the
    /// note's order number and the CONTAPAGAR item that waits for the payable, and the items that
    /// this import found resolved are removed from it.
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
            }

            _dbContext.NotasFiscaisEntradasCfo.AddRange(NotaFiscal.LivrosFiscais);

            GravarNotaFiscalImportadaXml.AdicionarDocumentoDeOrigem(_dbContext, NotaFiscal.DocDeOrigem, NotaFiscal.ClassificacaoDocDeOrigem);
            NotaFiscal.Tributos.OidDocDeOrigem = NotaFiscal.DocDeOrigem.Oid;
            _dbContext.Add(NotaFiscal.Tributos);

            if (NotaFiscal.PendenciaImportacao != null)
            {
                NotaFiscal.PendenciaImportacao.NumeroOrdem = numeroOrdem;
                NotaFiscal.PendenciaImportacao.ResolvidoEm = null;
                if (NotaFiscal.PendenciaImportacao.Id == 0)
                {
                    _dbContext.ImportacaoXmlNfPendencias.Add(NotaFiscal.PendenciaImportacao);
                    _dbContext.SaveChanges();
                }

                foreach (var detalhe in NotaFiscal.DetalhesPendencia)
                {
                    detalhe.ImportacaoXmlNfPendenciaId = NotaFiscal.PendenciaImportacao.Id;
                    _dbContext.ImportacaoXmlNfPendenciaDetalhes.Add(detalhe);
                }

                foreach (var id in IdPendenciasRemover)
                    _dbContext.ImportacaoXmlNfPendenciaDetalhes.Remove(PendenciasPreExistentes.First(x => x.Id == id));
            }
        });
    }
}
