/*
 * Maps the EntregaCliente entity onto the entrclicad table for EF Core, giving each property its
 * column name. Like the ClienteNota mapping, it only renames columns and declares the key.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class EntregaClienteConfiguration : IEntityTypeConfiguration<EntregaCliente>
    {
        public void Configure(EntityTypeBuilder<EntregaCliente> builder)
        {
            // Item, not NumeroPedido, is the primary key, so several rows may share one order
            // number.
            builder.ToTable("entrclicad")
                .HasKey(e => e.Item);
            builder.Property(e => e.Item).HasColumnName("item");
            builder.Property(e => e.Endereco).HasColumnName("endentr");
            builder.Property(e => e.NumeroEntrega).HasColumnName("numentr");
            // Mapped as a plain column; this configuration declares no relationship to
            // ClienteNota.
            builder.Property(e => e.NumeroPedido).HasColumnName("numped");
            builder.Property(e => e.Complemento).HasColumnName("COMPLENTR");
            builder.Property(e => e.Bairro).HasColumnName("bairentr");
            builder.Property(e => e.Cidade).HasColumnName("cidentr");
            builder.Property(e => e.Estado).HasColumnName("estentr");
            builder.Property(e => e.Cep).HasColumnName("cepentr");
        }
    }
}
