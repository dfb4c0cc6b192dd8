/*
 * Maps the ReferenciaNotaFiscalComplementar entity to the REFERENCIANFCOMPLEMENTAR table for
 * Entity Framework Core, naming each column explicitly.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.Models.Configuration
{
    public class ReferenciaNotaFiscalComplementarConfiguration : IEntityTypeConfiguration<ReferenciaNotaFiscalComplementar>
    {
        public void Configure(EntityTypeBuilder<ReferenciaNotaFiscalComplementar> builder)
        {
            builder.ToTable("REFERENCIANFCOMPLEMENTAR").HasKey(d => d.Id);
            // Column names differ from the property names, so each must be mapped here.
            builder.Property(r => r.NumeroOrdemNFComplementar).HasColumnName("NUMORDNFCOMPLEMENTAR");
            builder.Property(r => r.NumeroOrdemSaida).HasColumnName("NUMORDNFSAIDA");
            builder.Property(r => r.NumeroOrdemEntrada).HasColumnName("NUMORDNFENTRA");
            // ValueGeneratedOnAdd means EF Core expects the database to supply Id on insert.
            builder.Property(p => p.Id).HasColumnName("ID").ValueGeneratedOnAdd();
        }
    }
}
