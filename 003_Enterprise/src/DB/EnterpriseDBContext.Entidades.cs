/*
 * Lists the attribute-mapped entities as public DbSet properties of the context, so EF Core adds
 * each type to the model and fills in every property when the context is constructed. Callers then
 * query, add and remove rows through these names. Entities reached only through a navigation, such
 * as DadoAdicional from Aditivo or DiaDiferente from Calendario, join the model by EF convention
 * without a set here. For a type with no [Table] attribute, the default table name is the property
 * name, so renaming a property changes the table EF expects.
 */
using Microsoft.EntityFrameworkCore;

namespace Enterprise.DB;

/// <summary>
/// DbSets of the entities that have no IEntityTypeConfiguration (mapped by data annotations in
/// Enterprise.Models), under the names the callers use.
/// </summary>
public partial class EnterpriseDBContext
{
    /// <summary>
    /// Aplicativo carries no [Table], so its default table is Aplicativos, while a type such as
    /// Aditivo keeps the name ADITIVO from its attribute whatever its property is called.
    /// </summary>
    public DbSet<Models.Aplicativo> Aplicativos { get; set; }
    public DbSet<Models.Usuario> Usuarios { get; set; }
    public DbSet<Models.Anexo> Anexos { get; set; }
    public DbSet<Models.Item> Itens { get; set; }
    public DbSet<Models.ItemExterno> ItensExternos { get; set; }
    public DbSet<Models.Aditivo> Aditivos { get; set; }
    public DbSet<Models.Calendario> Calendarios { get; set; }
    public DbSet<Models.Cidade> Cidades { get; set; }
    public DbSet<Models.ClassificacaoTributaria> ClassificacoesTributarias { get; set; }
    public DbSet<Models.SituacaoTributaria> SituacoesTributarias { get; set; }
    public DbSet<Models.Comunicacao> Comunicacoes { get; set; }
    public DbSet<Models.ContaAReceber> ContasAReceber { get; set; }
    public DbSet<Models.ControleMensageria> ControleMensageria { get; set; }
    public DbSet<Models.ControleMensageriaHistorico> ControleMensageriaHistorico { get; set; }
    public DbSet<Models.EventoMensageria> EventosMensagerias { get; set; }
    public DbSet<Models.ModeloMensagem> ModelosMensagens { get; set; }
    /// <summary>
    /// The name is singular, so Empresa, which has no [Table], defaults to a table named Empresa;
    /// Filial reaches it through its required EmpresaOid.
    /// </summary>
    public DbSet<Models.Empresa> Empresa { get; set; }
    public DbSet<Models.Expedicao> Expedicoes { get; set; }
    public DbSet<Models.Filial> Filiais { get; set; }
    public DbSet<Models.FormaDePagar> FormasDePagar { get; set; }
    public DbSet<Models.Parcela> Parcelas { get; set; }
    public DbSet<Models.Historico> Historicos { get; set; }
    public DbSet<Models.HistoricoAtendimentoExpedicao> HistoricosAtendimentosExpedicao { get; set; }
    public DbSet<Models.InventarioColetor> InventariosColetores { get; set; }
    public DbSet<Models.ItemFaturado> ItensFaturados { get; set; }
    public DbSet<Models.ItemFilialEstoque> ItensFiliaisEstoque { get; set; }
    public DbSet<Models.LotePromocao> LotesPromocoes { get; set; }
    public DbSet<Models.NotaFiscalEntrada> NotasFiscaisEntradas { get; set; }
    public DbSet<Models.ItemNotaFiscalEntrada> ItensNotasFiscaisEntradas { get; set; }
    public DbSet<Models.NotaFiscalSaida> NotasFiscaisSaidas { get; set; }
    public DbSet<Models.ItemNotaFiscalSaida> ItensNotasFiscaisSaidas { get; set; }
    public DbSet<Models.ComplementoNotaFiscalSaida> ComplementosNotaFiscalSaida { get; set; }
    public DbSet<Models.ComplementoNotaFiscalFaturamento> ComplementoNotaFiscalFaturamento { get; set; }
    public DbSet<Models.Pedido> Pedidos { get; set; }
    public DbSet<Models.ItemPedido> ItensPedidos { get; set; }
    public DbSet<Models.PrevisaoPedido> PrevisoesPedidos { get; set; }
    public DbSet<Models.Pessoa> Pessoas { get; set; }
    public DbSet<Models.ProcessamentoNeoCredit> ProcessamentosNeoCredit { get; set; }
    public DbSet<Models.Produto> Produtos { get; set; }
    public DbSet<Models.ComplementoProduto> ProdutosComplemento { get; set; }
    public DbSet<Models.ReferenciaDeProduto> ReferenciasDeProdutos { get; set; }
    public DbSet<Models.VolumeProduto> VolumesProdutos { get; set; }
    public DbSet<Models.TPO> TPOs { get; set; }
    public DbSet<Models.TextoPadrao> TextosPadrao { get; set; }
    public DbSet<Models.VendaRegistradaCaixa> VendasRegistradasCaixa { get; set; }

    // Written only by the XML importers (GravarNotaFiscal): no caller names a DbSet for them.
    public DbSet<Models.ComplementoNotaFiscalEntrada> ComplementosNotaFiscalEntrada { get; set; }
    public DbSet<Models.NotaFiscalEntradaCfo> NotasFiscaisEntradasCfo { get; set; }
    public DbSet<Models.NotaFiscalSaidaCfo> NotasFiscaisSaidasCfo { get; set; }
    /// <summary>
    /// DocumentoDeOrigemAPagar and ContaAPagar turn off database key generation, so whoever adds a
    /// row must assign Oid before SaveChanges.
    /// </summary>
    public DbSet<Models.DocumentoDeOrigemAPagar> DocumentosDeOrigemAPagar { get; set; }
    /// <summary>
    /// Keyed by the ItemOid and CategoriaOid pair, so tracking a second entity with the same pair
    /// makes EF throw.
    /// </summary>
    public DbSet<Models.Classificacao> Classificacoes { get; set; }
    public DbSet<Models.ContaAPagar> ContasAPagar { get; set; }
}
