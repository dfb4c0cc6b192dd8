/*
 * Maps DESCENDENCIA rows, each with its own key Oid, that link two records through RSUPER
 * (OidCategoriaSuperior) and RSUB (OidCategoriaInferior).
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DescendenciaConfiguration : IEntityTypeConfiguration<Descendencia>
    {
        /// <summary>
        /// Each navigation is tied explicitly to its own foreign key, so the two references to the
        /// same kind of record are not mixed up. WithMany() without an argument leaves no
        /// collection on the referenced side, so one record may appear in many rows as superior or
        /// inferior.
        /// </summary>
        public void Configure(EntityTypeBuilder<Descendencia> builder)
        {
            //ENTIDADE
            builder.ToTable("DESCENDENCIA")
                   .HasKey(d => d.Oid);

            //ATRIBUTO
            builder.Property(d => d.Oid)
                   .HasColumnName("OID");
            
            //ATRIBUTO
            builder.Property(d => d.OidCategoriaSuperior)
                   .HasColumnName("RSUPER");

            //ATRIBUTO
            builder.Property(d => d.OidCategoriaInferior)
                   .HasColumnName("RSUB");

            //PROPRIEDADE DE NAVEGAÇÃO
            builder.HasOne(d => d.CategoriaInferior)
                   .WithMany()
                   .HasForeignKey(d => d.OidCategoriaInferior);
                   
            //PROPRIEDADE DE NAVEGAÇÃO
            builder.HasOne(d => d.CategoriaSuperior)
                   .WithMany()
                   .HasForeignKey(d => d.OidCategoriaSuperior);
        }
    }
}
