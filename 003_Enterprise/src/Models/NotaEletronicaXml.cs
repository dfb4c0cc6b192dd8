/*
 * Exit-note XML keyed by the note's own NumeroOrdem, which is also the foreign key, so each note
 * has at most one XML row.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

public class NotaEletronicaXml
{
    [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
    public int NumeroOrdem { get; set; }
    public string ArquivoXml { get; set; }
    [ForeignKey(nameof(NumeroOrdem))]
    public NotaFiscalSaida NotaFiscalSaida { get; set; }
}
