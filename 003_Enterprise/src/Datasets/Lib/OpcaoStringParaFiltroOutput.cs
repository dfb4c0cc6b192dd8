/*
 * Holds a string Codigo and a string Descricao; being a record, equality compares both string
 * values.
 */
namespace Enterprise.Datasets.Lib
{
    public record OpcaoStringParaFiltroOutput
    {
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }
}
