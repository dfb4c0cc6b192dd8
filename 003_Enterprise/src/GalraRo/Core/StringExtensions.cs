namespace GalraRo.Core;

public static class StringExtensions
{
    /// <summary>
    /// CNPJ com máscara 00.000.000/0000-00. Com completarZeros, um número com menos de 14 dígitos
    /// ganha zeros à esquerda; sem ele, um valor que não tem 14 dígitos volta como veio.
    /// </summary>
    public static string FormatarCNPJ(this string cnpj, bool completarZeros = false)
    {
        string digitos = _SomenteDigitos(cnpj);
        if (completarZeros && digitos.Length is > 0 and < 14)
            digitos = digitos.PadLeft(14, '0');

        return digitos.Length == 14 ? Convert.ToUInt64(digitos).ToString(@"00\.000\.000\/0000\-00") : cnpj;
    }

    /// <summary>CPF (11 dígitos) com máscara 000.000.000-00 ou CNPJ (14 dígitos) com a sua; outro valor volta como veio.</summary>
    public static string FormatarCpfOuCnpj(this string cpfCnpj)
    {
        string digitos = _SomenteDigitos(cpfCnpj);
        return digitos.Length == 11 ? Convert.ToUInt64(digitos).ToString(@"000\.000\.000\-00") : cpfCnpj.FormatarCNPJ();
    }

    /// <summary>O número do texto, ou 0 quando o texto não é um número inteiro.</summary>
    public static int ToInt32(this string valor) => int.TryParse(valor, out int numero) ? numero : 0;

    public static int ToInt32(this double valor) => Convert.ToInt32(valor);

    /// <summary>O número do texto, ou 0 quando o texto não é um byte.</summary>
    public static byte ToByte(this string valor) => byte.TryParse(valor, out byte numero) ? numero : (byte)0;

    private static string _SomenteDigitos(string valor) => new((valor ?? string.Empty).Where(char.IsDigit).ToArray());
}
