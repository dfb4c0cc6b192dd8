/*
 * Maps DadosNotaTributos onto the DADOSNOTATRIBUTOS table for EF Core. The entity is keyed by
 * NumeroDeOrdem, and each tax total or indicator is renamed to its short column name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DadosNotaTributosConfiguration : IEntityTypeConfiguration<DadosNotaTributos>
    {
        public void Configure(EntityTypeBuilder<DadosNotaTributos> builder)
        {
            // NumeroDeOrdem is both the key and column NUMORD, matching the key column of
            // DadosNotaNfe.
            builder.ToTable("DADOSNOTATRIBUTOS").HasKey(d => d.NumeroDeOrdem);

            builder.Property(c => c.NumeroDeOrdem).HasColumnName("NUMORD");
            builder.Property(c => c.CodigoMunicipioFatoGeradorIBS).HasColumnName("cMunFGIBS");
            builder.Property(c => c.TipoEnteGovernamental).HasColumnName("tpEnteGov");
            // From here on only column names are set, so these values keep EF Core's default type
            // mapping for their property types.
            builder.Property(c => c.PercentualRedutor).HasColumnName("pRedutor");
            builder.Property(c => c.TotalImpostoSeletivo).HasColumnName("vIS");
            builder.Property(c => c.TotalBaseCalculoIBSCBS).HasColumnName("vBCIBSCBS");
            builder.Property(c => c.TotalDiferimentoEstado).HasColumnName("vDifUF");
            builder.Property(c => c.TotalIBSEstado).HasColumnName("vIBSUF");
            builder.Property(c => c.TotalDiferimentoMunicipio).HasColumnName("vDifMun");
            builder.Property(c => c.TotalIBSMunicipio).HasColumnName("vIBSMun");
            builder.Property(c => c.TotalIBS).HasColumnName("vIBS");
            builder.Property(c => c.TotalDiferimentoCBS).HasColumnName("vDifCBS");
            builder.Property(c => c.TotalCBS).HasColumnName("vCBS");
            builder.Property(c => c.TotalIBSMonofasico).HasColumnName("vIBSMono");
            builder.Property(c => c.TotalCBSMonofasica).HasColumnName("vCBSMono");
            // Only the note total gets an explicit precision: 15 digits with 2 after the point, so
            // up to 9999999999999.99.
            builder.Property(d => d.TotalNotaFiscal).HasColumnName("vNFTot").HasPrecision(15, 2);
        }
    }

}
