/*
 * Maps COMPLEMENTONFENTRA, one row per entry note under NUMORD. The database does not generate
 * NUMORD, so the writer must assign it. FinalidadeNFe is the only nullable value, and flags and
 * amounts left unset stay zero.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

[Table("COMPLEMENTONFENTRA")]
public class ComplementoNotaFiscalEntrada
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None), Column("NUMORD")]
    public int NumeroOrdem { get; set; }
    public string ChaveDeAcessoNFe { get; set; }
    [Column("FINNFE")]
    public FinalidadeNFe? FinalidadeNFe { get; set; }
    public FlagCriacaoNotaFiscal FlagCriacao { get; set; }
    public int FlagPisCofins { get; set; }
    public int FlagEmissao { get; set; }
    [Column("VALSERVICO")]
    public decimal ValorServico { get; set; }
    public decimal ValorFornecido { get; set; }
}
