/*
 * Maps e-commerce SKU images onto IMAGEM_SKU_ECOMMERCE, keyed by Id, with many images per
 * SkuProdutoECommerce. As with the product images, Ordem is written as a decimal and converted
 * back to an int on read.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class ImagemSkuProdutoECommerceConfiguration : IEntityTypeConfiguration<ImagemSkuProdutoEcommerce>
    {
        public void Configure(EntityTypeBuilder<ImagemSkuProdutoEcommerce> builder)
        {
            builder.ToTable("IMAGEM_SKU_ECOMMERCE")
                   .HasKey(d => d.Id);

            builder.Property(d => d.Id)
                   .HasColumnName("ID");

            builder.Property(d => d.SkuProdutoECommerceId)
                   .HasColumnName("IDSKUECOMMERCE");

            builder.Property(d => d.Imagem)
                   .HasColumnName("IMAGEM");

            builder.Property(d => d.UrlImagemCatalogo)
                   .HasColumnName("URLIMAGEMCATALOGO");

            // Writing widens the int to a decimal. Reading uses Convert.ToInt32, which rounds
            // fractional values half to even, so 1.5 becomes 2 and 0.5 becomes 0.
            builder.Property(e => e.Ordem)
             .HasColumnName("ORDEM")
             .HasConversion(v => Convert.ToDecimal(v), v => Convert.ToInt32(v));


            // Each image belongs to one SKU through SkuProdutoECommerceId (column IDSKUECOMMERCE).
            // WithMany() takes no argument, so the SKU entity gets no image collection.
            builder.HasOne(d => d.SkuProdutoECommerce)
                   .WithMany()
                   .HasForeignKey(d => d.SkuProdutoECommerceId);
        }
    }
}
