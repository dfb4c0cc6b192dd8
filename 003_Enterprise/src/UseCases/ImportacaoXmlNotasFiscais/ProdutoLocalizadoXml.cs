/*
 * Mutable record for one product found while importing an XML invoice: the search value and field
 * used, codes, description, units, fiscal data and conversion factors.
 */
namespace Enterprise.UseCases.ImportacaoXmlNotasFiscais;

public record ProdutoLocalizadoXml
{
    public string LocalizadoPor { get; set; }
    public string ValorProcura { get; set; }
    public string CampoProcura { get; set; }
    public string CodigoProduto { get; set; }
    public string DigitoVerificador { get; set; }
    public string Referencia { get; set; }
    public string Descricao { get; set; }
    public string Unidade1 { get; set; }
    public string Unidade2 { get; set; }
    public string Unidade3 { get; set; }
    public string Origem { get; set; }
    public string CodigoClassificacaoFiscal { get; set; }
    public decimal FatorConversao { get; set; }
    public decimal FatorConversao3 { get; set; }
    /// <summary>
    /// An array, so one product can carry several EAN codes.
    /// </summary>
    public string[] EAN { get; set; }
    public int Ordem { get; set; }
    public bool Prioritario { get; set; }
}
