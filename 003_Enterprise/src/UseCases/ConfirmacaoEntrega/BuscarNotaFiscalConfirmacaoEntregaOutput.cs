/*
 * Carries the result of an invoice lookup for delivery confirmation: header data in single fields
 * such as Endereco and Cliente, plus a list of line items.
 */
using System;
using System.Collections.Generic;

namespace Enterprise.UseCases.ConfirmacaoEntrega;

public record BuscarNotaFiscalConfirmacaoEntregaOutput
{
    public int NumeroOrdem { get; set; }
    public int? OidDocDeOrigem { get; set; }
    public string? Numero { get; set; }
    public string? Serie { get; set; }
    public string? Cliente { get; set; }
    public string? CpfCnpjCliente { get; set; }
    public decimal ValorNf { get; set; }
    public DateTime DataEmissao { get; set; }
    public string? Endereco { get; set; }
    public string? Transportadora { get; set; }
    public string? CodigoTransportadora { get; set; }
    public int QtdProdutos { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new instance never has a null Itens unless it is set to null.
    /// </summary>
    public List<BuscarNotaFiscalConfirmacaoEntregaItemOutput> Itens { get; set; } = new();
}
