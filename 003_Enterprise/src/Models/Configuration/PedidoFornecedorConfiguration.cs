/*
 * Maps the PedidoFornecedor entity onto the PEDIFORCAD table for Entity Framework Core, giving
 * each property its own column name. Three boolean flags live in non-boolean columns through value
 * converters: Deposito and TipoFreteCIF as S/N text, and FretePorPeso as a numeric 1/0.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Enterprise.Models.Configuration
{
    public class PedidoFornecedorConfiguration : IEntityTypeConfiguration<PedidoFornecedor>
    {

        public void Configure(EntityTypeBuilder<PedidoFornecedor> builder) 
        {
            builder.ToTable("PEDIFORCAD");
        
            // NumeroPedido is the primary key, so EF tracks and updates each order by this column
            // alone.
            builder.HasKey(d => d.NumeroPedido);
           builder.Property(d => d.NumeroPedido).HasColumnName("NumPed");
           // The filial code is given the varchar column type explicitly rather than the
           // provider's default string type.
           builder.Property(d => d.CodigoFilial).HasColumnName("FILIAL").HasColumnType("varchar");
           builder.Property(d => d.CodigoComprador).HasColumnName("Comprador");
           builder.Property(d => d.OidFornecedor).HasColumnName("CodFor");
           builder.Property(d => d.TPO).HasColumnName("TPO");
           builder.Property(d => d.DataPedido).HasColumnName("DtPedido");
           builder.Property(d => d.OidCondicaoPagamento).HasColumnName("CondPag");
           builder.Property(d => d.DataPrevisaoFaturamento).HasColumnName("DtPrevFat");
           builder.Property(d => d.DataPrevisaoEntrega).HasColumnName("DtPrevRec");
           builder.Property(d => d.ValorFrete).HasColumnName("ValFrete");
           builder.Property(d => d.Observacao).HasColumnName("Obs");
           builder.Property(d => d.Observacao2).HasColumnName("Obs2");
           builder.Property(d => d.Observacao3).HasColumnName("Obs3");
           builder.Property(d => d.Transportadora).HasColumnName("TRANSPORT");
           builder.Property(d => d.QuantidadeParcelasGeradas).HasColumnName("QTPag");
           builder.Property(d => d.OidMoeda).HasColumnName("MoedCor");
           builder.Property(d => d.ValorPedido).HasColumnName("ValPed");
           builder.Property(d => d.DataPrimeiroPagamento).HasColumnName("DTPriPag");
           builder.Property(d => d.FilialAbastecimento).HasColumnName("FilialAbastecimento");
           // Writes true as S and false as N; on read only exactly S gives true, so null, blank,
           // lowercase s or any other text becomes false.
           builder.Property(d => d.Deposito).HasColumnName("DEPOSITO").HasConversion(
                v => v == true ? "S" : "N",
                v => String.IsNullOrWhiteSpace(v) ? false : (v == "S" ? true : false));
           builder.Property(d => d.TipoFreteCIF).HasColumnName("CIF").HasConversion(
                v => v == true ? "S" : "N",
                v => String.IsNullOrWhiteSpace(v) ? false : (v == "S" ? true : false));
           // Stored as a nullable decimal, with true written as 1 and false as 0; on read null
           // counts as 0, and any non-zero value, e.g. 2.5, becomes true.
           builder.Property(d => d.FretePorPeso).HasColumnName("FretePorPeso")
                       .HasConversion<decimal?>(
                       v => v == true ? 1m : 0m,
                       v => (v ?? 0m) != 0m);

        }

        

        
    }
}
