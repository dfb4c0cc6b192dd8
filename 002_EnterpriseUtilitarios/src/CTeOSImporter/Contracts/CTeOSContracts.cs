/*
 * Init-only result types for CT-e OS import: regular taxation, credit reversal, ICMS, service
 * info, road modal, protocol, the service taker and the service values. They parallel the CT-e
 * contracts, and every scalar is nullable so that a missing or unparseable tag can be held as
 * null.
 */
namespace Enterprise.Utilitarios.CTeOSImporter.Contracts;

public sealed class TributacaoRegularCTeOS
{
    public string? Cst { get; init; }

    public string? ClassificacaoTributaria { get; init; }

    public decimal? AliquotaEfetivaIbsUf { get; init; }

    public decimal? AliquotaEfetivaIbsMunicipal { get; init; }

    public decimal? AliquotaEfetivaCbs { get; init; }
}

public sealed class EstornoCreditoCTeOS
{
    public decimal? ValorIbs { get; init; }

    public decimal? ValorCbs { get; init; }
}

/// <summary>
/// Compared with the CT-e ICMS result, this type has no ST base, rate or value fields.
/// </summary>
public sealed class IcmsCTeOS
{
    public string? Variante { get; init; }

    public string? Cst { get; init; }

    public decimal? BaseCalculo { get; init; }

    public decimal? Aliquota { get; init; }

    public decimal? Valor { get; init; }

    public decimal? PercentualReducaoBaseCalculo { get; init; }

    public decimal? ValorCredito { get; init; }
}

public sealed class InfoServicoCTeOS
{
    public string? DescricaoServico { get; init; }

    public decimal? Quantidade { get; init; }
}

/// <summary>
/// Unlike the CT-e road modal, which holds only an RNTRC, this type carries vehicle and charter
/// data.
/// </summary>
public sealed class ModalRodoviarioCTeOS
{
    public string? Taf { get; init; }

    public string? NumeroRegistroEstadual { get; init; }

    public string? PlacaVeiculo { get; init; }

    public string? RenavamVeiculo { get; init; }

    public string? UfVeiculo { get; init; }

    public string? TipoFretamento { get; init; }
}

public sealed class ProtocoloAutorizacaoCTeOS
{
    public string? Ambiente { get; init; }

    public string? ChaveAcesso { get; init; }

    public DateTimeOffset? DataRecebimento { get; init; }

    public string? NumeroProtocolo { get; init; }

    public string? StatusCodigo { get; init; }

    public string? StatusMotivo { get; init; }
}

/// <summary>
/// Has the same party fields as the CT-e participants, including Email, with an address of the CT-e
/// OS type.
/// </summary>
public sealed class TomadorCTeOS
{
    public string? Cnpj { get; init; }

    public string? Cpf { get; init; }

    public string? InscricaoEstadual { get; init; }

    public string? RazaoSocial { get; init; }

    public string? NomeFantasia { get; init; }

    public string? Telefone { get; init; }

    public string? Email { get; init; }

    public EnderecoCTeOS? Endereco { get; init; }
}

public sealed class ValoresPrestacaoCTeOS
{
    public decimal? ValorTotalPrestacao { get; init; }

    public decimal? ValorReceber { get; init; }

    /// <summary>
    /// Defaults to an empty array, so Componentes is non-null unless a caller sets it to null.
    /// </summary>
    public IReadOnlyList<ComponenteValorCTeOS> Componentes { get; init; } = Array.Empty<ComponenteValorCTeOS>();
}

public sealed class ComponenteValorCTeOS
{
    public string? Nome { get; init; }

    public decimal? Valor { get; init; }
}
