/*
 * Maps the DiaDiferente entity to the DiaDiferente table with EF Core, keyed by Oid, and ties each
 * row to one Calendario whose DiasDiferentes collection holds it.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DiaDiferenteConfiguration : IEntityTypeConfiguration<DiaDiferente>
    {
        public void Configure(EntityTypeBuilder<DiaDiferente> builder)
        {
            builder.ToTable("DiaDiferente")
                    .HasKey(p => p.Oid);

            builder.Property(p => p.Oid)
                    .HasColumnName("Oid");

            // The column name differs from the property: OidCategoria is stored in RTipo.
            builder.Property(p => p.OidCategoria)
                    .HasColumnName("RTipo");

            builder.Property(p => p.OidCalendario)
                    .HasColumnName("RCalendario");

            builder.Property(p => p.Nome)
                    .HasColumnName("Nome");

            builder.Property(p => p.Data)
                    .HasColumnName("Data");

            // OidCalendario, mapped above to RCalendario, is the foreign key for this link.
            builder.HasOne(p => p.Calendario)
                   .WithMany(p => p.DiasDiferentes)
                   .HasForeignKey(p => p.OidCalendario);
        }
    }
}
