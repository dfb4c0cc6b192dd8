/*
 * Defines an immutable, init-only object graph for one imported transport document. The root class
 * holds header strings, dates and amounts, and it links nested classes for the issuer,
 * participants, taxes, cargo, transported documents, installments and authorization protocol. No
 * type here parses or validates anything: whatever builds the graph sets each value once through
 * an object initializer, and later code only reads it. Almost every property is nullable, so a
 * missing source element stays null rather than turning into zero or empty text. The access key
 * and the collections default to empty values, so readers need no null checks for them.
 */
namespace Enterprise.Utilitarios.CTeImporter.Contracts;

/// <summary>
/// Sealed and declaring no constructor, so instances come from the implicit parameterless
/// constructor plus an object initializer.
/// </summary>
public sealed class ConhecimentoTransporteImportado
{
    public string? VersaoLayout { get; init; }

    public int? CodigoUf { get; init; }

    public string? CodigoCt { get; init; }

    /// <summary>
    /// Non-nullable and defaulted to an empty string, so reading it never yields null even when the
    /// builder never set it.
    /// </summary>
    public string ChaveAcesso { get; init; } = string.Empty;

    public string? Cfop { get; init; }

    public string? NaturezaOperacao { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    /// <summary>
    /// DateTimeOffset keeps the source offset together with the instant, unlike the DateOnly due
    /// dates on installments.
    /// </summary>
    public DateTimeOffset? DataEmissao { get; init; }

    public string? TipoCte { get; init; }

    public string? Modal { get; init; }

    public string? TipoServico { get; init; }

    public string? CodigoMunicipioInicio { get; init; }

    public string? MunicipioInicio { get; init; }

    public string? UfInicio { get; init; }

    public string? CodigoMunicipioFim { get; init; }

    public string? MunicipioFim { get; init; }

    public string? UfFim { get; init; }

    public string? IndicadorRetira { get; init; }

    public CompraGovernamentalCTe? CompraGovernamental { get; init; }

    public EmitenteCTe? Emitente { get; init; }

    public ParticipanteCTe? Remetente { get; init; }

    public ParticipanteCTe? Destinatario { get; init; }

    public ParticipanteCTe? Expedidor { get; init; }

    public ParticipanteCTe? Recebedor { get; init; }

    public ValoresPrestacaoCTe? Valores { get; init; }

    public IcmsCTe? Icms { get; init; }

    public IbsCbsCTe? IbsCbs { get; init; }

    public decimal? ValorTotalDfe { get; init; }

    public CargaCTe? Carga { get; init; }

    public ModalRodoviarioCTe? ModalRodoviario { get; init; }

    /// <summary>
    /// Defaults to a shared empty array, so enumerating works without a null check; an initializer
    /// that explicitly assigns null would still override this default.
    /// </summary>
    public IReadOnlyList<DocumentoTransportadoCTe> DocumentosTransportados { get; init; } = Array.Empty<DocumentoTransportadoCTe>();

    /// <summary>
    /// Same empty-array default as DocumentosTransportados, so an absent installment list reads as
    /// zero items.
    /// </summary>
    public IReadOnlyList<DuplicataCTe> Duplicatas { get; init; } = Array.Empty<DuplicataCTe>();

    public ProtocoloAutorizacaoCTe? Protocolo { get; init; }

    /// <summary>
    /// Kept apart from the parsed fields, and nothing in this type ties the two together, so it may
    /// be null while other properties are filled.
    /// </summary>
    public string? XmlOriginal { get; init; }
}

public sealed class DocumentoTransportadoCTe
{
    public string? Tipo { get; init; }

    public string? ChaveAcesso { get; init; }

    public string? NumeroRomaneio { get; init; }

    public string? NumeroPedido { get; init; }

    public string? Modelo { get; init; }

    public string? Serie { get; init; }

    public string? Numero { get; init; }

    public DateTimeOffset? DataEmissao { get; init; }

    public decimal? BaseCalculoIcms { get; init; }

    public decimal? ValorIcms { get; init; }

    public decimal? BaseCalculoIcmsSt { get; init; }

    public decimal? ValorIcmsSt { get; init; }

    public decimal? ValorProdutos { get; init; }

    public decimal? ValorTotalNota { get; init; }

    public string? Cfop { get; init; }

    public decimal? PesoBruto { get; init; }
}

public sealed class DuplicataCTe
{
    public string? Numero { get; init; }

    /// <summary>
    /// DateOnly carries no time of day or offset, so comparisons with the DateTimeOffset dates
    /// elsewhere in the graph need an explicit conversion.
    /// </summary>
    public DateOnly? DataVencimento { get; init; }

    public decimal? Valor { get; init; }
}

public sealed class EmitenteCTe
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    /// <summary>
    /// Computed on each read. Cnpj wins when it has any non-whitespace character; otherwise Cpf is
    /// returned, or "" when Cpf is null. For example, Cnpj "  " with Cpf null gives "", and Cnpj
    /// null with Cpf "123" gives "123".
    /// </summary>
    public string DocumentoFiscal => string.IsNullOrWhiteSpace(Cnpj) ? Cpf ?? string.Empty : Cnpj;

    public string? InscricaoEstadual { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public string? Telefone { get; init; }

    public string? RegimeTributario { get; init; }

    public EnderecoCTe? Endereco { get; init; }
}

public sealed class EnderecoCTe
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

public sealed class IbsCbsCTe
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public string? IndicadorDoacao { get; init; }

    public decimal? BaseCalculo { get; init; }

    public TributoReformaDetalheCTe? IbsUf { get; init; }

    public TributoReformaDetalheCTe? IbsMunicipal { get; init; }

    /// <summary>
    /// Stored as given; nothing here sums IbsUf and IbsMunicipal into this total, so it may
    /// disagree with them.
    /// </summary>
    public decimal? ValorIbsTotal { get; init; }

    public TributoReformaDetalheCTe? Cbs { get; init; }

    public TributacaoRegularCTe? TributacaoRegular { get; init; }

    public EstornoCreditoCTe? EstornoCredito { get; init; }

    public TributoCompraGovernamentalCTe? CompraGovernamental { get; init; }
}

public sealed class TributoReformaDetalheCTe
{
    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? PercentualDiferimento { get; init; }

    public decimal? ValorDiferido { get; init; }

    public decimal? ValorDevolucaoTributos { get; init; }

    public decimal? PercentualReducaoAliquota { get; init; }

    public decimal? AliquotaEfetiva { get; init; }
}

public sealed class TributacaoRegularCTe
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public decimal? AliquotaEfetivaIbsUf { get; init; }

    public decimal? AliquotaEfetivaIbsMunicipal { get; init; }

    public decimal? AliquotaEfetivaCbs { get; init; }
}

public sealed class EstornoCreditoCTe
{
    public decimal? ValorIbs { get; init; }

    public decimal? ValorCbs { get; init; }
}

public sealed class IcmsCTe
{
    public string? Variante { get; init; }

    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? PercentualReducaoBaseCalculo { get; init; }

    public decimal? ValorCredito { get; init; }

    public decimal? BaseCalculoSt { get; init; }

    public decimal? AliquotaSt { get; init; }

    public decimal? ValorSt { get; init; }
}

public sealed class ModalRodoviarioCTe
{
    public string? Rntrc { get; init; }
}

public sealed class ParticipanteCTe
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    /// <summary>
    /// Same selection rule as the issuer's DocumentoFiscal: a whitespace-only Cnpj counts as
    /// absent, and a whitespace Cpf is returned unchanged rather than replaced by "".
    /// </summary>
    public string DocumentoFiscal => string.IsNullOrWhiteSpace(Cnpj) ? Cpf ?? string.Empty : Cnpj;

    public string? InscricaoEstadual { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public string? Telefone { get; init; }

    public string? Email { get; init; }

    public EnderecoCTe? Endereco { get; init; }
}

public sealed class ProtocoloAutorizacaoCTe
{
    public string? Ambiente { get; init; }

    public string? ChaveAcesso { get; init; }

    public DateTimeOffset? DataRecebimento { get; init; }

    public string? NumeroProtocolo { get; init; }

    public string? StatusCodigo { get; init; }

    public string? StatusMotivo { get; init; }
}

public sealed class ValoresPrestacaoCTe
{
    public decimal? ValorTotalPrestacao { get; init; }

    public decimal? ValorReceber { get; init; }

    /// <summary>
    /// Empty by default like the root lists; this type does not check that the components add up to
    /// ValorTotalPrestacao or ValorReceber.
    /// </summary>
    public IReadOnlyList<ComponenteValorCTe> Componentes { get; init; } = Array.Empty<ComponenteValorCTe>();
}

public sealed class ComponenteValorCTe
{
    public string? Nome { get; init; }

    public decimal? Valor { get; init; }
}
