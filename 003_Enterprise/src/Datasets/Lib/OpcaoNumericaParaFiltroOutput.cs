/*
 * Holds an int Codigo and a string Descricao; being a record, instances compare equal when both
 * values match.
 */
namespace Enterprise.Datasets.Lib
{
    public record OpcaoNumericaParaFiltroOutput
    {
        public int Codigo { get; set; }
        public string Descricao { get; set; }
    }
}
