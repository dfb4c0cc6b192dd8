namespace Enterprise.Web.Contratos;

/// <summary>
/// Partes de uma requisicao que entram na assinatura (metodo, path, query-string e corpo) e os cabecalhos X-Api-*.
/// </summary>
public class RequisicaoAssinada
{
    public string Metodo { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public byte[] Corpo { get; set; } = Array.Empty<byte>();
    public string? KeyId { get; set; }
    public string? Timestamp { get; set; }
    public string? Nonce { get; set; }
    public string? Assinatura { get; set; }
}
