/*
 * Input and output shapes for saving one invoice item's tax data, with TipoNota telling which
 * invoice table NumeroDeOrdem refers to. The output repeats the input's tax fields, adds the
 * record Id and ValorIBS, and has no TipoNota or AtualizarTotaisNotaTributos. Because both are
 * records, they get value equality and with-expression copies.
 */
namespace Enterprise.UseCases.Tributacao
{
    /// <summary>Which invoice table a NumeroDeOrdem belongs to; 0 is no type, refused by the validation.</summary>
    public enum TipoNota
    {
        SAIDA = 1,
        ENTRADA = 2
    }

    /// <summary>
    /// Tax data (IS/IBS/CBS) of one invoice item. A null value keeps what is stored for the item;
    /// ChaveAcessoDFeReferenciado is stored in DadosItemTributos.ChaveAcessoNFeReferenciado.
    /// </summary>
    public record SalvarDadosItemTributosInput
    {
        /// <summary>
        /// An input that never sets TipoNota carries 0, the enum default, which is neither SAIDA
        /// nor ENTRADA.
        /// </summary>
        public TipoNota TipoNota { get; set; }
        /// <summary>
        /// NumeroDeOrdem and NumeroItem are plain ints, so an input that omits them carries 0.
        /// </summary>
        public int NumeroDeOrdem { get; set; }
        public int NumeroItem { get; set; }
        public bool AtualizarTotaisNotaTributos { get; set; }
        /// <summary>
        /// Imposto Seletivo group: CST, classification code, base, percentage and value.
        /// </summary>
        public string CSTImpostoSeletivo { get; set; }
        public string CodigoClassificacaoTributariaImpostoSeletivo { get; set; }
        public decimal? ValorBaseCalculoImpostoSeletivo { get; set; }
        public decimal? PercentualImpostoSeletivo { get; set; }
        public decimal? ValorImpostoSeletivo { get; set; }
        /// <summary>
        /// CST, classification code and base shared by the IBS Estado, IBS Municipio and CBS groups
        /// that follow.
        /// </summary>
        public string CSTCBSIBS { get; set; }
        public string CodigoClassificacaoTributariaCBSIBS { get; set; }
        public decimal? ValorBaseCalculoCBSIBS { get; set; }
        /// <summary>
        /// IBS Estado group. The Municipio and CBS groups below repeat the same six fields: rate,
        /// deferral percentage and value, rate-reduction percentage, effective rate and tax value.
        /// </summary>
        public decimal? PercentualIBSEstado { get; set; }
        public decimal? PercentualDiferimentoEstado { get; set; }
        public decimal? ValorDiferimentoEstado { get; set; }
        public decimal? PercentualReducaoAliquotaEstado { get; set; }
        public decimal? AliquotaEfetivaEstado { get; set; }
        public decimal? ValorIBSEstado { get; set; }
        public decimal? PercentualIBSMunicipio { get; set; }
        public decimal? PercentualDiferimentoMunicipio { get; set; }
        public decimal? ValorDiferimentoMunicipio { get; set; }
        public decimal? PercentualReducaoAliquotaMunicipio { get; set; }
        public decimal? AliquotaEfetivaMunicipio { get; set; }
        public decimal? ValorIBSMunicipio { get; set; }
        public decimal? PercentualCBS { get; set; }
        public decimal? PercentualDiferimentoCBS { get; set; }
        public decimal? ValorDiferimentoCBS { get; set; }
        public decimal? PercentualReducaoAliquotaCBS { get; set; }
        public decimal? AliquotaEfetivaCBS { get; set; }
        public decimal? ValorCBS { get; set; }
        /// <summary>
        /// Regular group: its own CST and classification code, then an effective rate and tax value
        /// for each of IBS Estado, IBS Municipio and CBS.
        /// </summary>
        public string CSTRegular { get; set; }
        public string CodigoClassificacaoTributariaRegular { get; set; }
        public decimal? AliquotaEfetivaRegularIBSEstado { get; set; }
        public decimal? ValorTributoRegularIBSEstado { get; set; }
        public decimal? AliquotaEfetivaRegularIBSMunicipio { get; set; }
        public decimal? ValorTributoRegularIBSMunicipio { get; set; }
        public decimal? AliquotaEfetivaRegularCBS { get; set; }
        public decimal? ValorTributoRegularCBS { get; set; }
        /// <summary>
        /// Monofasica group: taxed quantity, ad rem rates, IBS and CBS values, each with a deferral
        /// percentage and deferred value, and per-item totals.
        /// </summary>
        public decimal? QuantidadeTributadaMonofasica { get; set; }
        public decimal? AliquotaAdRemIBS { get; set; }
        public decimal? AliquotaAdRemCBS { get; set; }
        public decimal? ValorIBSMonofasico { get; set; }
        public decimal? ValorCBSMonofasico { get; set; }
        public decimal? PercentualDiferimentoIBSMonofasico { get; set; }
        public decimal? ValorIBSMonofasicoDiferido { get; set; }
        public decimal? PercentualDiferimentoCBSMonofasico { get; set; }
        public decimal? ValorCBSMonofasicoDiferido { get; set; }
        public decimal? ValorTotalIBSMonofasicoItem { get; set; }
        public decimal? ValorTotalCBSMonofasicoItem { get; set; }
        public decimal? ValorItem { get; set; }
        /// <summary>
        /// Annotated as nullable string here, while the output declares the same property as plain
        /// string.
        /// </summary>
        public string? ChaveAcessoDFeReferenciado { get; set; }
        public decimal? NumeroItemReferenciado { get; set; }
    }

    /// <summary>The item's tax record as stored after the merge.</summary>
    public record SalvarDadosItemTributosOutput
    {
        /// <summary>
        /// Id exists only in the output; the input carries TipoNota, NumeroDeOrdem and NumeroItem
        /// instead.
        /// </summary>
        public int Id { get; set; }
        public int NumeroDeOrdem { get; set; }
        public int NumeroItem { get; set; }
        /// <summary>
        /// From here to NumeroItemReferenciado, the fields match SalvarDadosItemTributosInput name
        /// for name and type for type, except for the nullability annotation of
        /// ChaveAcessoDFeReferenciado.
        /// </summary>
        public string CSTImpostoSeletivo { get; set; }
        public string CodigoClassificacaoTributariaImpostoSeletivo { get; set; }
        public decimal? ValorBaseCalculoImpostoSeletivo { get; set; }
        public decimal? PercentualImpostoSeletivo { get; set; }
        public decimal? ValorImpostoSeletivo { get; set; }
        public string CSTCBSIBS { get; set; }
        public string CodigoClassificacaoTributariaCBSIBS { get; set; }
        public decimal? ValorBaseCalculoCBSIBS { get; set; }
        public decimal? PercentualIBSEstado { get; set; }
        public decimal? PercentualDiferimentoEstado { get; set; }
        public decimal? ValorDiferimentoEstado { get; set; }
        public decimal? PercentualReducaoAliquotaEstado { get; set; }
        public decimal? AliquotaEfetivaEstado { get; set; }
        public decimal? ValorIBSEstado { get; set; }
        public decimal? PercentualIBSMunicipio { get; set; }
        public decimal? PercentualDiferimentoMunicipio { get; set; }
        public decimal? ValorDiferimentoMunicipio { get; set; }
        public decimal? PercentualReducaoAliquotaMunicipio { get; set; }
        public decimal? AliquotaEfetivaMunicipio { get; set; }
        public decimal? ValorIBSMunicipio { get; set; }
        public decimal? PercentualCBS { get; set; }
        public decimal? PercentualDiferimentoCBS { get; set; }
        public decimal? ValorDiferimentoCBS { get; set; }
        public decimal? PercentualReducaoAliquotaCBS { get; set; }
        public decimal? AliquotaEfetivaCBS { get; set; }
        public decimal? ValorCBS { get; set; }
        public string CSTRegular { get; set; }
        public string CodigoClassificacaoTributariaRegular { get; set; }
        public decimal? AliquotaEfetivaRegularIBSEstado { get; set; }
        public decimal? ValorTributoRegularIBSEstado { get; set; }
        public decimal? AliquotaEfetivaRegularIBSMunicipio { get; set; }
        public decimal? ValorTributoRegularIBSMunicipio { get; set; }
        public decimal? AliquotaEfetivaRegularCBS { get; set; }
        public decimal? ValorTributoRegularCBS { get; set; }
        public decimal? QuantidadeTributadaMonofasica { get; set; }
        public decimal? AliquotaAdRemIBS { get; set; }
        public decimal? AliquotaAdRemCBS { get; set; }
        public decimal? ValorIBSMonofasico { get; set; }
        public decimal? ValorCBSMonofasico { get; set; }
        public decimal? PercentualDiferimentoIBSMonofasico { get; set; }
        public decimal? ValorIBSMonofasicoDiferido { get; set; }
        public decimal? PercentualDiferimentoCBSMonofasico { get; set; }
        public decimal? ValorCBSMonofasicoDiferido { get; set; }
        public decimal? ValorTotalIBSMonofasicoItem { get; set; }
        public decimal? ValorTotalCBSMonofasicoItem { get; set; }
        public decimal? ValorItem { get; set; }
        public string ChaveAcessoDFeReferenciado { get; set; }
        public decimal? NumeroItemReferenciado { get; set; }
        /// <summary>
        /// An output-only value with no input counterpart, so callers cannot supply it through
        /// SalvarDadosItemTributosInput.
        /// </summary>
        public decimal? ValorIBS { get; set; }
    }
}
