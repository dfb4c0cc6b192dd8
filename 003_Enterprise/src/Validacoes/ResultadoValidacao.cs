/*
 * Validation outcome: a validity flag and an optional message.
 */
namespace Enterprise.Validacoes;

public class ResultadoValidacao<T>
{
    public bool DadosValidos { get; set; }
    public string? Mensagem { get; set; }
}
