/*
 * Maps DepartamentoECommerce onto the DEPARTAMENTO_ECOMMERCE table, keyed by Id in column ID, with
 * the platform reference stored in RPLATAFORMA.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DepartamentoECommerceConfiguration : IEntityTypeConfiguration<DepartamentoECommerce>
    {
        /// <summary>
        /// Only Nome gets an explicit varchar type. PlataformaECommerceOid is mapped as a plain
        /// column, with no navigation or foreign key configured for it in this method.
        /// </summary>
        public void Configure(EntityTypeBuilder<DepartamentoECommerce> builder)
        {            
            //ENTIDADE
            builder.ToTable("DEPARTAMENTO_ECOMMERCE")
                   .HasKey(d => d.Id);

            //PROPRIEDADE
            builder.Property(d => d.Id)
                   .HasColumnName("ID");

            //PROPRIEDADE
            builder.Property(d => d.Codigo)
                   .HasColumnName("CODIGO");

            //PROPRIEDADE
            builder.Property(d => d.Nome)
                   .HasColumnName("NOME")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.PlataformaECommerceOid)
                   .HasColumnName("RPLATAFORMA");
        }
    }
}
