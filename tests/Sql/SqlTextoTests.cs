using Enterprise.DB;
using Enterprise.Tests.Dados;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace Enterprise.Tests.Sql;

/// <summary>
/// The SQL text layer on the real PostgreSQL. Each test writes its rows inside a transaction that
/// it never commits, so nothing stays behind.
/// </summary>
public class SqlTextoTests
{
    private static void Inserir(EnterpriseDBContext db, string sql, params object[] valores)
    {
        var comando = new SqlTextBuilder().Adicionar(sql);
        for (int i = 0; i < valores.Length; i++)
            comando.AdicionarParametro("@v" + i, valores[i]);
        comando.Executar(db);
    }

    private record Pessoa
    {
        public int Oid { get; set; }
        public string Nome { get; set; }
    }

    [Fact]
    public void Condicao_so_filtra_quando_o_valor_foi_informado_e_passa_o_valor_como_parametro()
    {
        using var db = BancoDeTestes.NovoContexto();
        using var transacao = db.Database.BeginTransaction();
        Inserir(db, "INSERT INTO PESSOA_R (OID, NOME) VALUES (91001, 'Ana O''Neil'), (91002, 'Bruno')");

        SqlTextBuilder Consulta(string? nome) => new SqlTextBuilder()
            .Adicionar("SELECT OID, NOME FROM PESSOA_R")
            .Adicionar("WHERE OID BETWEEN 91001 AND 91002")
            .AdicionarAndCondicao("NOME", nome, "LIKE")
            .Adicionar("ORDER BY OID");

        var filtrada = Consulta("O'Neil");
        Assert.DoesNotContain("O'Neil", filtrada.Texto);
        Assert.Contains("%O'Neil%", filtrada.ParametrosSql.Values);
        Assert.Equal(new[] { 91001 }, filtrada.BuscarDados<Pessoa>(db).Select(p => p.Oid));

        var semFiltro = Consulta("  ");
        Assert.Empty(semFiltro.ParametrosSql);
        Assert.Equal(new[] { 91001, 91002 }, semFiltro.BuscarDados<Pessoa>(db).Select(p => p.Oid));
    }

    [Fact]
    public void Paginacao_devolve_a_pagina_pedida_e_os_totais()
    {
        using var db = BancoDeTestes.NovoContexto();
        using var transacao = db.Database.BeginTransaction();
        for (int oid = 92001; oid <= 92005; oid++)
            Inserir(db, "INSERT INTO PESSOA_R (OID, NOME) VALUES (@v0, @v1)", oid, "Pessoa " + oid);

        var pagina = new SqlTextBuilder()
            .Adicionar("SELECT OID, NOME FROM PESSOA_R")
            .Adicionar("WHERE OID BETWEEN 92001 AND 92005")
            .Adicionar("ORDER BY OID DESC")
            .BuscarDadosPaginados<Pessoa>(2, 2, db);

        Assert.Equal((2, 2, 5, 3), (pagina.ActualPage, pagina.PageSize, pagina.RowsCount, pagina.PageCount));
        Assert.Equal(new[] { 92003, 92002 }, pagina.Entities.Select(p => p.Oid));
    }

    [Fact]
    public void ObterColuna_le_um_valor_e_da_texto_vazio_sem_linha()
    {
        using var db = BancoDeTestes.NovoContexto();
        using var transacao = db.Database.BeginTransaction();
        Inserir(db, "INSERT INTO TPO_R (OID, HIERARQUIANUMERO) VALUES (93001, '1.102')");

        Assert.Equal("1.102", ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", 93001, db));
        Assert.Equal(93001, ExecutarSQL.ObterColuna<int>("OID", "TPO_R", "HIERARQUIANUMERO", "1.102", db));
        Assert.Equal("", ExecutarSQL.ObterColuna<string>("HIERARQUIANUMERO", "TPO_R", "OID", 93002, db));
    }
}
