/*
 * Person kind; INDETERMINADO is 0, the value an unset field holds.
 */
namespace Enterprise.Validacoes;

public enum TipoPessoa
{
    INDETERMINADO,
    FISICA,
    JURIDICA
}
