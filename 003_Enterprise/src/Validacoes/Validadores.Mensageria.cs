using System.Net.Mail;
using System.Text.RegularExpressions;

namespace Enterprise.Validacoes;

/// <summary>E-mail and WhatsApp numbers of the messaging (EnfileirarMensagens).</summary>
public static partial class Validadores
{
    private const string _DDI_BRASIL = "55";

    public static bool ValidarEmail(string email) =>
        !string.IsNullOrWhiteSpace(email) && MailAddress.TryCreate(email.Trim(), out var endereco) && endereco.Address == email.Trim()
        && Regex.IsMatch(endereco.Host, @"^[^.\s]+(\.[^.\s]+)+$");

    /// <summary>The number starts with "+" or "00", so its country code is written in it.</summary>
    public static bool TelefonePossuiPrefixoInternacionalExplicito(string telefone)
    {
        var texto = (telefone ?? string.Empty).Trim();
        return texto.StartsWith('+') || texto.StartsWith("00");
    }

    /// <summary>A number with an explicit international prefix, as sent: its digits, without "+" or "00".</summary>
    public static string FormatarTelefoneWhatsappParaEnvio(string telefone)
    {
        var digitos = _Digitos(telefone);
        return (telefone ?? string.Empty).Trim().StartsWith("00") ? digitos[2..] : digitos;
    }

    /// <summary>
    /// A Brazilian number as sent: its digits without the trunk prefix 0, with the country code 55 in
    /// front of area code and number (10 or 11 digits).
    /// </summary>
    public static string NormalizarTelefoneWhatsapp(string telefone)
    {
        var digitos = _Digitos(telefone).TrimStart('0');
        return digitos.Length is 10 or 11 ? _DDI_BRASIL + digitos : digitos;
    }

    /// <summary>
    /// Valid when the number has an explicit international prefix and 8 to 15 digits after it, or is
    /// Brazilian: area code and number (10 or 11 digits, a leading 0 ignored), with or without 55.
    /// </summary>
    public static bool ValidarTelefoneWhatsappParaEnvio(string telefone)
    {
        if (string.IsNullOrWhiteSpace(telefone) || !Regex.IsMatch(telefone.Trim(), @"^\+?[\d\s().-]+$"))
            return false;

        if (TelefonePossuiPrefixoInternacionalExplicito(telefone))
            return FormatarTelefoneWhatsappParaEnvio(telefone).Length is >= 8 and <= 15;

        var numero = NormalizarTelefoneWhatsapp(telefone);
        return numero.Length is 12 or 13 && numero.StartsWith(_DDI_BRASIL) && numero[2] != '0';
    }

    private static string _Digitos(string telefone) => new((telefone ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
}
