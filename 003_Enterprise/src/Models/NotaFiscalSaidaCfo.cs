/*
 * Per-CFOP breakdown of an exit note, keyed by number, series, client and CFOP together, with the
 * operation nature and the ICMS-exempt amount.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(NumeroNota), nameof(Serie), nameof(CodigoCliente), nameof(CodigoFiscalOperacao))]
public class NotaFiscalSaidaCfo
{
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public int CodigoCliente { get; set; }
    public string CodigoFiscalOperacao { get; set; }
    public int CodigoNaturezaOperacao { get; set; }
    public decimal ValorIsentoIcms { get; set; }
}
