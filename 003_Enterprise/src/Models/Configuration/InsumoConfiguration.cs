/*
 * Maps Insumo to the Insumo table, giving each property its upper-case column name and fixing the
 * store type for the text columns and the precision of the ICMS rate.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class InsumoConfiguration : IEntityTypeConfiguration<Insumo>
    {
        public void Configure(EntityTypeBuilder<Insumo> builder)
        {
            builder.ToTable("Insumo");
            builder.Property(c => c.CategoriaOid).HasColumnName("RCATEGORIA");
            builder.Property(c => c.UnidadeOid).HasColumnName("RUNIDADE");
            // The store type is set to varchar explicitly so these text columns stay non-Unicode.
            builder.Property(c => c.CodigoExterno).HasColumnName("CODIGOEXTERNO").HasColumnType("varchar");
            builder.Property(c => c.Oid).HasColumnName("OID");
            builder.Property(c => c.Formula).HasColumnName("FORMULA").HasColumnType("varchar");
            builder.Property(c => c.TipoInsumoOid).HasColumnName("RTIPOINSUMO");
            builder.Property(c => c.CodigoNCM).HasColumnName("CODIGONCM").HasColumnType("varchar");
            builder.Property(c => c.CodigoExtIPI).HasColumnName("CODIGOEXTIPI").HasColumnType("varchar");
            // Precision 5 and scale 2 leave three digits before the point, so 18.00 or 999.99 fit
            // but 1000.00 does not.
            builder.Property(c => c.AliquotaICMS).HasColumnName("ALIQUOTAICMS").HasPrecision(5, 2);
        }
    }
}
