/*
 * Defines the immutable object graph that an imported NFCom (electronic communication-services
 * invoice) is mapped into, rooted at NotaFiscalComunicacaoImportada, which holds issuer,
 * recipient, subscriber, items with their taxes, totals, billing and authorization protocol. Every
 * property is init-only, so each object is filled in a single object initializer and these types
 * offer no way to change it afterwards. Scalar values are nullable so an absent element stays null
 * instead of turning into zero or an empty string; the exceptions are ItemNFCom.NumeroItem, the
 * root ChaveAcesso and the computed DestinatarioNFCom.DocumentoFiscal. The four list properties
 * default to empty arrays, so readers can enumerate them without null checks.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.Utilitarios.NFComImporter.Contracts;

/// <summary>
/// Subscriber and contract data for the invoiced service; the principal terminal is held in two
/// flat properties, while extra terminals go in a separate list.
/// </summary>
public sealed class AssinanteNFCom
{
    public string? CodigoAssinante { get; init; }

    public string? TipoAssinante { get; init; }

    public string? TipoServicoUtilizado { get; init; }

    public string? NumeroContrato { get; init; }

    public DateOnly? DataInicioContrato { get; init; }

    public DateOnly? DataFimContrato { get; init; }

    public string? NumeroTerminalPrincipal { get; init; }

    public string? CodigoUfPrincipal { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a subscriber with no extra terminals enumerates zero items
    /// instead of throwing on null.
    /// </summary>
    public IReadOnlyList<TerminalNFCom> TerminaisAdicionais { get; init; } = Array.Empty<TerminalNFCom>();
}

/// <summary>
/// One additional terminal as a number and state code pair, with the same shape as the principal
/// terminal fields on AssinanteNFCom.
/// </summary>
public sealed class TerminalNFCom
{
    public string? Numero { get; init; }

    public string? CodigoUf { get; init; }
}

/// <summary>
/// Note-level government purchase data; the matching per-item tax amounts live in
/// TributoCompraGovernamentalNFCom under ImpostoItemNFCom.CompraGovernamental.
/// </summary>
public sealed class CompraGovernamentalNFCom
{
    public string? TipoEnteGovernamental { get; init; }

    public decimal? PercentualRedutor { get; init; }

    public string? TipoOperacaoGovernamental { get; init; }

    public string? ReferenciaDocumentoAnterior { get; init; }
}

/// <summary>
/// Rates and amounts for IBS (state and municipal parts) and CBS applied under a government
/// purchase, kept apart from the regular IbsCbsItemNFCom values of the same item.
/// </summary>
public sealed class TributoCompraGovernamentalNFCom
{
    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorTributoIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorTributoIbsMunicipal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorTributoCbs { get; init; }
}

/// <summary>
/// Invoice recipient; CNPJ, CPF and IdOutros are independent properties, and nothing here forces
/// only one of them to be set.
/// </summary>
public sealed class DestinatarioNFCom
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? IdOutros { get; init; }

    public string? IndicadorIe { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? InscricaoMunicipal { get; init; }

    public string? RazaoSocial { get; init; }

    public EnderecoNFCom? Endereco { get; init; }

    /// <summary>
    /// Picks one identifier in a fixed order: CNPJ if it has non-whitespace text, then CPF, then
    /// IdOutros, then empty. Only CNPJ is tested for blank text; the rest use null-coalescing, so
    /// CPF "" is returned as "" and IdOutros is never reached. Example: Cnpj "  ", Cpf null,
    /// IdOutros "X1" gives "X1"; Cnpj null, Cpf "", IdOutros "X1" gives "".
    /// </summary>
    public string DocumentoFiscal => !string.IsNullOrWhiteSpace(Cnpj) ? Cnpj : Cpf ?? IdOutros ?? string.Empty;
}

/// <summary>
/// Issuing company; its address uses the same EnderecoNFCom shape as the recipient and the billing
/// correspondence address.
/// </summary>
public sealed class EmitenteNFCom
{
    public string? Cnpj { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? RegimeTributario { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public string? InscricaoSuframa { get; init; }

    public EnderecoNFCom? Endereco { get; init; }
}

/// <summary>
/// Shared address shape, also carrying phone and e-mail; every field is an optional string,
/// including the numeric-looking codes and the postal code.
/// </summary>
public sealed class EnderecoNFCom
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
/// Billing data: competence, due date, usage period, payment codes and an optional correspondence
/// address that can differ from the recipient address.
/// </summary>
public sealed class FaturamentoNFCom
{
    public string? Competencia { get; init; }

    public DateOnly? DataVencimento { get; init; }

    public DateOnly? DataInicioPeriodoUso { get; init; }

    public DateOnly? DataFimPeriodoUso { get; init; }

    public string? CodigoBarras { get; init; }

    public string? CodigoDebitoAutomatico { get; init; }

    public string? CodigoBanco { get; init; }

    public string? CodigoAgencia { get; init; }

    public EnderecoNFCom? EnderecoCorrespondencia { get; init; }

    public string? UrlQrCodePix { get; init; }

    /// <summary>
    /// Null unless centralized billing data was present; it holds only a CNPJ and state code.
    /// </summary>
    public FaturamentoCentralizadoNFCom? Centralizado { get; init; }
}

public sealed class FaturamentoCentralizadoNFCom
{
    public string? Cnpj { get; init; }

    public string? CodigoUf { get; init; }
}

/// <summary>
/// Per-item IBS/CBS data: flat rates and values at the top, with optional nested groups for
/// detailed breakdowns, Zona Franca zero rate, regular taxation and presumed credits.
/// </summary>
public sealed class IbsCbsItemNFCom
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public string? IndicadorDoacao { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorIbsMunicipal { get; init; }

    /// <summary>
    /// Stored as read, not computed from ValorIbsUf plus ValorIbsMunicipal, so the three values can
    /// disagree if the source does.
    /// </summary>
    public decimal? ValorIbsTotal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorCbs { get; init; }

    /// <summary>
    /// The three detail groups use one type, so deferral, refund and rate reduction fields are
    /// present for IBS state, IBS municipal and CBS alike.
    /// </summary>
    public TributoReformaDetalheNFCom? IbsUf { get; init; }

    public TributoReformaDetalheNFCom? IbsMunicipal { get; init; }

    public TributoReformaDetalheNFCom? Cbs { get; init; }

    public AliquotaZeroZonaFrancaNFCom? ZonaFrancaCbs { get; init; }

    public TributacaoRegularNFCom? TributacaoRegular { get; init; }

    public CreditoPresumidoNFCom? CreditoPresumidoIbs { get; init; }

    public CreditoPresumidoNFCom? CreditoPresumidoCbs { get; init; }
}

/// <summary>
/// Detail for one reform tax: nominal rate and value, plus deferral, refund and rate-reduction
/// percentages with their amounts and the resulting effective rate, all as read.
/// </summary>
public sealed class TributoReformaDetalheNFCom
{
    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? PercentualDiferimento { get; init; }

    public decimal? ValorDiferido { get; init; }

    public decimal? PercentualDevolucaoTributo { get; init; }

    public decimal? ValorDevolucaoTributo { get; init; }

    public decimal? PercentualReducaoAliquota { get; init; }

    public decimal? AliquotaEfetiva { get; init; }
}

/// <summary>
/// Regular effective rate and tax value recorded alongside a CBS zero rate for the Zona Franca
/// case.
/// </summary>
public sealed class AliquotaZeroZonaFrancaNFCom
{
    public decimal? AliquotaEfetivaRegular { get; init; }

    public decimal? ValorTributoRegular { get; init; }
}

/// <summary>
/// Regular taxation group with its own CST and classification, which can differ from those on the
/// enclosing IbsCbsItemNFCom.
/// </summary>
public sealed class TributacaoRegularNFCom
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
/// Presumed credit by code, percentage and value; ValorCondicaoSuspensiva holds the part under a
/// suspensive condition.
/// </summary>
public sealed class CreditoPresumidoNFCom
{
    public string? CodigoCredito { get; init; }

    public decimal? Percentual { get; init; }

    public decimal? Valor { get; init; }

    public decimal? ValorCondicaoSuspensiva { get; init; }
}

/// <summary>
/// Note-level IBS/CBS totals, including deferred, refunded and presumed-credit sums; these are
/// separate properties, not derived from the items.
/// </summary>
public sealed class IbsCbsTotalNFCom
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

    public decimal? ValorCreditoPresumidoIbs { get; init; }

    public decimal? ValorCreditoPresumidoIbsCondicaoSuspensiva { get; init; }

    public decimal? ValorCreditoPresumidoCbs { get; init; }

    public decimal? ValorCreditoPresumidoCbsCondicaoSuspensiva { get; init; }
}

/// <summary>
/// All taxes of one item; every group is optional, so an item may carry only the legacy taxes, only
/// IBS/CBS, or any mix.
/// </summary>
public sealed class ImpostoItemNFCom
{
    public IcmsNFCom? Icms { get; init; }

    public PisNFCom? Pis { get; init; }

    public CofinsNFCom? Cofins { get; init; }

    /// <summary>
    /// FUST and FUNTTEL appear both as plain values here and as full FundoTelecomNFCom groups
    /// below; the two forms are independent properties.
    /// </summary>
    public decimal? ValorFust { get; init; }

    public decimal? ValorFunttel { get; init; }

    public FundoTelecomNFCom? Fust { get; init; }

    public FundoTelecomNFCom? Funttel { get; init; }

    public RetencaoTributosNFCom? Retencoes { get; init; }

    public IbsCbsItemNFCom? IbsCbs { get; init; }

    public TributoCompraGovernamentalNFCom? CompraGovernamental { get; init; }

    /// <summary>
    /// Defaults to an empty array; each entry covers one destination state.
    /// </summary>
    public IReadOnlyList<IcmsUfDestinoNFCom> IcmsUfDestino { get; init; } = Array.Empty<IcmsUfDestinoNFCom>();
}

/// <summary>
/// Item ICMS; Variante is kept as a string next to the CST, and FCP percentage and value sit in the
/// same group.
/// </summary>
public sealed class IcmsNFCom
{
    public string? Variante { get; init; }

    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? PercentualReducaoBaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? ValorIcmsDesonerado { get; init; }

    public string? CodigoBeneficio { get; init; }

    public decimal? PercentualFcp { get; init; }

    public decimal? ValorFcp { get; init; }
}

public sealed class PisNFCom
{
    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class CofinsNFCom
{
    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class FundoTelecomNFCom
{
    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class RetencaoTributosNFCom
{
    public decimal? ValorPis { get; init; }

    public decimal? ValorCofins { get; init; }

    public decimal? ValorCsll { get; init; }

    public decimal? BaseCalculoIrrf { get; init; }

    public decimal? ValorIrrf { get; init; }
}

/// <summary>
/// ICMS share data for one destination state, splitting the value between destination and issuer
/// states plus FCP.
/// </summary>
public sealed class IcmsUfDestinoNFCom
{
    public string? CodigoUfDestino { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? PercentualFcp { get; init; }

    public decimal? AliquotaInterna { get; init; }

    public decimal? ValorFcp { get; init; }

    public decimal? ValorIcmsUfDestino { get; init; }

    public decimal? ValorIcmsUfEmitente { get; init; }

    public string? CodigoBeneficio { get; init; }
}

/// <summary>
/// One invoice line with quantity, values, optional links to a previous NFCom or an advance-payment
/// document, and its taxes.
/// </summary>
public sealed class ItemNFCom
{
    /// <summary>
    /// Not nullable, so an item built without it reads 0.
    /// </summary>
    public int NumeroItem { get; init; }

    /// <summary>
    /// Together with NumeroItemAnterior, points to a line of an earlier NFCom; both are optional
    /// and not checked against each other here.
    /// </summary>
    public string? ChaveNFComAnterior { get; init; }

    public int? NumeroItemAnterior { get; init; }

    public string? IndicadorNFComAnteriorPapelFaturamentoCentral { get; init; }

    public string? CodigoProduto { get; init; }

    public string? Descricao { get; init; }

    public string? CodigoClassificacao { get; init; }

    public string? Cfop { get; init; }

    public string? CnpjLd { get; init; }

    public string? UnidadeMedida { get; init; }

    public decimal? QuantidadeFaturada { get; init; }

    public decimal? ValorItem { get; init; }

    public decimal? ValorDesconto { get; init; }

    public decimal? ValorOutrasDespesas { get; init; }

    public decimal? ValorProduto { get; init; }

    public DateOnly? DataExpiracao { get; init; }

    public string? IndicadorDevolucao { get; init; }

    public string? CnpjCobrancaTerceiro { get; init; }

    public string? ChaveDfePagamentoAntecipado { get; init; }

    public int? NumeroItemPagamentoAntecipado { get; init; }

    public string? InformacoesAdicionais { get; init; }

    public ImpostoItemNFCom? Impostos { get; init; }
}

/// <summary>
/// Root of an imported note: identification fields, parties, items, totals, billing and
/// authorization protocol.
/// </summary>
public sealed class NotaFiscalComunicacaoImportada
{
    public string? VersaoLayout { get; init; }

    /// <summary>
    /// Non-null and defaults to empty, so a note built without a key reads "" rather than null.
    /// </summary>
    public string ChaveAcesso { get; init; } = string.Empty;

    public int? CodigoUf { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    public DateTimeOffset? DataEmissao { get; init; }

    public string? CodigoMunicipioFatoGerador { get; init; }

    public string? TipoAmbiente { get; init; }

    public string? FinalidadeEmissao { get; init; }

    public string? TipoFaturamento { get; init; }

    public string? IndicadorPrePago { get; init; }

    public string? IndicadorCessaoMeiosRede { get; init; }

    public string? IndicadorNotaEntrada { get; init; }

    public EmitenteNFCom? Emitente { get; init; }

    public DestinatarioNFCom? Destinatario { get; init; }

    public AssinanteNFCom? Assinante { get; init; }

    public CompraGovernamentalNFCom? CompraGovernamental { get; init; }

    public SubstituicaoNFCom? Substituicao { get; init; }

    /// <summary>
    /// Defaults to an empty array; the order of items is kept as supplied to the initializer.
    /// </summary>
    public IReadOnlyList<ItemNFCom> Itens { get; init; } = Array.Empty<ItemNFCom>();

    public TotaisNFCom? Totais { get; init; }

    public FaturamentoNFCom? Faturamento { get; init; }

    /// <summary>
    /// Supplementary notes kept as separate strings and not joined.
    /// </summary>
    public IReadOnlyList<string> InformacoesComplementares { get; init; } = Array.Empty<string>();

    public string? InformacoesAdicionaisFisco { get; init; }

    public ProtocoloAutorizacaoNFCom? Protocolo { get; init; }

    /// <summary>
    /// Optional raw document text kept alongside the mapped fields; nothing here ties it to the
    /// parsed values.
    /// </summary>
    public string? XmlOriginal { get; init; }
}

/// <summary>
/// Data on the NFCom this note replaces, as the replaced key and the reason.
/// </summary>
public sealed class SubstituicaoNFCom
{
    public string? ChaveNFComSubstituido { get; init; }

    public string? Motivo { get; init; }
}

/// <summary>
/// Authorization protocol; its status code and reason are free strings.
/// </summary>
public sealed class ProtocoloAutorizacaoNFCom
{
    public string? Ambiente { get; init; }

    /// <summary>
    /// Held apart from the root ChaveAcesso; these types do not check that the two keys match.
    /// </summary>
    public string? ChaveAcesso { get; init; }

    public DateTimeOffset? DataRecebimento { get; init; }

    public string? NumeroProtocolo { get; init; }

    public string? StatusCodigo { get; init; }

    public string? StatusMotivo { get; init; }
}

/// <summary>
/// Note totals as read; none are recomputed from the items in these types.
/// </summary>
public sealed class TotaisNFCom
{
    public decimal? ValorProdutos { get; init; }

    public decimal? BaseCalculoIcms { get; init; }

    public decimal? ValorIcms { get; init; }

    public decimal? ValorIcmsDesonerado { get; init; }

    public decimal? ValorFcp { get; init; }

    public decimal? ValorPis { get; init; }

    public decimal? ValorCofins { get; init; }

    public decimal? ValorFust { get; init; }

    public decimal? ValorFunttel { get; init; }

    public decimal? ValorDesconto { get; init; }

    public decimal? ValorOutrasDespesas { get; init; }

    public decimal? ValorTotalNota { get; init; }

    public decimal? ValorTotalDfe { get; init; }

    /// <summary>
    /// Uses the same RetencaoTributosNFCom type as the per-item withholdings.
    /// </summary>
    public RetencaoTributosNFCom? Retencoes { get; init; }

    public IbsCbsTotalNFCom? IbsCbs { get; init; }
}
