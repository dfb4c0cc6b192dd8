/*
 * Shape returned for each template inserted by CadastrarModeloMensagem, copied field by field from
 * the saved entity; IDEvento is 0 when the entity holds none.
 */
using System;

namespace Enterprise.UseCases.Mensageria.ModeloMensagem;

public class CadastrarModeloMensagemOutput
{
    public int Id { get; set; }
    public int OidUsuario { get; set; }
    public DateTime DataCriacao { get; set; }
    public DateTime DataAtualizacao { get; set; }
    public string CodigoFilial { get; set; }
    public int IDEvento { get; set; }
    public string Assunto { get; set; }
    public string Texto { get; set; }
    public string TextoWhatsapp { get; set; }
    public bool Ativo { get; set; }
}
