/*
 * Holds an invoice's fields in finer pieces than the public output record, for example the
 * delivery address split into street, number, district and complement.
 */
using System;

namespace Enterprise.UseCases.ConfirmacaoEntrega;

internal record NotaFiscalConfirmacaoEntregaCandidata
{
    public bool AguardandoEntrega { get; set; }
    public int NumeroOrdem { get; set; }
    /// <summary>
    /// Two nullable origin-document ids are kept apart here, where the output record has a single
    /// OidDocDeOrigem.
    /// </summary>
    public int? OidDocDeOrigemVenda { get; set; }
    public int? OidDocDeOrigemNota { get; set; }
    public string? NumeroNota { get; set; }
    public string? Serie { get; set; }
    public string? NomeCliente { get; set; }
    public string? IdentificadorCliente { get; set; }
    public string? RazaoSocialComplemento { get; set; }
    public string? CgcComplemento { get; set; }
    public decimal ValorContabil { get; set; }
    public DateTime DataEmissao { get; set; }
    public string? RuaEntrega { get; set; }
    public string? NumeroEntrega { get; set; }
    public string? BairroEntrega { get; set; }
    public string? EnderecoEntregaComplemento { get; set; }
    /// <summary>
    /// The carrier has its own flag alongside its name and code, both of which stay nullable.
    /// </summary>
    public bool PossuiTransportadora { get; set; }
    public string? NomeTransportadora { get; set; }
    public string? CodigoTransportadora { get; set; }
}
