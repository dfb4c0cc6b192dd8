/*
 * Maps the Deposito entity onto the DepFechCad table, keyed by CodigoDeposito in column deposito.
 * Its address, contact, tax and numbering fields are bound to short or lowercase column names, and
 * one boolean flag is stored as an integer through a value converter.
 */
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Enterprise.Models.Configuration
{
    public class DepositoConfiguration : IEntityTypeConfiguration<Deposito>
    {
        /// <summary>
        /// Column names must match DepFechCad exactly, for example cgc for CpfCnpj and NUMATUALNF
        /// for NumeroNotaFiscalAtual. Only Nome is forced to varchar. The converter on
        /// AceitaQuantidadeMinimaAmostra writes true as 1 and false as 0, but reads any nonzero
        /// value as true. A stored 2 therefore loads as true and becomes 1 if the property is saved
        /// again.
        /// </summary>
        public void Configure(EntityTypeBuilder<Deposito> builder)
        {
            //ENTIDADE
            builder.ToTable("DepFechCad")
                   .HasKey(d => d.CodigoDeposito);

            //ATRIBUTO
            builder.Property(d => d.CodigoDeposito)
                   .HasColumnName("deposito");

            //PROPRIEDADE
            builder.Property(d => d.Nome)
                   .HasColumnName("NOME")
                   .HasColumnType("varchar");

            //PROPRIEDADE
            builder.Property(d => d.Endereco)
                   .HasColumnName("endereco");

            //PROPRIEDADE
            builder.Property(d => d.Bairro)
                   .HasColumnName("bairro");

            //PROPRIEDADE
            builder.Property(d => d.Cidade)
                   .HasColumnName("cidade");

            //PROPRIEDADE
            builder.Property(d => d.Estado)
                   .HasColumnName("estado");

            //PROPRIEDADE
            builder.Property(d => d.CEP)
                   .HasColumnName("cep");

            //PROPRIEDADE
            builder.Property(d => d.CaixaPostal)
                   .HasColumnName("cxpostal");

            //PROPRIEDADE
            builder.Property(d => d.Telefone)
                   .HasColumnName("fone");

            //PROPRIEDADE
            builder.Property(d => d.Telex)
                   .HasColumnName("telex");

            //PROPRIEDADE
            builder.Property(d => d.CpfCnpj)
                   .HasColumnName("cgc");

            //PROPRIEDADE
            builder.Property(d => d.InscricaoEstadual)
                   .HasColumnName("inscrest");

            //PROPRIEDADE
            builder.Property(d => d.NumeroNotaFiscalAtual)
                   .HasColumnName("NUMATUALNF");

            //PROPRIEDADE
            builder.Property(d => d.OidPessoa)
                   .HasColumnName("RPESSOA");

            //PROPRIEDADE
            builder.Property(d => d.AceitaQuantidadeMinimaAmostra)
                   .HasColumnName("AceitaQuantidadeMinimaAmostra")
                   .HasConversion(
                       v => v == true ? 1 : 0,   // true -> 1, false -> 0
                       v => v != 0
                   );
        }
    }
}
