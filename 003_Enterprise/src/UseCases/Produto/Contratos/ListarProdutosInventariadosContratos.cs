namespace Enterprise.UseCases.Produto.Contratos;

/// <summary>
/// Branch (required), optional product and lot, and which counts: 1 counted above zero, 2 counted
/// as zero, any other value all.
/// </summary>
public record ListarProdutosInventariadosInput
{
    public string CodigoFilial { get; set; }
    public string? CodigoProduto { get; set; }
    public string? Lote { get; set; }
    public int FiltroContados { get; set; }
    public int? NumeroPagina { get; set; }
    public int? TamanhoPagina { get; set; }
}

public record ProdutoInventariadoOutput
{
    public int OidFilial { get; set; }
    public string CodigoFilial { get; set; }
    public string CodigoProduto { get; set; }
    public string DigitoVerificador { get; set; }
    public string CodigoFabricante { get; set; }
    public string DescricaoProduto { get; set; }
    public string? DescricaoProdutoLonga { get; set; }
    public string ReferenciaProduto { get; set; }
    public decimal QuantidadeContada { get; set; }
    public string Lote { get; set; }
    public string LoteInterno { get; set; }
    public string? RazaoSocialFornecedor { get; set; }
    public int DigitarQuantidadeItensNoCaixa { get; set; }
    public bool BloquearDigitacaoCodigoBarrasNoCaixa { get; set; }
    public List<EmbalagemOutput> Embalagens { get; set; }
    public List<OutrasReferenciasProdutoOutput> OutrasReferencias { get; set; }
    public decimal QuantidadeMinimaVenda { get; set; }
}

/// <summary>A packaging of the product: its barcode and how many units it holds.</summary>
public record EmbalagemOutput
{
    public string CodigoDeBarras { get; set; }
    public string CodigoProduto { get; set; }
    public decimal Quantidade { get; set; }
}

public record OutrasReferenciasProdutoOutput
{
    public string CodigoDeBarras { get; set; }
}
