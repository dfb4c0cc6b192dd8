/*
 * Maps the ComplementoPedidoVenda entity onto the existing PEDICLICOMPLEMENTO table for Entity
 * Framework Core, with each property tied to an explicit column name. The mapping takes effect
 * only once the context's model building applies this configuration. After that, queries and saves
 * for this entity read and write these columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class ComplementoPedidoVendaConfiguration : IEntityTypeConfiguration<ComplementoPedidoVenda>
    {
        public void Configure(EntityTypeBuilder<ComplementoPedidoVenda> builder)
        {
            // The order number is the primary key, so each order can have at most one complement
            // row, and saving a second row with the same number fails.
            builder.ToTable("PEDICLICOMPLEMENTO")
                .HasKey(d => d.NumeroPedido);

            // The key property is stored in the NumPed column, not in a column named after the
            // property.
            builder.Property(d => d.NumeroPedido).HasColumnName("NumPed");

            builder.Property(d => d.IdObra).HasColumnName("IdObra");

            builder.Property(d => d.AcrescimoFinanceiro).HasColumnName("AcrescimoFinanceiro");

            builder.Property(d => d.EnderecoFaturamento).HasColumnName("ENDERECOFAT");

            builder.Property(d => d.NumeroFaturamento).HasColumnName("NUMEROFAT");

            builder.Property(d => d.BairroFaturamento).HasColumnName("BAIRROFAT");

            builder.Property(d => d.CepFaturamento).HasColumnName("CEPFAT");

            builder.Property(d => d.CidadeFaturamento).HasColumnName("CIDADEFAT");

            builder.Property(d => d.EstadoFaturamento).HasColumnName("ESTADOFAT");

            builder.Property(d => d.Email).HasColumnName("email");

            builder.Property(d => d.Placa).HasColumnName("PLACA");

            builder.Property(d => d.NumeroComanda).HasColumnName("NumeroComanda");

            // The four audit columns that follow are mapped separately, so EF does not fill them
            // in itself.
            builder.Property(d => d.UsuarioAlterouSistemaManutencao).HasColumnName("USUARIOALTEROUSITMANUT");

            builder.Property(d => d.EstacaoAlterouSistemaManutencao).HasColumnName("ESTACAOALTEROUSITMANUT");

            builder.Property(d => d.ProgramaAlterouSistemaManutencao).HasColumnName("PROGRAMAALTEROUSITMANUT");

            builder.Property(d => d.DataAlterouSistemaManutencao).HasColumnName("DATAALTEROUSITMANUT");

            builder.Property(d => d.NumeroLista).HasColumnName("NUMEROLISTA");
            
            // Any other property on the entity that is not mapped here falls back to EF Core's
            // naming conventions.
            builder.Property(d => d.VendaEspecial).HasColumnName("VendaEspecial");
        }
    }
}
