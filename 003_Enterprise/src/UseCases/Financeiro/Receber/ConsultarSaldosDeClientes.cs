/*
 * Defines the filter set and result row for a query over customer receivable documents. Each
 * filter is optional, so arrays and nullable dates may be left null, and each boolean switch
 * defaults to false. Each output row carries one document's identity, customer, branch, dates,
 * status, value and TpO.
 */
using Enterprise.DB;
using System;

namespace Enterprise.UseCases.Financeiro.Receber;
public record ConsultarSaldosDeClientesInput
{
    /// <summary>
    /// Branches are filtered by code strings, and each output row returns FilialCodigo alongside
    /// Filial, so rows can be matched back to this filter.
    /// </summary>
    public string[] FilialCodigo { get; set; } //Optional

    public int[] ClienteOid { get; set; } //Optional
     
    public DateTime? DataReferencia { get; set; } //Optional 

    public DateTime? EmissaoInicial { get; set; } //Optional
    public DateTime? EmissaoFinal { get; set; } //Optional 

    public DateTime? VencimentoInicial { get; set; } //Optional
    public DateTime? VencimentoFinal { get; set; } //Optional 

    public int[] TipoDocumentoOid { get; set; } //Optional
    public int[] TipoCobrancaOid { get; set; } //Optional
    public int[] TpOOid { get; set; } //Optional
    public int[] FonteReceitaId { get; set; } //Optional

    public bool MostrarSituacaoAtualDocumento { get; set; } // = false => Precisa de Performance!

    public bool ConsiderarEncargosDescontos { get; set; } // = false => Precisa de Performance!

    public bool ConsiderarDocumentosPrevistosComNota { get; set; } // = false => Precisa de Performance!

    public bool DesconsiderarDocumentosDescontadosEmBordero { get; set; } // = false => Precisa de Performance!

    public bool DesconsiderarDocumentosCancelados { get; set; } // = false => Precisa de Performance!

    public bool MostrarTpODocumentoDeOrigem { get; set; } // = false => Precisa de Performance!
}


public record ConsultarSaldosDeClientesOutput
{
    public int DocumentoOid { get; set; }
    public string Documento { get; set; }
    public string Cliente { get; set; }
    public string Filial { get; set; }
    public string FilialCodigo { get; set; }
    public DateTime Emissao { get; set; }
    /// <summary>
    /// Vencimento and DataSituacao are nullable while Emissao is not, so consumers must handle rows
    /// without a due or status date.
    /// </summary>
    public DateTime? Vencimento { get; set; }
    public string Situacao { get; set; }
    public DateTime? DataSituacao { get; set; }
    public decimal Valor { get; set; }
    public string TpO { get; set; }
    public int ClienteOid { get; set; }
} 
