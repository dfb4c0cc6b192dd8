using GalraRo.Core;
using System.ComponentModel.DataAnnotations;

namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais
{
    /// <summary>
    /// Item data from one electronic invoice line plus the import context used to filter and rank
    /// matches.
    /// </summary>
    public record ObterProdutoXmlNFeInput
    {
        /// <summary>
        /// Código do produto do xml
        /// </summary>
        public string CodigoProdutoXml { get; set; }

        /// <summary>
        /// Código de EAN do produto do xml
        /// </summary>
        public string CodigoEanXml { get; set; }

        /// <summary>
        /// Número do CNPJ do emitente do xml
        /// </summary>
        public string CnpjEmitente { get; set; }

        /// <summary>
        /// Número da filial que será usado na importação do xml
        /// </summary>
        public string CodigoFilial { get; set; }

        /// <summary>
        /// Indica se o xml é referente a uma nota de compra
        /// </summary>
        public bool Compra { get; set; }
    }
}
