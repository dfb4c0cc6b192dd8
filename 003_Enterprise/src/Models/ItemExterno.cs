using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

// Mesmo objeto de ITEM (mesmo Oid), com o conteúdo do arquivo anexado.
[Table("ITEMEXTERNO")]
public class ItemExterno : Item
{
    public byte[] Dado { get; set; }
    public string DadoTexto { get; set; }
}
