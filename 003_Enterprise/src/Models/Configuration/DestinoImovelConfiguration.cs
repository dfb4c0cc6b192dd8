/*
 * Maps DestinoImovel onto the DestinoImovel table, keyed by Id, with its Inativo flag kept in an
 * integer column.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DestinoImovelConfiguration : IEntityTypeConfiguration<DestinoImovel>
    {
        /// <summary>
        /// The Inativo converter writes 1 or 0 but reads only 1 as true, so a stored 2 or -1 loads
        /// as false. DepositoConfiguration, by contrast, reads any nonzero value as true.
        /// </summary>
        public void Configure(EntityTypeBuilder<DestinoImovel> builder)
        {
            //ENTIDADE
            builder.ToTable("DestinoImovel")
                   .HasKey(d => d.Id);

            //PROPRIEDADE
            builder.Property(d => d.Id)
                   .HasColumnName("Id");

            //PROPRIEDADE
            builder.Property(d => d.Nome)
                   .HasColumnName("NOME")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.Inativo)
                   .HasColumnName("Inativo")
                   .HasConversion(
                       v => v == true ? 1 : 0,   // true -> 1, false -> 0
                       v => v == 1              // 1 -> true, 0 -> false
                   );
        }
    }
}
