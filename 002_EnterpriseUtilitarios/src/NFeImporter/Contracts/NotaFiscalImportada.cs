/*
 * Defines the read-only model of one imported note: a NotaFiscalImportada root that holds header
 * values plus party, item, tax, totals, transport, payment and protocol objects. Each class is
 * sealed, and every stored property is init-only, so values are set in an object initializer and
 * cannot change afterwards. Most scalars are nullable, so an absent value stays null instead of
 * turning into zero or false. List properties start as empty arrays, so they can be enumerated
 * without a null check. The only logic is the two DocumentoFiscal properties, which each pick one
 * identifying number by precedence.
 */
namespace Enterprise.Utilitarios.NFeImporter.Contracts;

/// <summary>
/// Note-level group, held by NotaFiscalImportada.CompraGovernamental. The per-item amounts live
/// separately in TributoCompraGovernamentalNFe.
/// </summary>
public sealed class CompraGovernamentalNFe
{
    public string? TipoEnteGovernamental { get; init; }

    /// <summary>
    /// Nullable so that a missing value stays distinct from an explicit zero; the same holds for
    /// the other decimal? properties in this file.
    /// </summary>
    public decimal? PercentualRedutor { get; init; }

    public string? TipoOperacaoGovernamental { get; init; }

    public string? ReferenciaDocumentoAnterior { get; init; }
}

/// <summary>
/// Item-level counterpart of CompraGovernamentalNFe, reached through
/// ImpostoItemNFe.CompraGovernamental. It holds a rate and an amount for each of the three taxes.
/// </summary>
public sealed class TributoCompraGovernamentalNFe
{
    public decimal? AliquotaIbsUf { get; init; }

    public decimal? ValorTributoIbsUf { get; init; }

    public decimal? AliquotaIbsMunicipal { get; init; }

    public decimal? ValorTributoIbsMunicipal { get; init; }

    public decimal? AliquotaCbs { get; init; }

    public decimal? ValorTributoCbs { get; init; }
}

public sealed class CompraNFe
{
    public string? NumeroEmpenho { get; init; }

    public string? NumeroPedido { get; init; }

    public string? NumeroContrato { get; init; }
}

/// <summary>
/// Recipient party. It shares EnderecoNFe with the issuer, but its DocumentoFiscal rule differs
/// from EmitenteNFe's.
/// </summary>
public sealed class DestinatarioNFe
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? IdEstrangeiro { get; init; }

    public string? RazaoSocial { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? Email { get; init; }

    public EnderecoNFe? Endereco { get; init; }

    /// <summary>
    /// Tries three fields in order and skips Cnpj and Cpf when they are null, empty or whitespace.
    /// For example, Cnpj "  ", Cpf null and IdEstrangeiro "X1" give "X1". IdEstrangeiro is only
    /// replaced when it is null, so a whitespace value there is returned as is, and all three
    /// missing give an empty string.
    /// </summary>
    public string DocumentoFiscal =>
        !string.IsNullOrWhiteSpace(Cnpj)
            ? Cnpj
            : !string.IsNullOrWhiteSpace(Cpf)
                ? Cpf
                : IdEstrangeiro ?? string.Empty;
}

/// <summary>
/// One flat shape for every kind of referenced document; the fields that do not apply to a given
/// reference stay null. These objects reach COM clients as elements of the DocumentosReferenciados
/// array.
/// </summary>
public sealed class DocumentoReferenciadoNFe
{
    public string? Tipo { get; init; }

    public string? ChaveAcesso { get; init; }

    /// <summary>
    /// Numeric like NotaFiscalImportada.CodigoUf, while the other identifiers in this class are
    /// strings.
    /// </summary>
    public int? CodigoUf { get; init; }

    public string? AnoMesEmissao { get; init; }

    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    public string? ModeloEcf { get; init; }

    public string? NumeroEcf { get; init; }

    public string? NumeroCoo { get; init; }
}

public sealed class DuplicataNFe
{
    public string? Numero { get; init; }

    /// <summary>
    /// A date with no time or offset, unlike the DateTimeOffset values on the note and on the
    /// protocol.
    /// </summary>
    public DateOnly? DataVencimento { get; init; }

    public decimal? Valor { get; init; }
}

/// <summary>
/// Issuing party, which carries its own tax registrations and an optional address.
/// </summary>
public sealed class EmitenteNFe
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? InscricaoEstadualSt { get; init; }

    public string? InscricaoMunicipal { get; init; }

    public string? Cnae { get; init; }

    public string? RegimeTributario { get; init; }

    public EnderecoNFe? Endereco { get; init; }

    /// <summary>
    /// Cnpj wins only when it is not blank; otherwise Cpf is returned without a blank check. Cnpj
    /// "" with Cpf " " therefore returns " ", and with Cpf null it returns an empty string. There
    /// is no third fallback, unlike DestinatarioNFe.
    /// </summary>
    public string DocumentoFiscal =>
        !string.IsNullOrWhiteSpace(Cnpj)
            ? Cnpj
            : Cpf ?? string.Empty;
}

/// <summary>
/// Shared by the issuer and the recipient. Codes and postal values are held as strings, so any
/// leading zeros in them are kept.
/// </summary>
public sealed class EnderecoNFe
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
}

/// <summary>
/// Per-item group whose sub-objects stay null when they are absent. IbsUf, IbsMunicipal and Cbs
/// share the TributoReformaDetalheNFe shape, and ValorIbsTotal is stored as read; nothing here sums
/// it from the UF and municipal parts.
/// </summary>
public sealed class IbsCbsItemNFe
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public decimal? BaseCalculo { get; init; }

    public TributoReformaDetalheNFe? IbsUf { get; init; }

    public TributoReformaDetalheNFe? IbsMunicipal { get; init; }

    public decimal? ValorIbsTotal { get; init; }

    public TributoReformaDetalheNFe? Cbs { get; init; }

    public AjusteCompetenciaNFe? AjusteCompetencia { get; init; }

    public TributacaoRegularNFe? TributacaoRegular { get; init; }

    public TributacaoMonofasicaNFe? TributacaoMonofasica { get; init; }

    public EstornoCreditoNFe? EstornoCredito { get; init; }
}

/// <summary>
/// Carries its own Cst and ClassificacaoTributaria, separate from the ones on the enclosing
/// IbsCbsItemNFe, with an effective rate and an amount for each tax.
/// </summary>
public sealed class TributacaoRegularNFe
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public decimal? AliquotaEfetivaIbsUf { get; init; }

    public decimal? ValorTributoIbsUf { get; init; }

    public decimal? AliquotaEfetivaIbsMunicipal { get; init; }

    public decimal? ValorTributoIbsMunicipal { get; init; }

    public decimal? AliquotaEfetivaCbs { get; init; }

    public decimal? ValorTributoCbs { get; init; }
}

/// <summary>
/// Two parallel sets of fields: the plain quantity, rates and amounts, and a second set with the
/// Retido suffix. Deferral values are stored as read and are not derived from the percentages here.
/// </summary>
public sealed class TributacaoMonofasicaNFe
{
    public decimal? QuantidadeBaseCalculo { get; init; }

    public decimal? AliquotaAdRemIbs { get; init; }

    public decimal? AliquotaAdRemCbs { get; init; }

    public decimal? ValorIbs { get; init; }

    public decimal? ValorCbs { get; init; }

    public decimal? PercentualDiferimentoIbs { get; init; }

    public decimal? ValorIbsDiferido { get; init; }

    public decimal? PercentualDiferimentoCbs { get; init; }

    public decimal? ValorCbsDiferido { get; init; }

    public decimal? ValorTotalIbsItem { get; init; }

    public decimal? ValorTotalCbsItem { get; init; }

    public decimal? QuantidadeBaseCalculoRetido { get; init; }

    public decimal? AliquotaAdRemIbsRetido { get; init; }

    public decimal? ValorIbsRetido { get; init; }

    public decimal? AliquotaAdRemCbsRetido { get; init; }

    public decimal? ValorCbsRetido { get; init; }
}

/// <summary>
/// Only two amounts, one for each tax.
/// </summary>
public sealed class EstornoCreditoNFe
{
    public decimal? ValorIbs { get; init; }

    public decimal? ValorCbs { get; init; }
}

public sealed class AjusteCompetenciaNFe
{
    public string? CompetenciaApuracao { get; init; }

    public decimal? ValorIbs { get; init; }

    public decimal? ValorCbs { get; init; }
}

/// <summary>
/// Reused for the IBS UF, IBS municipal and CBS parts of an item. Rates, deferred amounts, refund
/// amounts and the reduction percentage are all stored independently, so nothing here keeps
/// AliquotaEfetiva consistent with Aliquota.
/// </summary>
public sealed class TributoReformaDetalheNFe
{
    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? PercentualDiferimento { get; init; }

    public decimal? ValorDiferido { get; init; }

    public decimal? PercentualDevolucaoTributos { get; init; }

    public decimal? ValorDevolucaoTributos { get; init; }

    public decimal? PercentualReducaoAliquota { get; init; }

    public decimal? AliquotaEfetiva { get; init; }
}

public sealed class ImpostoSeletivoItemNFe
{
    public string? ClassificacaoTributaria { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

/// <summary>
/// Note-level totals, reached through TotaisNFe.IbsCbs and holding their own deferred, monophasic,
/// adjustment and credit-reversal amounts.
/// </summary>
public sealed class IbsCbsTotalNFe
{
    public decimal? BaseCalculo { get; init; }

    public decimal? ValorIbsUf { get; init; }

    public decimal? ValorIbsUfDiferido { get; init; }

    public decimal? ValorIbsMunicipal { get; init; }

    public decimal? ValorIbsMunicipalDiferido { get; init; }

    public decimal? ValorIbsTotal { get; init; }

    public decimal? ValorCbs { get; init; }

    public decimal? ValorCbsDiferido { get; init; }

    public decimal? ValorImpostoSeletivo { get; init; }

    public decimal? ValorIbsMonofasico { get; init; }

    public decimal? ValorCbsMonofasico { get; init; }

    public decimal? ValorAjusteIbs { get; init; }

    public decimal? ValorAjusteCbs { get; init; }

    public decimal? ValorEstornoCreditoIbs { get; init; }

    public decimal? ValorEstornoCreditoCbs { get; init; }
}

/// <summary>
/// Groups every tax object of one item; any tax the item lacks stays null.
/// </summary>
public sealed class ImpostoItemNFe
{
    public decimal? ValorAproximadoTributos { get; init; }

    public IcmsNFe? Icms { get; init; }

    public IpiNFe? Ipi { get; init; }

    public PisNFe? Pis { get; init; }

    public CofinsNFe? Cofins { get; init; }

    public IbsCbsItemNFe? IbsCbs { get; init; }

    public ImpostoSeletivoItemNFe? ImpostoSeletivo { get; init; }

    public TributoCompraGovernamentalNFe? CompraGovernamental { get; init; }
}

/// <summary>
/// Cst and Csosn are separate fields, and nothing here requires that only one of them is set.
/// </summary>
public sealed class IcmsNFe
{
    public string? Variante { get; init; }

    public string? Origem { get; init; }

    public string? Cst { get; init; }

    public string? Csosn { get; init; }

    public string? ModalidadeBaseCalculo { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? BaseCalculoSt { get; init; }

    public decimal? AliquotaSt { get; init; }

    public decimal? ValorSt { get; init; }

    public decimal? PercentualCreditoSimplesNacional { get; init; }

    public decimal? ValorCreditoSimplesNacional { get; init; }

    public decimal? ValorFcp { get; init; }

    public decimal? ValorIcmsDesonerado { get; init; }
}

/// <summary>
/// IpiNFe, PisNFe and CofinsNFe share the same four-field shape of code, base, rate and amount.
/// </summary>
public sealed class IpiNFe
{
    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class PisNFe
{
    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class CofinsNFe
{
    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }
}

/// <summary>
/// Each item keeps both commercial and taxable quantities and unit values side by side, without any
/// conversion between them.
/// </summary>
public sealed class ItemNFe
{
    /// <summary>
    /// Not nullable, so an item built without it reads as 0.
    /// </summary>
    public int NumeroItem { get; init; }

    public string? CodigoProduto { get; init; }

    public string? CodigoBarras { get; init; }

    public string? Descricao { get; init; }

    public string? Ncm { get; init; }

    public string? Cest { get; init; }

    public string? Cfop { get; init; }

    public string? UnidadeComercial { get; init; }

    public decimal? QuantidadeComercial { get; init; }

    public decimal? ValorUnitarioComercial { get; init; }

    public decimal? ValorTotalProduto { get; init; }

    public string? CodigoBarrasTributavel { get; init; }

    public string? UnidadeTributavel { get; init; }

    public decimal? QuantidadeTributavel { get; init; }

    public decimal? ValorUnitarioTributavel { get; init; }

    public decimal? ValorFrete { get; init; }

    public decimal? ValorSeguro { get; init; }

    public decimal? ValorDesconto { get; init; }

    public decimal? ValorOutrasDespesas { get; init; }

    /// <summary>
    /// Not nullable, so false is the value both when the flag is false and when it was never set.
    /// </summary>
    public bool CompoeValorTotalNota { get; init; }

    public decimal? ValorItem { get; init; }

    public string? NumeroPedidoCompra { get; init; }

    public string? NumeroItemPedidoCompra { get; init; }

    public string? InformacoesAdicionais { get; init; }

    public ImpostoItemNFe? Impostos { get; init; }

    /// <summary>
    /// Per-item reference made of an access key and an item number. It is distinct from the
    /// note-level DocumentosReferenciados list.
    /// </summary>
    public ItemReferenciadoNFe? DocumentoReferenciado { get; init; }
}

public sealed class ItemReferenciadoNFe
{
    public string? ChaveAcesso { get; init; }

    public int? NumeroItem { get; init; }
}

/// <summary>
/// Root of the model. NotaFiscalImportadaCom wraps exactly one instance of it.
/// </summary>
public sealed class NotaFiscalImportada
{
    public string? VersaoLayout { get; init; }

    /// <summary>
    /// Defaults to an empty string, so the property is never null unless an initializer sets it to
    /// null; it is the one header string declared non-nullable.
    /// </summary>
    public string ChaveAcesso { get; init; } = string.Empty;

    public int? CodigoUf { get; init; }

    public string? NaturezaOperacao { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    /// <summary>
    /// Keeps the offset; the COM wrapper passes on only the DateTime part.
    /// </summary>
    public DateTimeOffset? DataEmissao { get; init; }

    public DateTimeOffset? DataSaidaEntrada { get; init; }

    public string? TipoOperacao { get; init; }

    public string? CodigoMunicipioFatoGerador { get; init; }

    public string? TipoAmbiente { get; init; }

    public string? FinalidadeEmissao { get; init; }

    public string? TipoNotaDebito { get; init; }

    public string? TipoNotaCredito { get; init; }

    public string? CodigoMunicipioFatoGeradorIbs { get; init; }

    public string? IndicadorConsumidorFinal { get; init; }

    public string? IndicadorPresenca { get; init; }

    /// <summary>
    /// Defaults to the shared empty array, so a note with no references yields zero elements rather
    /// than null; Itens, Duplicatas and Pagamentos follow the same rule.
    /// </summary>
    public IReadOnlyList<DocumentoReferenciadoNFe> DocumentosReferenciados { get; init; } =
        Array.Empty<DocumentoReferenciadoNFe>();

    public CompraGovernamentalNFe? CompraGovernamental { get; init; }

    public CompraNFe? Compra { get; init; }

    public EmitenteNFe? Emitente { get; init; }

    public DestinatarioNFe? Destinatario { get; init; }

    public IReadOnlyList<ItemNFe> Itens { get; init; } = Array.Empty<ItemNFe>();

    public TotaisNFe? Totais { get; init; }

    public TransporteNFe? Transporte { get; init; }

    public IReadOnlyList<DuplicataNFe> Duplicatas { get; init; } = Array.Empty<DuplicataNFe>();

    public IReadOnlyList<PagamentoNFe> Pagamentos { get; init; } = Array.Empty<PagamentoNFe>();

    public string? InformacoesComplementares { get; init; }

    public string? InformacoesFisco { get; init; }

    public ProtocoloAutorizacaoNFe? Protocolo { get; init; }

    /// <summary>
    /// Stored alongside the parsed values and exposed as is through the COM wrapper.
    /// </summary>
    public string? XmlOriginal { get; init; }
}

/// <summary>
/// One payment entry; the card fields stay null when they are not present.
/// </summary>
public sealed class PagamentoNFe
{
    public string? IndicadorPagamento { get; init; }

    public string? FormaPagamento { get; init; }

    public decimal? Valor { get; init; }

    public string? BandeiraCartao { get; init; }

    public string? AutorizacaoCartao { get; init; }
}

public sealed class ProtocoloAutorizacaoNFe
{
    public string? Ambiente { get; init; }

    /// <summary>
    /// Held apart from NotaFiscalImportada.ChaveAcesso; nothing here checks that the two match.
    /// </summary>
    public string? ChaveAcesso { get; init; }

    public DateTimeOffset? DataRecebimento { get; init; }

    public string? NumeroProtocolo { get; init; }

    public string? StatusCodigo { get; init; }

    public string? StatusMotivo { get; init; }
}

/// <summary>
/// Note-level totals stored as read; none of them is recomputed from the items here.
/// </summary>
public sealed class TotaisNFe
{
    public decimal? BaseCalculoIcms { get; init; }

    public decimal? ValorIcms { get; init; }

    public decimal? ValorIcmsDesonerado { get; init; }

    public decimal? ValorFcp { get; init; }

    public decimal? BaseCalculoIcmsSt { get; init; }

    public decimal? ValorIcmsSt { get; init; }

    public decimal? ValorFcpSt { get; init; }

    public decimal? ValorProdutos { get; init; }

    public decimal? ValorFrete { get; init; }

    public decimal? ValorSeguro { get; init; }

    public decimal? ValorDesconto { get; init; }

    public decimal? ValorImportacao { get; init; }

    public decimal? ValorIpi { get; init; }

    public decimal? ValorPis { get; init; }

    public decimal? ValorCofins { get; init; }

    public decimal? ValorOutrasDespesas { get; init; }

    public decimal? ValorTotalNota { get; init; }

    public decimal? ValorAproximadoTributos { get; init; }

    public IbsCbsTotalNFe? IbsCbs { get; init; }
}

/// <summary>
/// The carrier's address, municipality and UF are flattened into separate strings rather than held
/// in an EnderecoNFe, and Volumes defaults to an empty array.
/// </summary>
public sealed class TransporteNFe
{
    public string? ModalidadeFrete { get; init; }

    public string? TransportadoraCnpj { get; init; }

    public string? TransportadoraCpf { get; init; }

    public string? TransportadoraNome { get; init; }

    public string? TransportadoraInscricaoEstadual { get; init; }

    public string? TransportadoraEndereco { get; init; }

    public string? TransportadoraMunicipio { get; init; }

    public string? TransportadoraUf { get; init; }

    public string? PlacaVeiculo { get; init; }

    public string? UfVeiculo { get; init; }

    public IReadOnlyList<VolumeTransporteNFe> Volumes { get; init; } = Array.Empty<VolumeTransporteNFe>();
}

public sealed class VolumeTransporteNFe
{
    /// <summary>
    /// Nullable int, while the weights are decimals.
    /// </summary>
    public int? Quantidade { get; init; }

    public string? Especie { get; init; }

    public string? Marca { get; init; }

    public string? Numeracao { get; init; }

    public decimal? PesoLiquido { get; init; }

    public decimal? PesoBruto { get; init; }
}
