/*
 * Maps state-level IBS rate rows, one per state code and validity period, onto the
 * ALIQUOTA_IBS_ESTADUAL table. Percentages are fixed at four decimal places, the validity dates
 * are required, and the audit columns get explicit SQL types.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;


namespace Enterprise.Models.Configuration
{
    public class IBS_EstadualConfiguratios : IEntityTypeConfiguration<IBS_Estadual>
    {
        public void Configure(EntityTypeBuilder<IBS_Estadual> builder)
        {
            builder.ToTable("ALIQUOTA_IBS_ESTADUAL")
                   .HasKey(d => d.Id);

            builder.Property(d => d.Id)
                   .HasColumnName("ID");

            // UF is a required column of at most two characters.
            builder.Property(d => d.UF)
                   .HasColumnName("UF")
                   .HasMaxLength(2)
                   .IsRequired(true);

            // Precision 18 with scale 4 keeps four decimals, so a rate such as 12.3456 fits
            // exactly, while a fifth decimal place does not fit the column scale.
            builder.Property(d => d.PercentualIBS)
                   .HasColumnName("pIBS")
                   .HasPrecision(18, 4)
                   .IsRequired(true);

            builder.Property(d => d.PercentualVariacaoAliqReferencia)
                   .HasColumnName("pVariacaoAliqReferencia")
                   .HasPrecision(18, 4)
                   .IsRequired(true);

            // Both validity bounds are required, so every row carries a closed start and end date.
            builder.Property(d => d.DataInicioVigencia)
                   .HasColumnName("DtInicioVigencia")
                   .IsRequired(true);

            builder.Property(d => d.DataFimVigencia)
                   .HasColumnName("DtFimVigencia")
                   .IsRequired(true);

            // The audit columns are optional and get explicit column types instead of the provider
            // defaults.
            builder.Property(d => d.AtualizadoEm)
                   .HasColumnName("AtualizadoEm")
                   .HasColumnType("datetime");

            builder.Property(d => d.AtualizadoPor)
                   .HasColumnName("AtualizadoPor")
                   .HasColumnType("int");
        }
    }
}
