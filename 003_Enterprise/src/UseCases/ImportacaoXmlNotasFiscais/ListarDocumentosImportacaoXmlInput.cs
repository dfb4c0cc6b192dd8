/*
 * Holds listing criteria as a mutable record: nullable dates bound ranges, arrays take several
 * values, and paging values may be left unset.
 */
using System;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public record ListarDocumentosImportacaoXmlInput
    {
        public int Id { get; set; }
        public DateTime? DataImportacaoInicial { get; set; }
        public DateTime? DataImportacaoFinal { get; set; }
        public DateTime? DataEmissaoInicial { get; set; }
        public DateTime? DataEmissaoFinal { get; set; }
        public string Finalidade { get; set; }
        public string TipoNota { get; set; }
        /// <summary>
        /// Record equality compares this array, like the other array properties, by reference, not
        /// by its contents.
        /// </summary>
        public string[] CodigoFilial { get; set; }
        public string NumeroNota { get; set; }
        public string Serie { get; set; }
        public string ModeloNF { get; set; }
        public string ChaveAcesso { get; set; }
        public int[] EmitenteOid { get; set; }
        public int[] TpOOid { get; set; }
        public bool MostrarDetalhesDasPendencias { get; set; }
        public int NumeroOrdem { get; set; }
        /// <summary>
        /// No range is enforced here on page values.
        /// </summary>
        public int? NumeroPagina { get; set; }
        public int? TamanhoPagina { get; set; }
        public DateTime? DataHoraConsulta { get; set; }
    }
}
