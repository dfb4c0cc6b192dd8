using Enterprise.DB.TransactionContext;
using Enterprise.Models;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.Dados;

public class EnterpriseDBContextTests
{
    private static ImportacaoXmlNfErro NovoErro(string chave) => new()
    {
        TipoNota = "E", NumeroNota = "000123", Serie = "1", Finalidade = "", Filial = "01", ModeloNF = "55",
        ChaveAcesso = chave, Mensagem = "Fornecedor não encontrado", Detalhes = "", Valor = 150.25m,
        EmitenteOid = 10, TpOOid = 20, DataEmissao = new DateTime(2024, 5, 2), DataProcessamento = DateTime.Now,
    };

    [Fact]
    public void Entidade_ida_e_volta_com_tabela_e_colunas_configuradas_em_minusculas()
    {
        var chave = Guid.NewGuid().ToString("N");
        int id;
        using (var db = BancoDeTestes.NovoContexto())
        {
            db.ImportacaoXmlNfErros.Add(NovoErro(chave));
            db.SaveChanges();
            id = db.ImportacaoXmlNfErros.Single(e => e.ChaveAcesso == chave).Id;
        }

        using (var db = BancoDeTestes.NovoContexto())
        {
            var lido = db.ImportacaoXmlNfErros.AsNoTracking().Single(e => e.Id == id);
            Assert.Equal(("E", "000123", 150.25m, 20, false), (lido.TipoNota, lido.NumeroNota, lido.Valor, lido.TpOOid, lido.Resolvido));

            // Given SQL names the configured table and columns unquoted.
            var conexao = db.Database.GetDbConnection();
            db.Database.OpenConnection();
            using var comando = conexao.CreateCommand();
            comando.CommandText = "SELECT NumNota, TipoNota, OidTpO, Resolvido FROM ImportacaoXmlNfErro WHERE Id = " + id;
            using var leitor = comando.ExecuteReader();
            Assert.True(leitor.Read());
            Assert.Equal("000123", leitor.GetString(0));
            Assert.Equal("E", leitor.GetString(1));
            Assert.Equal(20, leitor.GetInt32(2));
            Assert.Equal(0, Convert.ToInt32(leitor.GetValue(3)));
        }
    }

    [Fact]
    public void Transacao_desfeita_nao_deixa_nada_mesmo_com_uma_segunda_aberta_junto()
    {
        var chave = Guid.NewGuid().ToString("N");
        using (var db = BancoDeTestes.NovoContexto())
        {
            var transacao = new TransactionContext();
            transacao.BeginTransaction(db);
            db.ImportacaoXmlNfErros.Add(NovoErro(chave));
            db.SaveChanges();

            // A use case called inside joins the open transaction: its Commit does not commit it.
            var interna = new TransactionContext();
            interna.BeginTransaction(db);
            interna.Commit();

            transacao.Rollback();
        }

        using (var db = BancoDeTestes.NovoContexto())
            Assert.False(db.ImportacaoXmlNfErros.Any(e => e.ChaveAcesso == chave));
    }

    [Fact]
    public void Rollback_sem_transacao_aberta_nao_falha()
    {
        var transacao = new TransactionContext();
        transacao.Rollback();

        using var db = BancoDeTestes.NovoContexto();
        transacao.BeginTransaction(db);
        transacao.Commit();
        transacao.Rollback();
    }
}
