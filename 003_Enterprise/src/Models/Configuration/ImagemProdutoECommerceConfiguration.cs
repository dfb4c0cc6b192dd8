/*
 * Maps e-commerce product images onto IMAGEM_PRODUTO_ECOMMERCE, keyed by Id, with many images per
 * ProdutoECommerce. The display order is stored as a decimal column and read back as an int.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class ImagemProdutoECommerceConfiguration : IEntityTypeConfiguration<ImagemProdutoEcommerce>
    {
        public void Configure(EntityTypeBuilder<ImagemProdutoEcommerce> builder)
        {
            builder.ToTable("IMAGEM_PRODUTO_ECOMMERCE")
                   .HasKey(d => d.Id);

            builder.Property(d => d.Id)
                   .HasColumnName("ID");

            builder.Property(d => d.ProdutoECommerceId)
                   .HasColumnName("IDPRODUTOECOMMERCE");

            builder.Property(d => d.Imagem)
                   .HasColumnName("IMAGEM");

            builder.Property(d => d.UrlImagemCatalogo)
                   .HasColumnName("URLIMAGEMCATALOGO");

            // Convert.ToInt32 on a decimal rounds to the nearest even integer. A stored 2.5
            // therefore reads as 2 and 3.5 reads as 4, while whole numbers round-trip unchanged.
            builder.Property(e => e.Ordem)
             .HasColumnName("ORDEM")
             .HasConversion(v => Convert.ToDecimal(v), v => Convert.ToInt32(v));

            // This is a one-to-many link with no collection navigation on ProdutoECommerce. The
            // foreign key ProdutoECommerceId (column IDPRODUTOECOMMERCE) points to the product's
            // key.
            builder.HasOne(d => d.ProdutoECommerce)
                   .WithMany()
                   .HasForeignKey(d => d.ProdutoECommerceId);
        }
    }
}
