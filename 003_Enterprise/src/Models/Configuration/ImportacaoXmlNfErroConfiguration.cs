/*
 * Maps the records of failed NF XML imports onto the ImportacaoXmlNfErro table. The database
 * generates each Id. Most of the note attributes are required non-Unicode strings with fixed
 * maximum lengths, such as the note type, number, series, branch, model and access key. The raw
 * XML is optional, and Detalhes is required but has no length limit. The Resolvido flag is stored
 * as a byte.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class ImportacaoXmlNfErroConfiguration : IEntityTypeConfiguration<ImportacaoXmlNfErro>
    {
        public void Configure(EntityTypeBuilder<ImportacaoXmlNfErro> builder)
        {
            builder.ToTable("ImportacaoXmlNfErro")
                   .HasKey(d => d.Id);

            // ValueGeneratedOnAdd makes EF leave the Id out of the INSERT and read back the value
            // the database assigns when SaveChanges runs.
            builder.Property(d => d.Id)
                   .HasColumnName("Id")
                   .ValueGeneratedOnAdd();

            // TipoNota is a required one-character non-Unicode column.
            builder.Property(d => d.TipoNota).HasColumnName("TipoNota").IsRequired().HasMaxLength(1).IsUnicode(false);

            // The note number is kept as text of up to 13 characters rather than as a numeric
            // column.
            builder.Property(d => d.NumeroNota)
                   .HasColumnName("NumNota")
                   .IsRequired(true)
                   .HasMaxLength(13)
                   .IsUnicode(false);

            builder.Property(d => d.Serie)
                   .HasColumnName("Serie")
                   .IsRequired(true)
                   .HasMaxLength(3)
                   .IsUnicode(false);

            builder.Property(d => d.DataProcessamento)
                   .HasColumnName("DataProcessamento")
                   .IsRequired(true);

            builder.Property(d => d.DataEmissao)
                   .HasColumnName("DataEmissao")
                   .IsRequired(true);

            // Finalidade, like TipoNota, holds a single required character.
            builder.Property(d => d.Finalidade)
                   .HasColumnName("Finalidade")
                   .IsRequired(true)
                   .HasMaxLength(1)
                   .IsUnicode(false);

            builder.Property(d => d.Filial)
                   .HasColumnName("Filial")
                   .IsRequired(true)
                   .HasMaxLength(2)
                   .IsUnicode(false);

            builder.Property(d => d.ModeloNF)
                   .HasColumnName("ModeloNF")
                   .IsRequired(true)
                   .HasMaxLength(2)
                   .IsUnicode(false);

            // The access key may be up to 50 non-Unicode characters.
            builder.Property(d => d.ChaveAcesso)
                   .HasColumnName("ChaveAcesso")
                   .IsRequired(true)
                   .HasMaxLength(50)
                   .IsUnicode(false);

            // The message is capped at 500 characters, while Detalhes below has no maximum length
            // and can hold longer text.
            builder.Property(d => d.Mensagem)
                   .HasColumnName("Mensagem")
                   .IsRequired(true)
                   .HasMaxLength(500)
                   .IsUnicode(false);

            builder.Property(d => d.Detalhes)
                   .HasColumnName("Detalhes")
                   .IsRequired(true)
                   .IsUnicode(false);

            builder.Property(d => d.Valor)
                   .HasColumnName("Valor")
                   .IsRequired(true);

            // EmitenteOid and TpOOid are required plain columns. No navigation or foreign-key
            // constraint is configured for them here.
            builder.Property(d => d.EmitenteOid)
                   .HasColumnName("OidEmitente")
                   .IsRequired(true);

            builder.Property(d => d.TpOOid)
                   .HasColumnName("OidTpO")
                   .IsRequired(true);

            // ArquivoXml is not marked required, so an error record can be stored without the
            // source XML.
            builder.Property(d => d.ArquivoXml)
                   .HasColumnName("ArquivoXML")
                   .IsUnicode(false);

            // true is written as 1 and false as 0. On read, any nonzero byte counts as resolved,
            // so a stored 2 also maps to true.
            builder.Property(n => n.Resolvido)
               .HasColumnName("Resolvido")
               .IsRequired(true)
               .HasConversion(v => v ? (byte)1 : (byte)0, v => v != 0);
        }
    }
}
