/*
 * Runs every fiscal XML extractor on small fixture documents and asserts the fields each one
 * reads, reaching each extractor through its file, stream or text entry point. A theory checks
 * that model identification labels each fixture and a few inline documents. The COM-facing NF-e
 * and NFS-e importers are read as well, and they expose DateTime values and arrays. A single table
 * of delegates, keyed by model name, drives the error theory: each model gets four bad inputs, and
 * each input reaches the entry point that suits it.
 */
using Enterprise.Utilitarios.CTeImporter;
using Enterprise.Utilitarios.CTeOSImporter;
using Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NF3eImporter;
using Enterprise.Utilitarios.NFAgImporter;
using Enterprise.Utilitarios.NFComImporter;
using Enterprise.Utilitarios.NFeImporter;
using Enterprise.Utilitarios.NFeImporter.ComInterop;
using Enterprise.Utilitarios.NFSeImporter;
using Enterprise.Utilitarios.NFSeImporter.ComInterop;
using Enterprise.Utilitarios.NFSeImporter.Contracts;
using Xunit;

namespace Enterprise.Tests.Utilitarios;

/// <summary>
/// The 002 extractors on small hand-made documents (Dados/). Each extractor is read through one
/// entry point here (file, stream or text); the error theory reaches the other two.
/// </summary>
public class ExtratoresXmlTests
{
    /// <summary>
    /// DateTimeOffset equality compares instants, so the expected 10:00 at −03:00 equals 13:00 UTC
    /// whatever offset the extractor keeps.
    /// </summary>
    private static readonly TimeSpan Brasilia = TimeSpan.FromHours(-3);

    /// <summary>
    /// Fixture files sit under Utilitarios/Dados in the test output folder; for inline XML the
    /// identification theory later replaces this path.
    /// </summary>
    private static string Dados(string nome) => Path.Combine(AppContext.BaseDirectory, "Utilitarios", "Dados", nome);

    [Fact]
    public void NFe_PeloArquivo()
    {
        var nota = new NFeXmlExtractor().ExtractFromFile(Dados("nfe.xml"));

        Assert.Equal("35240512345678000195550010000012341000012345", nota.ChaveAcesso);
        Assert.Equal(("1234", "1", "1"), (nota.Numero, nota.TipoOperacao, nota.FinalidadeEmissao));
        Assert.Equal(new DateTimeOffset(2024, 5, 10, 10, 0, 0, Brasilia), nota.DataEmissao);
        Assert.Equal("Fornecedor Exemplo Ltda", nota.Emitente?.RazaoSocial);
        Assert.Equal("RJ", nota.Destinatario?.Endereco?.Uf);
        // Items compare in order as tuples; the second item has no ICMS value and must read as
        // null, not zero.
        Assert.Equal(new (int, string?, decimal?, decimal?)[] { (1, "P001", 100.00m, 12.00m), (2, "P002", 25.50m, null) },
            nota.Itens.Select(i => (i.NumeroItem, i.CodigoProduto, i.ValorTotalProduto, i.Impostos?.Icms?.Valor)));
        Assert.Equal("ICMSSN102", nota.Itens[1].Impostos?.Icms?.Variante);
        Assert.Equal(125.50m, nota.Totais?.ValorTotalNota);
        Assert.Equal("35240412345678000195550010000011111000011111", Assert.Single(nota.DocumentosReferenciados).ChaveAcesso);
        // DataVencimento is nullable, so the expected sequence is a DateOnly? array.
        Assert.Equal(new DateOnly?[] { new(2024, 6, 10), new(2024, 7, 10) }, nota.Duplicatas.Select(d => d.DataVencimento));
        Assert.Equal("135240000001234", nota.Protocolo?.NumeroProtocolo);
        Assert.NotNull(nota.XmlOriginal);
    }

    [Fact]
    public void NFe_SemIde_LeOResto()
    {
        // No ide element: the key must still come from the Id without its "NFe" prefix, Numero is
        // null, the reference list is empty rather than null, and emit is still read.
        const string xml = """
            <NFe xmlns="http://www.portalfiscal.inf.br/nfe">
              <infNFe Id="NFe35240512345678000195550010000012341000012345"><emit><xNome>Fornecedor</xNome></emit></infNFe>
            </NFe>
            """;

        var nota = new NFeXmlExtractor().Extract(xml);

        Assert.Equal("35240512345678000195550010000012341000012345", nota.ChaveAcesso);
        Assert.Null(nota.Numero);
        Assert.Empty(nota.DocumentosReferenciados);
        Assert.Equal("Fornecedor", nota.Emitente?.RazaoSocial);
    }

    [Fact]
    public void CTe_PeloStream()
    {
        using var fluxo = File.OpenRead(Dados("cte.xml"));
        var cte = new CTeXmlExtractor().Extract(fluxo);

        Assert.Equal("35240511222333000144570010000005671000005678", cte.ChaveAcesso);
        Assert.Equal(("567", "SP", "RJ"), (cte.Numero, cte.UfInicio, cte.UfFim));
        Assert.Equal("Fornecedor Exemplo Ltda", cte.Remetente?.RazaoSocial);
        Assert.Equal("Rio de Janeiro", cte.Destinatario?.Endereco?.Municipio);
        Assert.Equal(350.00m, cte.Valores?.ValorTotalPrestacao);
        Assert.Equal(2, cte.Valores?.Componentes.Count);
        Assert.Equal(42.00m, cte.Icms?.Valor);
        // Decimal equality ignores scale, so 120.5m matches a value written as 120.50.
        Assert.Equal(new decimal?[] { 120.5m, 10m }, cte.Carga?.Quantidades.Select(q => q.Quantidade));
        Assert.Equal(new[] { "35240512345678000195550010000012341000012345", "35240512345678000195550010000012351000012350" },
            cte.DocumentosTransportados.Select(d => d.ChaveAcesso));
        Assert.Equal("12345678", cte.ModalRodoviario?.Rntrc);
        Assert.Single(cte.Duplicatas);
        // Unlike the NF-e read from a file, this stream read leaves XmlOriginal null.
        Assert.Null(cte.XmlOriginal);
    }

    [Fact]
    public void CTeOS_PeloTexto()
    {
        var cteOs = new CTeOSXmlExtractor().Extract(File.ReadAllText(Dados("cteos.xml")));

        // No protocol: the key comes from the Id without its "CTe" prefix.
        Assert.Equal("35240511222333000144670010000000891000000890", cteOs.ChaveAcesso);
        Assert.Equal(("89", "67"), (cteOs.Numero, cteOs.Modelo));
        Assert.Equal(new[] { "SP", "PR" }, cteOs.UfsPercurso);
        Assert.Equal("Cliente Exemplo SA", cteOs.Tomador?.RazaoSocial);
        Assert.Equal("RJ", cteOs.Tomador?.Endereco?.Uf);
        Assert.Equal(216.00m, cteOs.Icms?.Valor);
        Assert.Equal("Fretamento eventual", cteOs.InfoServico?.DescricaoServico);
        Assert.Equal("ABC1D23", cteOs.ModalRodoviario?.PlacaVeiculo);
        // Both duplicates have the same value and both must be present, in order.
        Assert.Equal(new decimal?[] { 900.00m, 900.00m }, cteOs.Duplicatas.Select(d => d.Valor));
    }

    [Fact]
    public void NFSe_PeloStream()
    {
        using var fluxo = File.OpenRead(Dados("nfse.xml"));
        var nota = new NFSeXmlExtractor().Extract(fluxo);

        // The NFS-e key is longer than the 44-digit keys of the other models.
        Assert.Equal("35503082212345678000195000000000004224051234567890", nota.ChaveAcesso);
        Assert.Equal(("42", "1.00"), (nota.Numero, nota.VersaoLayout));
        Assert.Equal("Prestadora de Servicos Ltda", nota.Emitente?.RazaoSocial);
        Assert.Equal("SP", nota.Emitente?.Endereco?.Uf);
        Assert.Equal(40.00m, nota.ValoresCalculados?.ValorIssqn);
        Assert.Equal("Cliente Exemplo SA", nota.Dps?.Tomador?.RazaoSocial);
        Assert.Equal("3304557", nota.Dps?.Tomador?.Endereco?.CodigoMunicipio);
        Assert.Equal("115013000", nota.Dps?.Servico?.CodigoServico?.CodigoNbs);
        Assert.Equal(new[] { "IT-1", "IT-2" }, nota.Dps?.Servico?.InformacoesComplementares?.ItensPedido);
        Assert.Equal(1000.00m, nota.Dps?.Valores?.ServicoPrestado?.ValorServico);
        // Deduction documents keep their document order; the first one carries the NF-e key
        // checked on the next line.
        Assert.Equal(new decimal?[] { 150.00m, 50.00m }, nota.Dps?.Valores?.DeducaoReducao?.Documentos.Select(d => d.ValorDeducaoReducao));
        Assert.Equal("35240512345678000195550010000012341000012345", nota.Dps?.Valores?.DeducaoReducao?.Documentos[0].ChaveNFe);
    }

    [Fact]
    public void NFAg_PeloArquivo()
    {
        var nota = new NFAgXmlExtractor().ExtractFromFile(Dados("nfag.xml"));

        Assert.Equal("35240544555666000177750010000031001000031009", nota.ChaveAcesso);
        Assert.Equal(("3100", "75"), (nota.Numero, nota.Modelo));
        Assert.Equal("Companhia de Saneamento Exemplo", nota.Emitente?.RazaoSocial);
        Assert.Equal("98765432000110", nota.Destinatario?.Cnpj);
        // Item totals 90 + 60 give the 150.00 note total asserted two lines below.
        Assert.Equal(new (int, string?, decimal?, decimal?)[] { (1, "AGUA", 20m, 90.00m), (2, "ESGOTO", 20m, 60.00m) },
            nota.Itens.Select(i => (i.NumeroItem, i.CodigoProduto, i.Quantidade, i.ValorTotal)));
        Assert.Equal("ICMS40", nota.Itens[0].Icms?.Variante);
        Assert.Equal(150.00m, nota.Totais?.ValorTotalNota);
        Assert.Equal(new DateOnly(2024, 6, 5), nota.Faturamento?.DataVencimento);
    }

    [Fact]
    public void NFCom_PeloStream()
    {
        using var fluxo = File.OpenRead(Dados("nfcom.xml"));
        var nota = new NFComXmlExtractor().Extract(fluxo);

        Assert.Equal("35240533444555000166620010000078901000078905", nota.ChaveAcesso);
        Assert.Equal(("7890", "0"), (nota.Numero, nota.FinalidadeEmissao));
        Assert.Equal("Telecom Exemplo SA", nota.Emitente?.RazaoSocial);
        Assert.Equal(new (string?, string?)[] { ("1133335555", "35"), ("2133336666", "33") },
            nota.Assinante?.TerminaisAdicionais.Select(t => (t.Numero, t.CodigoUf)));
        // Items 100 + 50 give the 150.00 total, and ICMS 25 + 12.50 gives the 37.50 asserted
        // below.
        Assert.Equal(new (string?, decimal?, decimal?)[] { ("INT", 100.00m, 25.00m), ("TEL", 50.00m, 12.50m) },
            nota.Itens.Select(i => (i.CodigoProduto, i.ValorProduto, i.Impostos?.Icms?.Valor)));
        // The null-forgiving operator requires the first item's tax group to exist; Assert.Single
        // then requires exactly one destination-state entry.
        Assert.Equal("33", Assert.Single(nota.Itens[0].Impostos!.IcmsUfDestino).CodigoUfDestino);
        Assert.Equal((150.00m, 37.50m), (nota.Totais?.ValorTotalNota, nota.Totais?.ValorIcms));
        Assert.Equal(new DateOnly(2024, 6, 10), nota.Faturamento?.DataVencimento);
        Assert.Equal("335240000007890", nota.Protocolo?.NumeroProtocolo);
    }

    [Fact]
    public void NF3e_PeloTexto()
    {
        var nota = new NF3eXmlExtractor().Extract(File.ReadAllText(Dados("nf3e.xml")));

        Assert.Equal("35240522333444000155660010000045601000045601", nota.ChaveAcesso);
        Assert.Equal(("4560", "1"), (nota.Numero, nota.FinalidadeEmissao));
        Assert.Equal("1130000000", nota.Emitente?.Telefone);
        Assert.Equal("UC-778899", nota.Acessante?.CodigoUnidadeConsumidora);
        Assert.Equal("01", Assert.Single(nota.Medidores).NumeroMedidor);
        // Items 200 + 150 give the 350.00 note total, with ICMS 36 and 27 per item.
        Assert.Equal(new (string?, decimal?, decimal?)[] { ("TE", 200.00m, 36.00m), ("TUSD", 150.00m, 27.00m) },
            nota.Itens.Select(i => (i.CodigoProduto, i.ValorTotal, i.Icms?.Valor)));
        Assert.Equal(350.00m, nota.Totais?.ValorTotalNota);
        Assert.Equal(new[] { "Leitura real", "Bandeira verde" }, nota.InformacoesComplementares);
        Assert.Equal(new DateOnly(2024, 6, 1), nota.Faturamento?.DataVencimento);
    }

    /// <summary>
    /// Each case is either a fixture name or inline XML. FinalidadeEmissao is expected only for
    /// NF-e and NFC-e. The model-65 NF-e is expected as NFCe, and a namespace that differs only by
    /// a trailing slash must give Desconhecido.
    /// </summary>
    [Theory]
    [InlineData("nfe.xml", ModeloDocumentoFiscalXml.NFe, "1")]
    [InlineData("cte.xml", ModeloDocumentoFiscalXml.CTe, null)]
    [InlineData("cteos.xml", ModeloDocumentoFiscalXml.CTeOS, null)]
    [InlineData("nfse.xml", ModeloDocumentoFiscalXml.NFSeNacional, null)]
    [InlineData("nfag.xml", ModeloDocumentoFiscalXml.NFAg, null)]
    [InlineData("nfcom.xml", ModeloDocumentoFiscalXml.NFCom, null)]
    [InlineData("nf3e.xml", ModeloDocumentoFiscalXml.NF3e, null)]
    [InlineData("""<NFe xmlns="http://www.portalfiscal.inf.br/nfe"><infNFe><ide><mod>65</mod><serie>1</serie><finNFe>1</finNFe></ide></infNFe></NFe>""", ModeloDocumentoFiscalXml.NFCe, "1")]
    [InlineData("""<MDFe xmlns="http://www.portalfiscal.inf.br/mdfe"/>""", ModeloDocumentoFiscalXml.MDFe, null)]
    [InlineData("""<NFe xmlns="http://www.portalfiscal.inf.br/nfe/"/>""", ModeloDocumentoFiscalXml.Desconhecido, null)]
    public void Identificacao_DizOModelo(string arquivoOuXml, ModeloDocumentoFiscalXml esperado, string? finalidade)
    {
        var caminho = Dados(arquivoOuXml);
        // Inline XML is recognised by its leading '<' and written to a uniquely named temp file,
        // because Executar takes a path.
        if (arquivoOuXml.StartsWith('<'))
        {
            caminho = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");
            File.WriteAllText(caminho, arquivoOuXml);
        }

        var info = new IdentificarModeloDocumentoFiscalXml().Executar(caminho);

        // One tuple comparison reports both model and purpose in a single failure.
        Assert.Equal((esperado, finalidade), (info.Modelo, info.FinalidadeEmissao));
    }

    [Fact]
    public void NFeCom_DaANotaPelasPropriedades()
    {
        // COM-facing importer reached through its text entry point; it returns arrays and DateTime
        // instead of lists and DateTimeOffset.
        var nota = new NFeImportadorCom().ExtrairDeXml(File.ReadAllText(Dados("nfe.xml")));

        Assert.Equal(("35240512345678000195550010000012341000012345", "1234", (object?)35),
            (nota.ChaveAcesso, nota.Numero, nota.CodigoUf));
        // No offset here: the expected value is the same 10:00 clock time that the NF-e test reads
        // at −03:00.
        Assert.Equal(new DateTime(2024, 5, 10, 10, 0, 0), nota.DataEmissao);
        Assert.Equal("Fornecedor Exemplo Ltda", nota.Emitente?.RazaoSocial);
        Assert.Equal((2, 2, 1), (nota.Itens.Length, nota.Duplicatas.Length, nota.Pagamentos.Length));
        Assert.Single(nota.Transporte!.Volumes);
        Assert.Equal(new DateTime(2024, 5, 10, 10, 1, 0), nota.Protocolo?.DataRecebimento);
    }

    [Fact]
    public void NFSeCom_DaANotaPelasPropriedades()
    {
        // File entry point of the NFS-e COM importer.
        var nota = new NFSeImportadorCom().ExtrairDeArquivo(Dados("nfse.xml"));

        Assert.Equal(("42", "987654"), (nota.Numero, nota.NumeroDfse));
        Assert.Equal(new DateTime(2024, 5, 12, 9, 0, 0), nota.DataProcessamento);
        // The competence date comes back as a DateTime at midnight.
        Assert.Equal(new DateTime(2024, 5, 12), nota.Dps?.DataCompetencia);
        Assert.Equal("010701", nota.Dps?.Servico?.CodigoServico?.CodigoTributacaoNacional);
        Assert.Equal(2, nota.Dps?.Valores?.DeducaoReducao?.Documentos.Length);
        // IsType demands the exact type, so a subclass in the array would fail.
        Assert.IsType<DocumentoDeducaoNFSe>(nota.Dps?.Valores?.DeducaoReducao?.Documentos[1]);
        Assert.NotNull(nota.XmlOriginal);
    }

    /// <summary>
    /// Each model maps to its three entry points; the delegate type picks the Extract overload
    /// (Stream or string). Every delegate binds its own extractor instance.
    /// </summary>
    private static readonly Dictionary<string, (Func<string, object> Arquivo, Func<Stream, object> Fluxo, Func<string, object> Texto)> Extratores = new()
    {
        ["NF-e"] = (new NFeXmlExtractor().ExtractFromFile, new NFeXmlExtractor().Extract, new NFeXmlExtractor().Extract),
        ["CT-e"] = (new CTeXmlExtractor().ExtractFromFile, new CTeXmlExtractor().Extract, new CTeXmlExtractor().Extract),
        ["CT-e OS"] = (new CTeOSXmlExtractor().ExtractFromFile, new CTeOSXmlExtractor().Extract, new CTeOSXmlExtractor().Extract),
        ["NFS-e"] = (new NFSeXmlExtractor().ExtractFromFile, new NFSeXmlExtractor().Extract, new NFSeXmlExtractor().Extract),
        ["NFAg"] = (new NFAgXmlExtractor().ExtractFromFile, new NFAgXmlExtractor().Extract, new NFAgXmlExtractor().Extract),
        ["NFCom"] = (new NFComXmlExtractor().ExtractFromFile, new NFComXmlExtractor().Extract, new NFComXmlExtractor().Extract),
        ["NF3e"] = (new NF3eXmlExtractor().ExtractFromFile, new NF3eXmlExtractor().Extract, new NF3eXmlExtractor().Extract),
    };

    /// <summary>
    /// Seven models times four cases give 28 rows; the rows carry only strings, and the theory
    /// looks the delegates up again by model name.
    /// </summary>
    public static TheoryData<string, string> CasosDeErro()
    {
        var casos = new TheoryData<string, string>();
        foreach (var modelo in Extratores.Keys)
            foreach (var caso in new[] { "texto vazio", "xml malformado", "arquivo ausente", "sem elemento de informações" })
                casos.Add(modelo, caso);
        return casos;
    }

    [Theory]
    [MemberData(nameof(CasosDeErro))]
    public void Extratores_RecusamEntradaInvalida(string modelo, string caso)
    {
        var (arquivo, fluxo, texto) = Extratores[modelo];
        // Each case uses one entry point: blank text through text, malformed bytes through the
        // stream, a missing path through the file, and a wrong root through text.
        Action ler = caso switch
        {
            "texto vazio" => () => texto(" \r\n "),
            "xml malformado" => () => fluxo(new MemoryStream("<infNFe><ide></infNFe>"u8.ToArray())),
            "arquivo ausente" => () => arquivo(Path.Combine(AppContext.BaseDirectory, "nao-existe.xml")),
            _ => () => texto("""<nota xmlns="http://www.portalfiscal.inf.br/nfe"><ide/></nota>"""),
        };

        // Record.Exception returns null when nothing is thrown, and IsType then fails.
        var erro = Record.Exception(ler);

        // Exact types: a missing file must surface as FileNotFoundException itself, and every
        // other case as DocumentoFiscalXmlException, not as a subclass or wrapper.
        Assert.IsType(caso == "arquivo ausente" ? typeof(FileNotFoundException) : typeof(DocumentoFiscalXmlException), erro);
    }
}
