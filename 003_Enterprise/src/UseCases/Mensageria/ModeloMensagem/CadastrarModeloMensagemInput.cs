/*
 * Request data for registering a message template; the nullable fields let validation tell a
 * missing value apart from false or zero.
 */
namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public class CadastrarModeloMensagemInput
{
    public string CodigoFilial { get; set; }
    public int? IDEvento { get; set; }
    public string Assunto { get; set; }
    public string Texto { get; set; }
    public string TextoWhatsapp { get; set; }
    public bool? Ativo { get; set; }
    public bool? ReplicarCadastroDemaisFiliais { get; set; }
}
