/*
 * Contract classes for an imported NF3e document. NotaFiscalEnergiaImportada is the root and
 * aggregates the issuer, recipient, accessing party, billing, totals, meters, items and
 * authorization protocol. Each ItemNF3e nests its own tariff, flag surcharge, measurements and
 * per-tax blocks. Every property is init-only, so values are set once in an object initializer.
 * Almost everything is nullable so that absent XML content stays distinguishable from zero.
 * Collections default to empty arrays, so consumers can enumerate without null checks. Codes and
 * identifiers are kept as strings, and DestinatarioNF3e.DocumentoFiscal is the only computed
 * member.
 */
namespace Enterprise.Utilitarios.NF3eImporter.Contracts;

/// <summary>
/// Every field is optional. Latitude and Longitude are decimals, and nothing here checks their
/// range.
/// </summary>
public sealed class AcessanteNF3e
{
    public string? CodigoUnidadeConsumidora { get; init; }
    public string? TipoAcesso { get; init; }
    public string? NomeUnidadeConsumidora { get; init; }
    public string? ClasseConsumo { get; init; }
    public string? SubClasseConsumo { get; init; }
    public string? TipoFase { get; init; }
    public string? GrupoTensao { get; init; }
    public string? ModalidadeTarifaria { get; init; }
    public decimal? Latitude { get; init; }
    public decimal? Longitude { get; init; }
    public string? CodigoRoteiroLeitura { get; init; }
}

/// <summary>
/// Document-level government purchase data. Per-item tax values for the same purchase live in
/// TributoCompraGovernamentalNF3e on each ItemNF3e.
/// </summary>
public sealed class CompraGovernamentalNF3e
{
    public string? TipoEnteGovernamental { get; init; }
    public decimal? PercentualRedutor { get; init; }
    public string? TipoOperacaoGovernamental { get; init; }
    public string? ReferenciaDocumentoAnterior { get; init; }
}


/// <summary>
/// Holds rates and amounts side by side. No value is derived from another, so any consistency
/// between them depends on whoever fills the object.
/// </summary>
public sealed class TributoCompraGovernamentalNF3e
{
    public decimal? AliquotaIbsUf { get; init; }
    public decimal? ValorTributoIbsUf { get; init; }
    public decimal? AliquotaIbsMunicipal { get; init; }
    public decimal? ValorTributoIbsMunicipal { get; init; }
    public decimal? AliquotaCbs { get; init; }
    public decimal? ValorTributoCbs { get; init; }
}


/// <summary>
/// Cnpj and Cpf are both kept as given. Either, both or neither may be present.
/// </summary>
public sealed class DestinatarioNF3e
{
    public string? Cnpj { get; init; }
    public string? Cpf { get; init; }
    public string? IndicadorIe { get; init; }
    public string? InscricaoEstadual { get; init; }
    public string? RazaoSocial { get; init; }
    public EnderecoNF3e? Endereco { get; init; }

    /// <summary>
    /// A non-blank Cnpj wins even when Cpf is also set. For example, Cnpj "  " with Cpf "111" gives
    /// "111", and Cnpj null with Cpf null gives an empty string, never null.
    /// </summary>
    public string DocumentoFiscal => string.IsNullOrWhiteSpace(Cnpj) ? Cpf ?? string.Empty : Cnpj;
}

public sealed class EmitenteNF3e
{
    public string? Cnpj { get; init; }
    public string? InscricaoEstadual { get; init; }
    public string? RazaoSocial { get; init; }
    public string? NomeFantasia { get; init; }
    public string? Telefone { get; init; }
    public EnderecoNF3e? Endereco { get; init; }
}

/// <summary>
/// Shared by the issuer, the recipient and the billing correspondence address. All parts are plain
/// strings with no format checks.
/// </summary>
public sealed class EnderecoNF3e
{
    public string? Logradouro { get; init; }
    public string? Numero { get; init; }
    public string? Complemento { get; init; }
    public string? Bairro { get; init; }
    public string? CodigoMunicipio { get; init; }
    public string? Municipio { get; init; }
    public string? Uf { get; init; }
    public string? Cep { get; init; }
    public string? CodigoPais { get; init; }
    public string? Pais { get; init; }
    public string? Telefone { get; init; }
    public string? Email { get; init; }
}

/// <summary>
/// Dates use DateOnly because only the day is kept. Competencia and CodigoBarras stay as raw
/// strings.
/// </summary>
public sealed class FaturamentoNF3e
{
    public string? Competencia { get; init; }
    public DateOnly? DataVencimento { get; init; }
    public DateOnly? DataApresentacao { get; init; }
    public DateOnly? DataProximaLeitura { get; init; }
    public string? CodigoBarras { get; init; }
    public string? CodigoDebitoAutomatico { get; init; }
    public EnderecoNF3e? EnderecoCorrespondencia { get; init; }
}


/// <summary>
/// Carries the flat rate and amount pairs and also the nested per-tribute detail. Nothing links
/// them. ValorIbsTotal is stored rather than summed from the UF and municipal values, so a consumer
/// must know which representation was filled.
/// </summary>
public sealed class IbsCbsItemNF3e
{
    public string? Cst { get; init; }
    public string? ClassificacaoTributaria { get; init; }
    public decimal? BaseCalculo { get; init; }

    public decimal? AliquotaIbsUf { get; init; }
    public decimal? ValorIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }
    public decimal? ValorIbsMunicipal { get; init; }
    public decimal? ValorIbsTotal { get; init; }

    public decimal? AliquotaCbs { get; init; }
    public decimal? ValorCbs { get; init; }

    public TributoReformaDetalheNF3e? IbsUf { get; init; }
    public TributoReformaDetalheNF3e? IbsMunicipal { get; init; }
    public TributoReformaDetalheNF3e? Cbs { get; init; }

    public TributacaoRegularNF3e? TributacaoRegular { get; init; }

    public CreditoPresumidoNF3e? CreditoPresumidoIbs { get; init; }
    public CreditoPresumidoNF3e? CreditoPresumidoCbs { get; init; }
}

/// <summary>
/// One instance per tribute: IBS UF, IBS municipal or CBS. Deferral and reduction figures are
/// stored alongside Valor and are not applied to it.
/// </summary>
public sealed class TributoReformaDetalheNF3e
{
    public decimal? Aliquota { get; init; }
    public decimal? Valor { get; init; }
    public decimal? PercentualDiferimento { get; init; }
    public decimal? ValorDiferido { get; init; }
    public decimal? ValorDevolucaoTributo { get; init; }
    public decimal? PercentualReducaoAliquota { get; init; }
    public decimal? AliquotaEfetiva { get; init; }
}

/// <summary>
/// A separate Cst and ClassificacaoTributaria with their own effective rates and values,
/// independent of the ones on IbsCbsItemNF3e.
/// </summary>
public sealed class TributacaoRegularNF3e
{
    public string? Cst { get; init; }
    public string? ClassificacaoTributaria { get; init; }
    public decimal? AliquotaEfetivaIbsUf { get; init; }
    public decimal? ValorIbsUf { get; init; }
    public decimal? AliquotaEfetivaIbsMunicipal { get; init; }
    public decimal? ValorIbsMunicipal { get; init; }
    public decimal? AliquotaEfetivaCbs { get; init; }
    public decimal? ValorCbs { get; init; }
}

/// <summary>
/// Used twice per item, once for IBS and once for CBS.
/// </summary>
public sealed class CreditoPresumidoNF3e
{
    public string? CodigoCredito { get; init; }
    public decimal? Percentual { get; init; }
    public decimal? Valor { get; init; }
    public decimal? ValorCondicaoSuspensiva { get; init; }
}

/// <summary>
/// Document-level totals as read. They are not recomputed from the items' IbsCbs blocks.
/// </summary>
public sealed class IbsCbsTotalNF3e
{
    public decimal? BaseCalculo { get; init; }
    public decimal? ValorIbsUf { get; init; }
    public decimal? ValorIbsMunicipal { get; init; }
    public decimal? ValorIbsTotal { get; init; }
    public decimal? ValorCbs { get; init; }
    public decimal? ValorDiferidoIbsUf { get; init; }
    public decimal? ValorDevolucaoIbsUf { get; init; }
    public decimal? ValorDiferidoIbsMunicipal { get; init; }
    public decimal? ValorDevolucaoIbsMunicipal { get; init; }
    public decimal? ValorDiferidoCbs { get; init; }
    public decimal? ValorDevolucaoCbs { get; init; }
}

/// <summary>
/// Variante keeps as text which ICMS group the values came from, so one class can carry the fields
/// of every group.
/// </summary>
public sealed class IcmsNF3e
{
    public string? Variante { get; init; }
    public string? Cst { get; init; }
    public decimal? BaseCalculo { get; init; }
    public decimal? Aliquota { get; init; }
    public decimal? Valor { get; init; }
    public decimal? ValorIcmsDesonerado { get; init; }
    public string? CodigoBeneficio { get; init; }
    public decimal? PercentualFcp { get; init; }
    public decimal? ValorFcp { get; init; }
}

/// <summary>
/// NumeroItem is a non-nullable int, so an item built without it reads as 0. NumeroItemAnterior
/// stays null when absent.
/// </summary>
public sealed class ItemNF3e
{
    public int NumeroItem { get; init; }
    public string? TipoDetalhe { get; init; }
    /// <summary>
    /// Each tax and detail block below is optional. An item may carry any combination of them.
    /// </summary>
    public int? NumeroItemAnterior { get; init; }
    public string? CodigoProduto { get; init; }
    public string? Descricao { get; init; }
    public string? CodigoClassificacao { get; init; }
    public string? Cfop { get; init; }
    public string? UnidadeMedida { get; init; }
    public decimal? Quantidade { get; init; }
    public decimal? ValorItem { get; init; }
    public decimal? ValorTotal { get; init; }
    public string? IndicadorDevolucao { get; init; }
    public string? IndicadorPrecoAcl { get; init; }
    public string? InformacoesAdicionais { get; init; }

    public TarifaNF3e? Tarifa { get; init; }
    public AdicionalBandeiraNF3e? AdicionalBandeira { get; init; }
    public MedicaoNF3e? Medicao { get; init; }
    public IcmsNF3e? Icms { get; init; }
    public PisNF3e? Pis { get; init; }
    public CofinsNF3e? Cofins { get; init; }
    public RetencaoTributosNF3e? Retencoes { get; init; }

    public IbsCbsItemNF3e? IbsCbs { get; init; }
    public TributoCompraGovernamentalNF3e? CompraGovernamental { get; init; }

}

/// <summary>
/// Medidas defaults to an empty array, so an item with measurement data but no measures still
/// enumerates safely.
/// </summary>
public sealed class MedicaoNF3e
{
    public string? NumeroMedidor { get; init; }
    public string? NumeroContrato { get; init; }
    public IReadOnlyList<MedidaNF3e> Medidas { get; init; } = Array.Empty<MedidaNF3e>();
}

/// <summary>
/// Consumo and the loss figures are stored values. Nothing derives them from LeituraAnterior,
/// LeituraAtual and Constante.
/// </summary>
public sealed class MedidaNF3e
{
    public string? TipoGrandeza { get; init; }
    public string? PosicaoTarifaria { get; init; }
    public string? UnidadeMedida { get; init; }
    public decimal? LeituraAnterior { get; init; }
    public decimal? LeituraAtual { get; init; }
    public decimal? Constante { get; init; }
    public decimal? Consumo { get; init; }
    public decimal? PercentualPerdaTransformacao { get; init; }
    public decimal? ConsumoPerdaTransformacao { get; init; }
    public decimal? ConsumoPerdaTecnica { get; init; }
}

/// <summary>
/// Document-level meter list. No object reference ties it to an item's MedicaoNF3e, and the two
/// share only the NumeroMedidor text.
/// </summary>
public sealed class MedidorNF3e
{
    public string? NumeroMedidor { get; init; }
    public string? IdMedidor { get; init; }
    public DateOnly? DataLeituraAnterior { get; init; }
    public DateOnly? DataLeituraAtual { get; init; }
}

/// <summary>
/// The only non-null scalar is ChaveAcesso, which defaults to an empty string. An unset key
/// therefore reads as "" rather than null.
/// </summary>
public sealed class NotaFiscalEnergiaImportada
{
    public string? VersaoLayout { get; init; }
    public string ChaveAcesso { get; init; } = string.Empty;
    public int? CodigoUf { get; init; }
    public string? NaturezaOperacao { get; init; }
    public string? Modelo { get; init; }
    public string? Serie { get; init; }
    public string? Numero { get; init; }
    /// <summary>
    /// Emission time keeps its offset, unlike the DateOnly fields used for billing and tariff
    /// periods.
    /// </summary>
    public DateTimeOffset? DataEmissao { get; init; }
    public string? CodigoMunicipioFatoGerador { get; init; }
    public string? TipoAmbiente { get; init; }
    public string? FinalidadeEmissao { get; init; }

    public EmitenteNF3e? Emitente { get; init; }
    public DestinatarioNF3e? Destinatario { get; init; }
    public AcessanteNF3e? Acessante { get; init; }
    public CompraGovernamentalNF3e? CompraGovernamental { get; init; }
    public FaturamentoNF3e? Faturamento { get; init; }

    public TotaisNF3e? Totais { get; init; }

    /// <summary>
    /// All three lists default to empty arrays instead of null.
    /// </summary>
    public IReadOnlyList<MedidorNF3e> Medidores { get; init; } = Array.Empty<MedidorNF3e>();
    public IReadOnlyList<ItemNF3e> Itens { get; init; } = Array.Empty<ItemNF3e>();
    public IReadOnlyList<string> InformacoesComplementares { get; init; } = Array.Empty<string>();
    public string? InformacoesAdicionaisFisco { get; init; }

    /// <summary>
    /// The protocol carries its own ChaveAcesso. Nothing here checks that it matches the document's
    /// key.
    /// </summary>
    public ProtocoloAutorizacaoNF3e? Protocolo { get; init; }
    /// <summary>
    /// Optional copy of the source XML text. It stays null when not supplied.
    /// </summary>
    public string? XmlOriginal { get; init; }
}

public sealed class ProtocoloAutorizacaoNF3e
{
    public string? Ambiente { get; init; }
    public string? ChaveAcesso { get; init; }
    public DateTimeOffset? DataRecebimento { get; init; }
    public string? NumeroProtocolo { get; init; }
    public string? StatusCodigo { get; init; }
    public string? StatusMotivo { get; init; }
}

/// <summary>
/// The validity period and the act reference are separate fields. Nothing checks that DataInicio
/// precedes DataFim.
/// </summary>
public sealed class TarifaNF3e
{
    public DateOnly? DataInicio { get; init; }
    public DateOnly? DataFim { get; init; }
    public string? TipoAto { get; init; }
    public string? NumeroAto { get; init; }
    public string? AnoAto { get; init; }
    public string? TipoTarifa { get; init; }
    public string? PosicaoTarifaria { get; init; }
    public string? UnidadeMedida { get; init; }
    public decimal? ValorTarifaHomologada { get; init; }
}

/// <summary>
/// ValorAdicional and ValorAplicado are both stored so that a difference between them can be seen,
/// with MotivoDiferenca holding the stated reason as text.
/// </summary>
public sealed class AdicionalBandeiraNF3e
{
    public DateOnly? DataInicio { get; init; }
    public DateOnly? DataFim { get; init; }
    public string? TipoBandeira { get; init; }
    public decimal? ValorAdicional { get; init; }
    public decimal? ValorAplicado { get; init; }
    public string? MotivoDiferenca { get; init; }
}

/// <summary>
/// Totals exactly as read from the document. None is recomputed from Itens, so they can disagree
/// with the item sums.
/// </summary>
public sealed class TotaisNF3e
{
    public decimal? BaseCalculoIcms { get; init; }
    public decimal? ValorIcms { get; init; }
    public decimal? ValorIcmsDesonerado { get; init; }
    public decimal? ValorFcp { get; init; }
    public decimal? BaseCalculoIcmsSt { get; init; }
    public decimal? ValorIcmsSt { get; init; }
    public decimal? ValorFcpSt { get; init; }
    public decimal? ValorProdutos { get; init; }
    public decimal? ValorDesconto { get; init; }
    public decimal? ValorOutrasDespesas { get; init; }
    public decimal? ValorTotalNota { get; init; }
    public decimal? ValorTotalDfe { get; init; }
    public decimal? ValorPis { get; init; }
    public decimal? ValorPisEfetivo { get; init; }
    public decimal? ValorCofins { get; init; }
    public decimal? ValorCofinsEfetivo { get; init; }
    /// <summary>
    /// Reuses the per-item retention shape for the document-wide totals.
    /// </summary>
    public RetencaoTributosNF3e? Retencoes { get; init; }
    public IbsCbsTotalNF3e? IbsCbs { get; init; }
}

/// <summary>
/// PIS and COFINS share the same four-field shape but stay as distinct classes.
/// </summary>
public sealed class PisNF3e
{
    public string? Cst { get; init; }
    public decimal? BaseCalculo { get; init; }
    public decimal? Aliquota { get; init; }
    public decimal? Valor { get; init; }
}

public sealed class CofinsNF3e
{
    public string? Cst { get; init; }
    public decimal? BaseCalculo { get; init; }
    public decimal? Aliquota { get; init; }
    public decimal? Valor { get; init; }
}

/// <summary>
/// Retained amounts only. The IRRF base is the one base kept here.
/// </summary>
public sealed class RetencaoTributosNF3e
{
    public decimal? ValorPis { get; init; }
    public decimal? ValorCofins { get; init; }
    public decimal? ValorCsll { get; init; }
    public decimal? BaseCalculoIrrf { get; init; }
    public decimal? ValorIrrf { get; init; }
}
