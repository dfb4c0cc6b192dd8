/*
 * Instance wrappers over the GalraRo.Core CNPJ and CPF string-formatting extensions.
 */
using GalraRo.Core;

namespace Enterprise.Utils;

public class FormatarCpfCnpj
{
    public string FormatarCNPJ(string cnpj) => cnpj.FormatarCNPJ(true);

    public string FormatarCPF(string cpf) => cpf.FormatarCpfOuCnpj();
}
