/*
 * Links a complementary note's order number to an exit order number and an entry order number.
 */
namespace Enterprise.Models;

public class ReferenciaNotaFiscalComplementar
{
    public int NumeroOrdemNFComplementar { get; set; }
    public int NumeroOrdemSaida { get; set; }
    public int NumeroOrdemEntrada { get; set; }
    public int Id { get; set; }
}
