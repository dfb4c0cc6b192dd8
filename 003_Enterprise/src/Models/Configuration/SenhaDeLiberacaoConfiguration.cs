/*
 * Maps release-password records onto table senhvencad, renaming two properties to its short column
 * names.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class SenhaDeLiberacaoConfiguration : IEntityTypeConfiguration<SenhaDeLiberacao>
    {
        public void Configure(EntityTypeBuilder<SenhaDeLiberacao> builder)
        {
            // No schema is given, so the context's default schema applies; CodigoSenha is the key.
            builder.ToTable("senhvencad")
                .HasKey(l => l.CodigoSenha);

            builder.Property(l => l.CodigoSenha).HasColumnName("codsen");
            builder.Property(l => l.NomeAutorizado).HasColumnName("nomeaut");
        }
    }
}
