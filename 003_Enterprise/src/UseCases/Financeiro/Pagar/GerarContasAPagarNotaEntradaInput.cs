namespace Enterprise.UseCases.Financeiro.Pagar;

/// <summary>
/// GerarContasAPagarNotaEntrada 
/// </summary>
public record GerarContasAPagarNotaEntradaInput
{
    /// <summary>
    /// NumeroOrdemNotaFiscal
    /// </summary>
    public int NumeroOrdemNotaFiscal { get; set; }

    /// <summary>
    /// TipoDocumentoOid
    /// </summary>
    public int TipoDocumentoOid { get; set; }

    /// <summary>
    /// SituacaoPrevisao
    /// </summary>
    public int SituacaoPrevisao { get; set; }

    /// <summary>
    /// LocalPortadorOid
    /// </summary>
    public int LocalPortadorOid { get; set; }

    /// <summary>
    /// ContasAPagar
    /// </summary>
    public List<ContaAPagarGerarInput> ContasAPagar { get; set; }

    /// <summary>
    /// Encargos
    /// </summary>
    public List<EncargoGerarInput>? Encargos { get; set; }

    /// <summary>
    /// Descontos
    /// </summary>
    public List<DescontoGerarInput>? Descontos { get; set; }
}

/// <summary>
/// ContaAPagarGerarInput 
/// </summary>
public record ContaAPagarGerarInput
{
    /// <summary>
    /// TipoParcelaOid
    /// </summary>
    public int TipoParcelaOid { get; set; }

    /// <summary>
    /// Numero
    /// </summary>
    public string Numero { get; set; }

    /// <summary>
    /// Vencimento
    /// </summary>
    public DateTime Vencimento { get; set; }

    /// <summary>
    /// Valor
    /// </summary>
    public decimal Valor { get; set; }

    /// <summary>
    /// DataCartorio
    /// </summary>
    public DateTime? DataCartorio { get; set; }

    /// <summary>
    /// CodigoBarra
    /// </summary>
    public string? CodigoBarra { get; set; }
}

/// <summary>
/// EncargoGerarInput 
/// </summary>
public record EncargoGerarInput
{
    /// <summary>
    /// TipoEncargoOid
    /// </summary>
    public int TipoEncargoOid { get; set; }

    /// <summary>
    /// Valor
    /// </summary>
    public decimal Valor { get; set; }
}

/// <summary>
/// DescontoGerarInput 
/// </summary>
public record DescontoGerarInput
{
    /// <summary>
    /// TipoDescontoOid
    /// </summary>
    public int TipoDescontoOid { get; set; }

    /// <summary>
    /// Valor
    /// </summary>
    public decimal Valor { get; set; }

    /// <summary>
    /// Dias
    /// </summary>
    public int? Dias { get; set; }
}
