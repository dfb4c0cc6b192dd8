/*
 * Maps municipal IBS rate rows onto the ALIQUOTA_IBS_Municipal table and keys each row by Id. The
 * municipality is referenced by OIDCidade, and the rates use the same four-decimal precision as
 * the state table. The validity dates are required, while the audit columns are optional and have
 * explicit SQL types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class IBS_MunicipalConfiguratios : IEntityTypeConfiguration<IBS_Municipal>
    {
        public void Configure(EntityTypeBuilder<IBS_Municipal> builder)
        {
            builder.ToTable("ALIQUOTA_IBS_Municipal")
                   .HasKey(d => d.Id);

            builder.Property(d => d.Id)
                   .HasColumnName("ID");
            // MunicipioOid is a plain required column. No relationship is configured for it here,
            // so EF does not enforce it as a foreign key to any entity.
            builder.Property(d => d.MunicipioOid)
                .HasColumnName("OIDCidade")
                .IsRequired(true);
            // With scale 4, a rate of 2.1250 is stored exactly, but a value with more decimals
            // does not fit the column.
            builder.Property(d => d.PercentualIBS)
                .HasColumnName("pIBS")
                .HasPrecision(18, 4)
                .IsRequired(true);

            builder.Property(d => d.PercentualVariacaoAliqReferencia)
                .HasColumnName("pVariacaoAliqReferencia")
                .HasPrecision(18, 4)
                .IsRequired(true);

            builder.Property(d => d.DataInicioVigencia)
                .HasColumnName("DtInicioVigencia")
                .IsRequired(true);

            // The end date is required, so an open-ended validity period cannot be stored as NULL.
            builder.Property(d => d.DataFimVigencia)
                .HasColumnName("DtFimVigencia")
                .IsRequired(true);

            builder.Property(d => d.AtualizadoEm)
                .HasColumnName("AtualizadoEm")
                .HasColumnType("datetime");

            builder.Property(d => d.AtualizadoPor)
                .HasColumnName("AtualizadoPor")
                .HasColumnType("int");
        }
    }
}
