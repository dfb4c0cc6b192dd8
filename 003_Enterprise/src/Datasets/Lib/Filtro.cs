/*
 * Holds a field name, an operator and a value, and builds a SQL where fragment from a given column
 * name, the operator and the value's string form, joined by spaces.
 */
namespace Enterprise.Datasets.Lib;

internal class Filtro
{
    public string Campo { get; set; }
    public string Operador { get; set; }
    public object Valor { get; set; }

    /// <summary>
    /// Keeps the arguments as given; ToSqlWhere inserts Valor exactly as its string form.
    /// </summary>
    public Filtro(string campo, string operador, object valor)
    {
        Campo = campo;
        Operador = operador;
        Valor = valor;
    }

    /// <summary>
    /// Retorna o where em sql.
    /// Obs: Caso a coluna seja algum campo de data deve ser passado da seguinte maneira: nomeColuna => "'"+nomeColuna+"'"
    /// </summary>
    public string ToSqlWhere(string nomeColuna) => $"{nomeColuna} {Operador} {Valor}";
}
