/*
 * Maps the HistoricoRecado entity onto the HistoricoRecado table for Entity Framework Core.
 * Configure sets Oid as the key and gives each listed property an upper-case column name, with the
 * id-valued properties taking an R prefix. It caps the observation text at 254 characters and
 * links each record one-to-one with an Item through ItemOid. Fluent calls on the builder
 * accumulate, so the order of the property mappings inside Configure does not change the resulting
 * model.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class HistoricoRecadoConfiguration : IEntityTypeConfiguration<HistoricoRecado>
    {
        public void Configure(EntityTypeBuilder<HistoricoRecado> builder)
        {
            // The key is declared here by property, while its column name OID is assigned further
            // down; both settings apply to the same Oid property.
            builder.ToTable("HistoricoRecado")
                .HasKey(c => c.Oid);

            builder.Property(c => c.ItemOid)
                   .HasColumnName("RITEM");

            builder.Property(c => c.CategoriaOid)
               .HasColumnName("RCATEGORIA");

            builder.Property(c => c.CriadoPorOid)
               .HasColumnName("RCRIADOPOR");

            builder.Property(c => c.LidoPorOid)
               .HasColumnName("RLIDOPOR");

            builder.Property(c => c.Assunto)
               .HasColumnName("ASSUNTO");

            builder.Property(c => c.Texto)
               .HasColumnName("TEXTO");

            builder.Property(c => c.Contato)
               .HasColumnName("CONTATO");

            builder.Property(c => c.TelefoneContato)
               .HasColumnName("TELEFONECONTATO");

            builder.Property(c => c.DataCriacao)
               .HasColumnName("DATACRIACAO");

            builder.Property(c => c.DataLeitura)
               .HasColumnName("DATALEITURA");

            builder.Property(c => c.Oid)
                .HasColumnName("OID");

            builder.Property(c => c.IdentificadorAcessoExterno)
                .HasColumnName("IDENTIFICADORACESSOEXTERNO");

            builder.Property(c => c.FornecedorOid)
                .HasColumnName("RFORNECEDOR");

            builder.Property(c => c.Validade)
                .HasColumnName("VALIDADE");

            builder.Property(c => c.FormaDePagarOid)
                .HasColumnName("RFORMADEPAGAR");

            builder.Property(c => c.ValorFrete)
                .HasColumnName("VALORFRETE");

            builder.Property(c => c.ValorOutrasDespesas)
                .HasColumnName("VALOROUTRASDESPESAS");

            builder.Property(c => c.Encerrado)
                .HasColumnName("ENCERRADO");

            // The property ObservacaoRascunho is stored in the column OBSERVACAO, and the 254
            // limit feeds schema generation and length metadata for that column.
            builder.Property(c => c.ObservacaoRascunho)
                .HasColumnName("OBSERVACAO")
                .HasMaxLength(254);

            // HistoricoRecado is the dependent side: ItemOid (column RITEM) references Item.Oid,
            // and WithOne() leaves Item without a back navigation. Because the relationship is
            // one-to-one, EF treats the foreign key as unique, so at most one HistoricoRecado may
            // point to a given Item.
            builder.HasOne(e => e.Item)
                .WithOne()
                .HasForeignKey<HistoricoRecado>(h => h.ItemOid)
                .HasPrincipalKey<Item>(i => i.Oid);

        }
    }
}
