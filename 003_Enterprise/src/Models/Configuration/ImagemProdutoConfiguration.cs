/*
 * Maps product images, each keyed by Id, onto the ImagemProduto table. The product code and image
 * name are stored as varchar, and the Video flag is converted to and from a decimal 0/1 column.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;



namespace Enterprise.Models.Configuration
{
    public class ImagemProdutoConfiguration : IEntityTypeConfiguration<ImagemProduto>
    {
        public void Configure(EntityTypeBuilder<ImagemProduto> builder)
        {
            builder.ToTable("ImagemProduto")
                .HasKey(e => e.Id);

            // The varchar type is given without a length, so the length is whatever the provider
            // assumes for a bare varchar.
            builder.Property(e => e.CodigoProduto).HasColumnName("CodPro").HasColumnType("varchar");
            builder.Property(e => e.NomeDaImagem).HasColumnName("NOME").HasColumnType("varchar");
            builder.Property(e => e.Ordem).HasColumnName("ORDEM");
            builder.Property(e => e.ImagemDoProduto).HasColumnName("IMAGEM");
            builder.Property(e => e.Id).HasColumnName("ID");
            // On write, true becomes 1m and false becomes 0m. On read, only 0 maps to false, so
            // any other value (for example 2) reads back as true.
            builder.Property(e => e.Video).HasColumnName("VIDEO")
             .HasConversion(v => (bool)v ? Convert.ToDecimal(1) : Convert.ToDecimal(0), v => Convert.ToDecimal(v) == 0 ? false : true); ;
        }
    }
}
