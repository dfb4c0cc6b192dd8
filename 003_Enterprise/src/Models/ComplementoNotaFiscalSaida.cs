/*
 * Maps COMPLEMENTONFSAIDA, keyed by NUMORD, which the caller assigns. The same NUMORD is the
 * required foreign key to NotaFiscalSaida, so each outbound note has at most one complement, and
 * that note must exist.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("COMPLEMENTONFSAIDA")]
public class ComplementoNotaFiscalSaida
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None), Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    public string ChaveDeAcessoNFe { get; set; }
    [Column("FINNFE")]
    public FinalidadeNFe? FinalidadeNFe { get; set; }
    public FlagCriacaoNotaFiscal FlagCriacao { get; set; }
    public string SituacaoNFe { get; set; }
    [ForeignKey(nameof(NumeroOrdem))]
    public NotaFiscalSaida NotaFiscalSaida { get; set; }
}
