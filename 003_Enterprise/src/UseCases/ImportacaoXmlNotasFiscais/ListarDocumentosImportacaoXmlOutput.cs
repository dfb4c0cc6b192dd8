/*
 * Holds one listing row as a mutable record, with scalar document fields, the XML text, and nested
 * detail and error objects.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    public record ListarDocumentosImportacaoXmlOutput
    {
        public string Tipo { get; set; }
        public int Id { get; set; }
        public DateTime DataImportacao { get; set; }
        public string TipoNota { get; set; }
        public string Finalidade { get; set; }
        public string NumeroNota { get; set; }
        public string Serie { get; set; }
        public string CodigoFilial { get; set; }
        public string ModeloNF { get; set; }
        public string ModeloNota { get; set; }
        public string ChaveAcesso { get; set; }
        /// <summary>
        /// Not nullable, unlike the input's date filters, so an unset value reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime DataEmissao { get; set; }
        public DateTime DataChegada { get; set; }
        public decimal Valor { get; set; }
        public int NumeroOrdem { get; set; }
        /// <summary>
        /// Holds one identifier per row, where the input's property of the same name takes an
        /// array.
        /// </summary>
        public int TpOOid { get; set; }
        public string TpO { get; set; }
        public int EmitenteOid { get; set; }
        public string Emitente { get; set; }
        public string TextoXml { get; set; }
        /// <summary>
        /// Record equality compares this list and Erro by reference.
        /// </summary>
        public List<PendenciasImportacaoXmlDetalheOutput> Detalhes { get; set; }
        public ErroImportacaoXmlOutput Erro { get; set; }
    }
}
