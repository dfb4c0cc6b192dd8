using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Enterprise.Models;

/// <summary>One row of the operation log (LOGOPERCAD), written by GravarLogOperacao.</summary>
[Table("LOGOPERCAD")]
public class RegistroLogOperacao
{
    [Key]
    public int Id { get; set; }
    public DateTime DataHora { get; set; }
    /// <summary>The Operacao's name (INCLUSAO, ALTERACAO, ATUALIZACAO, EXCLUSAO).</summary>
    [MaxLength(20)]
    public string Tipo { get; set; }
    public string Historico { get; set; }
    public string HistoricoAlteracao { get; set; }
    [MaxLength(10)]
    public string Filial { get; set; }
    [MaxLength(100)]
    public string Opcao { get; set; }
    [MaxLength(100)]
    public string Arquivo { get; set; }
    [MaxLength(50)]
    public string Sistema { get; set; }
    public int UsuarioOid { get; set; }
}
