/*
 * One optional return message: code, text and suggested correction.
 */
namespace Enterprise.Utilitarios.NFSeImporter.Contracts;

public sealed class MensagemRetornoNFSe
{
    public string? Codigo { get; init; }
    public string? Mensagem { get; init; }
    public string? Correcao { get; init; }
}
