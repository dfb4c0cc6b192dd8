/*
 * Maps DescendenciaTpo onto DESCENDENCIATPO, whose key is the pair of RSUB and RSUPER values, with
 * NIVEL stored alongside.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DescendenciaTpoConfiguration : IEntityTypeConfiguration<DescendenciaTpo>
    {
        /// <summary>
        /// The key lists TpoInferior before TpoSuperior, which fixes its property order. Each pair
        /// may exist only once, and no navigation is configured.
        /// </summary>
        public void Configure(EntityTypeBuilder<DescendenciaTpo> builder)
        {
            //ENTIDADE
            builder.ToTable("DESCENDENCIATPO")
                   .HasKey(d => new { TpoInferior = d.TpoInferior, TpoSuperior = d.TpoSuperior });

            //ATRIBUTO
            builder.Property(d => d.Nivel)
                   .HasColumnName("NIVEL");

            //ATRIBUTO
            builder.Property(d => d.TpoSuperior)
                   .HasColumnName("RSUPER");

            //ATRIBUTO
            builder.Property(d => d.TpoInferior)
                   .HasColumnName("RSUB");
        }
    }
}
