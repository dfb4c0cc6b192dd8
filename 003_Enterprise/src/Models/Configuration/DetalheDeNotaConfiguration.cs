/*
 * Maps DetalheDeNota onto the DetalheDeNota table, keyed by Oid, with references to an origin
 * document, a unit and a product, plus quantity, description and unit value columns.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DetalheDeNotaConfiguration : IEntityTypeConfiguration<DetalheDeNota>
    {
        /// <summary>
        /// The two HasOne calls name no foreign key or inverse, so Entity Framework resolves them
        /// by convention. They bind to DocumentoDeOrigemOid (rDocDeOrigem) and UnidadeOid
        /// (rUnidade) only if those names fit its rules; otherwise it adds shadow foreign keys.
        /// ProdutoOid gets no navigation here.
        /// </summary>
        public void Configure(EntityTypeBuilder<DetalheDeNota> builder)
        {
            //ENTIDADE
            builder.ToTable("DetalheDeNota")
                   .HasKey(a => a.Oid);

            //PROPRIEDADE
            builder.Property(a => a.Oid)
                   .HasColumnName("OID");

            //PROPRIEDADE
            builder.Property(c => c.DocumentoDeOrigemOid)
                   .HasColumnName("rDocDeOrigem");

            //PROPRIEDADE
            builder.Property(d => d.UnidadeOid)
                   .HasColumnName("rUnidade");

            //PROPRIEDADE
            builder.Property(d => d.ProdutoOid)
                   .HasColumnName("rProduto");

            //PROPRIEDADE
            builder.Property(d => d.Quantidade)
                   .HasColumnName("Quantidade");

            //PROPRIEDADE
            builder.Property(d => d.Descricao)
                   .HasColumnName("Descricao")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.ValorUnitario)
                   .HasColumnName("Valorunitario");

            //PROPRIEDADE DE NAVEGAÇÃO
            builder.HasOne(d => d.DocumentoDeOrigem);

            //PROPRIEDADE DE NAVEGAÇÃO
            builder.HasOne(d => d.Unidade);
        }
    }
}
