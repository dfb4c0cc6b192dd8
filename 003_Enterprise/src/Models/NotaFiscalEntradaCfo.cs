/*
 * Per-CFOP breakdown of an entry note, keyed by note number, series, supplier and CFOP together,
 * with the operation nature and the ICMS exempt and other amounts.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models;

[PrimaryKey(nameof(NumeroNota), nameof(Serie), nameof(OidFornecedor), nameof(CodigoFiscalOperacao))]
public class NotaFiscalEntradaCfo
{
    public string NumeroNota { get; set; }
    public string Serie { get; set; }
    public int OidFornecedor { get; set; }
    public string CodigoFiscalOperacao { get; set; }
    public int CodigoNaturezaOperacao { get; set; }
    public decimal ValorIsentoIcms { get; set; }
    public decimal ValorOutrosIcms { get; set; }
}
