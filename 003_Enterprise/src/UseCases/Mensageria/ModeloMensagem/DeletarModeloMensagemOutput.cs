/*
 * Result of a delete; Excluido is true only after the template has been removed.
 */
namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public class DeletarModeloMensagemOutput
{
    public bool Excluido { get; set; }
}
