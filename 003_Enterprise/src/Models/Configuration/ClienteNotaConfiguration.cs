/*
 * Maps the ClienteNota entity onto the ClienteNota table for EF Core, pairing each property with
 * its column. Configure runs while the model is built, once this class is applied to it.
 */
#nullable disable
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{

    public class ClienteNotaConfiguration : IEntityTypeConfiguration<ClienteNota>
    {
        public void Configure(EntityTypeBuilder<ClienteNota> builder)
        {
            // NumeroPedido is the primary key, so each order number identifies exactly one row.
            builder.ToTable("ClienteNota")
                .HasKey(c => c.NumeroPedido);
            builder.Property(c => c.NumeroPedido).HasColumnName("NumPed");
            // Only Nome sets an explicit column type; the other properties keep the provider's
            // default type.
            builder.Property(c => c.Nome).HasColumnName("NOME").HasColumnType("varchar");
            builder.Property(c => c.Endereco).HasColumnName("Endereco");
            builder.Property(c => c.Bairro).HasColumnName("Bairro");
            builder.Property(c => c.Cidade).HasColumnName("Cidade");
            builder.Property(c => c.Uf).HasColumnName("UF");
            builder.Property(c => c.Cep).HasColumnName("CEP");
            builder.Property(c => c.Telefone).HasColumnName("Fone");
        }
    }
}
