/*
 * Maps favourite-report records to table Favorito in schema rel through EF Core fluent
 * configuration, keyed by Id, with required report code and user columns.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class RelatoriosFavoritosConfiguration : IEntityTypeConfiguration<RelatoriosFavoritos>
    {
        public void Configure(EntityTypeBuilder<RelatoriosFavoritos> builder)
        {
            builder.ToTable("Favorito", "rel")
                .HasKey(a => a.Id);

            // Stored as varchar capped at five characters, so longer report codes fail on save.
            builder.Property(a => a.CodigoRelatorio)
                .HasColumnName("CodigoRelatorio")
                .HasColumnType("varchar")
                .HasMaxLength(5)
                .IsRequired();

            builder.Property(a => a.OidUsuario)
                .HasColumnName("OidUsuario")
                .IsRequired();

            // Property name differs from column CriadoEm; the database fills GETDATE() when EF
            // inserts without an explicit value.
            builder.Property(a => a.DataCriacao)
                .HasColumnName("CriadoEm")
                .HasDefaultValueSql("GETDATE()")
                .IsRequired();
        }
    }
}
