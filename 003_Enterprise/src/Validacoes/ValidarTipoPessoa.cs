/*
 * Classifies a CPF/CNPJ by its length after removing dots, dashes and slashes: 14 characters give
 * JURIDICA, 11 give FISICA, and anything else gives INDETERMINADO.
 */
namespace Enterprise.Validacoes;

public class ValidarTipoPessoa
{
    public TipoPessoa ObterTipoPessoa(string cpfCnpj)
    {
        cpfCnpj = cpfCnpj.Replace(".", "").Replace("-", "").Replace("/", "");
        return cpfCnpj.Length switch
        {
            14 => TipoPessoa.JURIDICA,
            11 => TipoPessoa.FISICA,
            _ => TipoPessoa.INDETERMINADO,
        };
    }
}
