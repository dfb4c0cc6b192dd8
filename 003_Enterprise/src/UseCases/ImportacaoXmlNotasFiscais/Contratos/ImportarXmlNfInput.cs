/*
 * Plain input record holding an XML file path, XML text, a TPO hierarchy number as a string, and
 * an automatic-mode flag.
 */
namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais.Contratos
{
    public record ImportarXmlNfInput
    {
        public string CaminhoArquivoXml { get; set; }

        public string TextoXml { get; set; }

        public string HierarquiaNumeroTpO { get; set; }

        public bool ModoAutomatico { get; set; }
    }
}
