/*
 * Reads a national-standard NFS-e XML document from a file path, a stream or a string and maps it
 * into a NotaFiscalServicoImportada object graph without writing anything. Each public entry point
 * builds an XDocument, wraps load or parse failures in DocumentoFiscalXmlException, and then calls
 * the private Extract(XDocument, string?). That method finds the first infNFSe element and passes
 * each child section to its own Extrair* method. Each section method returns null when its element
 * is absent. Leaf values are read through the Get* helpers, which turn a missing or unparseable
 * value into null instead of throwing. The only shared state is the static namespace Ns, which
 * qualifies every element lookup.
 */
using System.Globalization;
using System.Xml.Linq;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFSeImporter.Contracts;

namespace Enterprise.Utilitarios.NFSeImporter;

/// <summary>
/// Extrai os dados da Nota Fiscal de Serviços Eletrônica (NFS-e padrão nacional) contidos em um arquivo XML.
/// </summary>
/// <remarks>
/// Apenas leitura: este componente não grava nada em nenhuma tabela.
/// </remarks>
public sealed class NFSeXmlExtractor
{
    /// <summary>
    /// Every element lookup is qualified with this namespace. Elements in any other namespace, or
    /// in none, are never found, so such a document fails with the missing-infNFSe exception.
    /// Attributes such as Id and versao are read without a namespace.
    /// </summary>
    private static readonly XNamespace Ns = XNamespace.Get("http://www.sped.fazenda.gov.br/nfse");

    /// <summary>
    /// Extrai os dados da NFS-e de um arquivo XML localizado no caminho informado.
    /// </summary>
    public NotaFiscalServicoImportada ExtractFromFile(string caminhoArquivo)
    {
        // File.Exists also returns false for a null, empty or invalid path and for a file the
        // process cannot access. Those cases therefore surface as FileNotFoundException rather
        // than ArgumentNullException or an access error.
        if (!File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Arquivo XML de NFS-e não encontrado.", caminhoArquivo);
        }

        // The whole file is read as text so that the string overload is used. That overload keeps
        // the exact text in XmlOriginal, which the stream overload does not. ReadAllText chooses
        // the encoding from a byte-order mark and otherwise decodes as UTF-8.
        string xml = File.ReadAllText(caminhoArquivo);
        // A file that is empty or contains only whitespace is rejected by the string overload with
        // DocumentoFiscalXmlException, not FileNotFoundException.
        return Extract(xml);
    }

    /// <summary>
    /// Extrai os dados da NFS-e a partir de um stream contendo o XML do arquivo.
    /// </summary>
    public NotaFiscalServicoImportada Extract(Stream xmlStream)
    {
        // A null stream is the one failure here that is not wrapped in
        // DocumentoFiscalXmlException.
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument documento;
        try
        {
            // Loading starts at the stream's current position. The stream is not disposed here, so
            // the caller keeps ownership of it.
            documento = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            // Every exception from Load is wrapped, including I/O errors raised while reading the
            // stream, not only malformed XML. The original exception is kept as InnerException.
            throw new DocumentoFiscalXmlException("Falha ao carregar o XML da NFS-e: conteúdo inválido.", ex);
        }

        // The stream's text is not kept, so XmlOriginal is always null for callers that use this
        // overload.
        return Extract(documento, xmlOriginal: null);
    }

    /// <summary>
    /// Extrai os dados da NFS-e a partir do conteúdo do arquivo XML (texto).
    /// </summary>
    public NotaFiscalServicoImportada Extract(string xmlContent)
    {
        // Null, empty and whitespace-only input are rejected before parsing, so the parser never
        // sees them.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new DocumentoFiscalXmlException("O conteúdo XML informado está vazio.");
        }

        XDocument documento;
        try
        {
            // Parse takes the text as it is, so an encoding declaration inside the XML has no
            // effect on how it is read.
            documento = XDocument.Parse(xmlContent);
        }
        catch (Exception ex)
        {
            // Any parse exception becomes DocumentoFiscalXmlException, with the original exception
            // as InnerException, so callers handle a single exception type for bad content.
            throw new DocumentoFiscalXmlException("Falha ao interpretar o XML da NFS-e: conteúdo inválido.", ex);
        }

        // The exact input text is passed on and stored as XmlOriginal, not a re-serialized copy of
        // the parsed document.
        return Extract(documento, xmlContent);
    }

    /// <summary>
    /// This is the shared core for all entry points. It needs only a parsed document and never
    /// touches files or streams. Everything except the missing-infNFSe case degrades to null or
    /// empty values instead of throwing.
    /// </summary>
    private NotaFiscalServicoImportada Extract(XDocument documento, string? xmlOriginal)
    {
        // Descendants lets infNFSe sit under any wrapper element at any depth. When several exist,
        // only the first in document order is read and the rest are ignored.
        XElement infNFSe = documento.Descendants(Ns + "infNFSe").FirstOrDefault()
            ?? throw new DocumentoFiscalXmlException("XML informado não contém o elemento <infNFSe>; não é uma NFS-e (padrão nacional) válida.");

        // The four section elements are direct children of infNFSe. A missing one becomes null,
        // and the matching property of the result is null. infDPS is found only when both DPS and
        // its child infDPS exist.
        XElement? emit = infNFSe.Element(Ns + "emit");
        XElement? valores = infNFSe.Element(Ns + "valores");
        XElement? ibscbs = infNFSe.Element(Ns + "IBSCBS");
        XElement? infDPS = infNFSe.Element(Ns + "DPS")?.Element(Ns + "infDPS");

        // Return messages are collected from the whole document, not only from inside infNFSe. The
        // result is an empty list, never null, when there are none. Each message field is null
        // when its child tag is missing.
        List<MensagemRetornoNFSe> mensagens = documento.Descendants(Ns + "MensagemRetorno")
            .Select(m => new MensagemRetornoNFSe
            {
                Codigo = GetString(m, "Codigo"),
                Mensagem = GetString(m, "Mensagem"),
                Correcao = GetString(m, "Correcao")
            })
            .ToList();

        // VersaoLayout comes from the versao attribute on infNFSe's parent element, and is null
        // when the parent has no such attribute. Every other scalar is the trimmed text of a
        // direct child of infNFSe, or null when absent.
        return new NotaFiscalServicoImportada
        {
            ChaveAcesso = ExtrairChaveAcesso(infNFSe),
            VersaoLayout = (string?)infNFSe.Parent?.Attribute("versao"),
            DescricaoLocalEmissao = GetString(infNFSe, "xLocEmi"),
            DescricaoLocalPrestacao = GetString(infNFSe, "xLocPrestacao"),
            Numero = GetString(infNFSe, "nNFSe"),
            CodigoLocalIncidencia = GetString(infNFSe, "cLocIncid"),
            DescricaoLocalIncidencia = GetString(infNFSe, "xLocIncid"),
            DescricaoTributacaoNacional = GetString(infNFSe, "xTribNac"),
            DescricaoTributacaoMunicipal = GetString(infNFSe, "xTribMun"),
            DescricaoNbs = GetString(infNFSe, "xNBS"),
            VersaoAplicativo = GetString(infNFSe, "verAplic"),
            AmbienteGerador = GetString(infNFSe, "ambGer"),
            TipoEmissao = GetString(infNFSe, "tpEmis"),
            StatusCodigo = GetString(infNFSe, "cStat"),
            DataProcessamento = GetDateTimeOffset(infNFSe, "dhProc"),
            NumeroDfse = GetString(infNFSe, "nDFSe"),
            Emitente = ExtrairEmitente(emit),
            OutrasInformacoes = GetString(infNFSe, "xOutInf"),
            ValoresCalculados = ExtrairValoresCalculados(valores),
            IbsCbsCalculado = ExtrairIbsCbsCalculado(ibscbs),
            Dps = ExtrairDps(infDPS),
            Mensagens = mensagens,
            XmlOriginal = xmlOriginal
        };
    }

    // ----------------------------------------------------------------
    // infNFSe
    // ----------------------------------------------------------------

    private static string ExtrairChaveAcesso(XElement infNFSe)
    {
        // O atributo Id traz o prefixo "NFS" seguido da chave de acesso.
        string? id = (string?)infNFSe.Attribute("Id");
        // A missing or blank Id yields an empty string, not null. ChaveAcesso is the only string
        // property here that never comes back null.
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        // The prefix check ignores case, so both "NFS123" and "nfs123" become "123". An Id without
        // the prefix is returned unchanged. Only the first three characters are removed, and
        // surrounding whitespace is not trimmed.
        return id.StartsWith("NFS", StringComparison.OrdinalIgnoreCase)
            ? id[3..]
            : id;
    }

    /// <summary>
    /// Returns null when emit is absent. The result then has no Emitente at all, rather than an
    /// object whose fields are all null.
    /// </summary>
    private static EmitenteNFSe? ExtrairEmitente(XElement? emit)
    {
        if (emit is null)
        {
            return null;
        }

        // Both CNPJ and CPF are read. Whichever tag the document does not carry is left null, and
        // neither is preferred over the other.
        return new EmitenteNFSe
        {
            Cnpj = GetString(emit, "CNPJ"),
            Cpf = GetString(emit, "CPF"),
            InscricaoMunicipal = GetString(emit, "IM"),
            RazaoSocial = GetString(emit, "xNome"),
            NomeFantasia = GetString(emit, "xFant"),
            Endereco = ExtrairEnderecoEmitente(emit.Element(Ns + "enderNac")),
            Telefone = GetString(emit, "fone"),
            Email = GetString(emit, "email")
        };
    }

    /// <summary>
    /// The emitter's address uses enderNac, where cMun and UF sit directly beside the street
    /// fields. It therefore does not go through ExtrairEndereco, which splits national and foreign
    /// data into endNac and endExt and has no UF field.
    /// </summary>
    private static EnderecoNFSe? ExtrairEnderecoEmitente(XElement? enderNac)
    {
        if (enderNac is null)
        {
            return null;
        }

        return new EnderecoNFSe
        {
            Logradouro = GetString(enderNac, "xLgr"),
            Numero = GetString(enderNac, "nro"),
            Complemento = GetString(enderNac, "xCpl"),
            Bairro = GetString(enderNac, "xBairro"),
            CodigoMunicipio = GetString(enderNac, "cMun"),
            Uf = GetString(enderNac, "UF"),
            Cep = GetString(enderNac, "CEP")
        };
    }

    /// <summary>
    /// Returns null when the calculated valores group is absent.
    /// </summary>
    private static ValoresCalculadosNFSe? ExtrairValoresCalculados(XElement? valores)
    {
        if (valores is null)
        {
            return null;
        }

        // Each decimal is null when its tag is missing or not a valid invariant-culture number.
        // Parse failures are never thrown. tpBM is kept as raw text.
        return new ValoresCalculadosNFSe
        {
            ValorCalculadoDeducaoReducao = GetDecimal(valores, "vCalcDR"),
            TipoBeneficioMunicipal = GetString(valores, "tpBM"),
            ValorCalculadoBeneficioMunicipal = GetDecimal(valores, "vCalcBM"),
            BaseCalculo = GetDecimal(valores, "vBC"),
            AliquotaAplicada = GetDecimal(valores, "pAliqAplic"),
            ValorIssqn = GetDecimal(valores, "vISSQN"),
            ValorTotalRetencoes = GetDecimal(valores, "vTotalRet"),
            ValorLiquido = GetDecimal(valores, "vLiq")
        };
    }

    /// <summary>
    /// Extrai a seção IBSCBS com os valores CALCULADOS.
    /// </summary>
    private static IbsCbsCalculadoNFSe? ExtrairIbsCbsCalculado(XElement? ibscbs)
    {
        // Returns null when infNFSe has no IBSCBS group, so IbsCbsCalculado is null on the result.
        if (ibscbs is null)
        {
            return null;
        }

        // valores and its fed child are looked up as direct children. gIBS, gCBS, gTribRegular and
        // gTribCompraGov are searched at any depth inside IBSCBS. For those four, nesting does not
        // matter, and only the first match in document order is used.
        XElement? valoresEl = ibscbs.Element(Ns + "valores");
        XElement? valoresFed = valoresEl?.Element(Ns + "fed");
        XElement? gIbs = ibscbs.Descendants(Ns + "gIBS").FirstOrDefault();
        XElement? gIbsCredPres = gIbs?.Element(Ns + "gIBSCredPres");
        XElement? gIbsUfTot = gIbs?.Element(Ns + "gIBSUFTot");
        XElement? gIbsMunTot = gIbs?.Element(Ns + "gIBSMunTot");
        XElement? gCbs = ibscbs.Descendants(Ns + "gCBS").FirstOrDefault();
        XElement? gCbsCredPres = gCbs?.Element(Ns + "gCBSCredPres");
        XElement? tribRegular = ibscbs.Descendants(Ns + "gTribRegular").FirstOrDefault();
        XElement? tribCompraGov = ibscbs.Descendants(Ns + "gTribCompraGov").FirstOrDefault();

        // TotalIbs and TotalCbs are always created, even when gIBS or gCBS is missing; in that
        // case their properties are all null. AliquotaCbs, TributacaoRegular and
        // TributoCompraGovernamental are null when their elements are absent. vTotNF is taken from
        // the first descendant found anywhere under IBSCBS.
        return new IbsCbsCalculadoNFSe
        {
            CodigoLocalidadeIncidencia = GetString(ibscbs, "cLocalidadeIncid"),
            DescricaoLocalidadeIncidencia = GetString(ibscbs, "xLocalidadeIncid"),
            PercentualRedutor = GetDecimal(ibscbs, "pRedutor"),
            BaseCalculo = GetDecimal(valoresEl, "vBC"),
            ValorReembolsoRepasseRessarcimento = GetDecimal(valoresEl, "vCalcReeRepRes"),
            AliquotaUf = ExtrairAliquotaPorTag(valoresEl, "pIBSUF", "pRedAliqUF", "pAliqEfetUF"),
            AliquotaMunicipal = ExtrairAliquotaPorTag(valoresEl, "pIBSMun", "pRedAliqMun", "pAliqEfetMun"),
            AliquotaCbs = valoresFed is not null
                ? new AliquotaIbsCbsNFSe
                {
                    Aliquota = GetDecimal(valoresFed, "pCBS"),
                    PercentualReducaoAliquota = GetDecimal(valoresFed, "pRedAliqCBS"),
                    AliquotaEfetiva = GetDecimal(valoresFed, "pAliqEfetCBS")
                }
                : null,
            TotalIbs = new TotalIbsNFSe
            {
                ValorTotalNotaComTributosPorFora = GetDecimalDescendant(ibscbs, "vTotNF"),
                ValorTotal = GetDecimal(gIbs, "vIBSTot"),
                AliquotaCreditoPresumido = GetDecimal(gIbsCredPres, "pCredPresIBS"),
                ValorCreditoPresumido = GetDecimal(gIbsCredPres, "vCredPresIBS"),
                ValorDiferidoUf = GetDecimal(gIbsUfTot, "vDifUF"),
                ValorUf = GetDecimal(gIbsUfTot, "vIBSUF"),
                ValorDiferidoMunicipal = GetDecimal(gIbsMunTot, "vDifMun"),
                ValorMunicipal = GetDecimal(gIbsMunTot, "vIBSMun")
            },
            TotalCbs = new TotalCbsNFSe
            {
                AliquotaCreditoPresumido = GetDecimal(gCbsCredPres, "pCredPresCBS"),
                ValorCreditoPresumido = GetDecimal(gCbsCredPres, "vCredPresCBS"),
                ValorDiferido = GetDecimal(gCbs, "vDifCBS"),
                Valor = GetDecimal(gCbs, "vCBS")
            },
            TributacaoRegular = tribRegular is not null
                ? new TributacaoRegularCalculadaNFSe
                {
                    AliquotaEfetivaUf = GetDecimal(tribRegular, "pAliqEfeRegIBSUF"),
                    ValorUf = GetDecimal(tribRegular, "vTribRegIBSUF"),
                    AliquotaEfetivaMunicipal = GetDecimal(tribRegular, "pAliqEfeRegIBSMun"),
                    ValorMunicipal = GetDecimal(tribRegular, "vTribRegIBSMun"),
                    AliquotaEfetivaCbs = GetDecimal(tribRegular, "pAliqEfeRegCBS"),
                    ValorCbs = GetDecimal(tribRegular, "vTribRegCBS")
                }
                : null,
            TributoCompraGovernamental = tribCompraGov is not null
                ? new TributoCompraGovernamentalCalculadoNFSe
                {
                    AliquotaIbsUf = GetDecimal(tribCompraGov, "pIBSUF"),
                    ValorIbsUf = GetDecimal(tribCompraGov, "vIBSUF"),
                    AliquotaIbsMunicipal = GetDecimal(tribCompraGov, "pIBSMun"),
                    ValorIbsMunicipal = GetDecimal(tribCompraGov, "vIBSMun"),
                    AliquotaCbs = GetDecimal(tribCompraGov, "pCBS"),
                    ValorCbs = GetDecimal(tribCompraGov, "vCBS")
                }
                : null
        };
    }

    /// <summary>
    /// Le um grupo de tributo que apresenta alíquota, percentual de redução e alíquota efetiva,
    /// retornando <c>null</c> quando nenhum dos valores está presente.
    /// </summary>
    private static AliquotaIbsCbsNFSe? ExtrairAliquotaPorTag(XElement? valores, string tagAliquota, string tagPercentualReducao, string tagAliquotaEfetiva)
    {
        // Returns null when valores is missing, so callers can pass valoresEl without checking it
        // first.
        if (valores is null)
        {
            return null;
        }

        // The tags are searched at any depth under valores, so they may sit inside subgroups. If
        // only pIBSUF="0.10" is present, Aliquota is 0.10, the other two are null, and an object
        // is still returned.
        decimal? aliquota = GetDecimalDescendant(valores, tagAliquota);
        decimal? reducao = GetDecimalDescendant(valores, tagPercentualReducao);
        decimal? efetiva = GetDecimalDescendant(valores, tagAliquotaEfetiva);

        // An object whose three fields are all null is never returned. The property is null
        // instead, which is how the UF and municipal rates tell "absent" apart from "present but
        // empty".
        if (aliquota is null && reducao is null && efetiva is null)
        {
            return null;
        }

        return new AliquotaIbsCbsNFSe
        {
            Aliquota = aliquota,
            PercentualReducaoAliquota = reducao,
            AliquotaEfetiva = efetiva
        };
    }

    // ----------------------------------------------------------------
    // DPS/infDPS
    // ----------------------------------------------------------------

    private static DeclaracaoPrestacaoServicoNFSe? ExtrairDps(XElement? infDPS)
    {
        // Returns null when DPS or infDPS is missing, so Dps on the result is null.
        if (infDPS is null)
        {
            return null;
        }

        // The DPS valores element feeds two properties. ExtrairValoresServico reads its service
        // amounts, and its trib child goes to ExtrairTributacao. If valores is missing, both
        // properties become null.
        XElement? valores = infDPS.Element(Ns + "valores");

        // Identificador is the raw Id attribute, with no prefix removed, unlike
        // ExtrairChaveAcesso. VersaoLayout is read from the versao attribute on the DPS element.
        // DataCompetencia is date-only, and DataEmissao keeps its offset.
        return new DeclaracaoPrestacaoServicoNFSe
        {
            Identificador = (string?)infDPS.Attribute("Id"),
            VersaoLayout = (string?)infDPS.Parent?.Attribute("versao"),
            TipoAmbiente = GetString(infDPS, "tpAmb"),
            DataEmissao = GetDateTimeOffset(infDPS, "dhEmi"),
            VersaoAplicativo = GetString(infDPS, "verAplic"),
            Serie = GetString(infDPS, "serie"),
            Numero = GetString(infDPS, "nDPS"),
            DataCompetencia = GetDateOnly(infDPS, "dCompet"),
            TipoEmitente = GetString(infDPS, "tpEmit"),
            CodigoLocalEmissao = GetString(infDPS, "cLocEmi"),
            Substituicao = ExtrairSubstituicao(infDPS.Element(Ns + "subst")),
            Prestador = ExtrairPrestador(infDPS.Element(Ns + "prest")),
            Tomador = ExtrairTomador(infDPS.Element(Ns + "toma")),
            Intermediario = ExtrairIntermediario(infDPS.Element(Ns + "interm")),
            Servico = ExtrairServico(infDPS.Element(Ns + "serv")),
            Valores = ExtrairValoresServico(valores),
            Tributacao = ExtrairTributacao(valores?.Element(Ns + "trib")),
            IbsCbs = ExtrairIbsCbsDeclarado(infDPS.Element(Ns + "IBSCBS"))
        };
    }

    /// <summary>
    /// Returns null when the document does not replace another NFS-e.
    /// </summary>
    private static SubstituicaoNFSe? ExtrairSubstituicao(XElement? subst)
    {
        if (subst is null)
        {
            return null;
        }

        return new SubstituicaoNFSe
        {
            ChaveAcessoSubstituida = GetString(subst, "chSubstda"),
            CodigoMotivo = GetString(subst, "cMotivo"),
            DescricaoMotivo = GetString(subst, "xMotivo")
        };
    }

    /// <summary>
    /// Returns null when prest is absent.
    /// </summary>
    private static PrestadorNFSe? ExtrairPrestador(XElement? prest)
    {
        if (prest is null)
        {
            return null;
        }

        // regTrib exists only for the provider. It is the one extra part that sets this method
        // apart from the tomador and intermediario mappings.
        XElement? regTrib = prest.Element(Ns + "regTrib");

        // Every identifier tag (CNPJ, CPF, NIF, cNaoNIF, CAEPF) is read independently, and the
        // absent ones stay null. The address goes through ExtrairEndereco, so both national and
        // foreign fields may be filled.
        return new PrestadorNFSe
        {
            Cnpj = GetString(prest, "CNPJ"),
            Cpf = GetString(prest, "CPF"),
            Nif = GetString(prest, "NIF"),
            CodigoNaoNif = GetString(prest, "cNaoNIF"),
            Caepf = GetString(prest, "CAEPF"),
            InscricaoMunicipal = GetString(prest, "IM"),
            RazaoSocial = GetString(prest, "xNome"),
            Endereco = ExtrairEndereco(prest.Element(Ns + "end")),
            Telefone = GetString(prest, "fone"),
            Email = GetString(prest, "email"),
            RegimeTributacao = regTrib is not null
                ? new RegimeTributacaoNFSe
                {
                    SituacaoSimplesNacional = GetString(regTrib, "opSimpNac"),
                    RegimeApuracaoSimplesNacional = GetString(regTrib, "regApTribSN"),
                    RegimeEspecialTributacao = GetString(regTrib, "regEspTrib")
                }
                : null
        };
    }

    /// <summary>
    /// This has the same shape as the provider mapping but without the tax regime. It returns null
    /// when toma is absent.
    /// </summary>
    private static TomadorNFSe? ExtrairTomador(XElement? toma)
    {
        if (toma is null)
        {
            return null;
        }

        return new TomadorNFSe
        {
            Cnpj = GetString(toma, "CNPJ"),
            Cpf = GetString(toma, "CPF"),
            Nif = GetString(toma, "NIF"),
            CodigoNaoNif = GetString(toma, "cNaoNIF"),
            Caepf = GetString(toma, "CAEPF"),
            InscricaoMunicipal = GetString(toma, "IM"),
            RazaoSocial = GetString(toma, "xNome"),
            Endereco = ExtrairEndereco(toma.Element(Ns + "end")),
            Telefone = GetString(toma, "fone"),
            Email = GetString(toma, "email")
        };
    }

    /// <summary>
    /// This has the same shape as the tomador mapping. It returns null when the document has no
    /// interm group.
    /// </summary>
    private static IntermediarioNFSe? ExtrairIntermediario(XElement? interm)
    {
        if (interm is null)
        {
            return null;
        }

        return new IntermediarioNFSe
        {
            Cnpj = GetString(interm, "CNPJ"),
            Cpf = GetString(interm, "CPF"),
            Nif = GetString(interm, "NIF"),
            CodigoNaoNif = GetString(interm, "cNaoNIF"),
            Caepf = GetString(interm, "CAEPF"),
            InscricaoMunicipal = GetString(interm, "IM"),
            RazaoSocial = GetString(interm, "xNome"),
            Endereco = ExtrairEndereco(interm.Element(Ns + "end")),
            Telefone = GetString(interm, "fone"),
            Email = GetString(interm, "email")
        };
    }

    /// <summary>
    /// This method is shared by the tomador, provider, intermediary, construction work, event,
    /// deduction supplier, recipient and property mappings. It returns null when the end element is
    /// absent.
    /// </summary>
    private static EnderecoNFSe? ExtrairEndereco(XElement? end)
    {
        if (end is null)
        {
            return null;
        }

        // Either endNac or endExt is expected. The one that is missing makes its fields null,
        // because GetString returns null for a null parent.
        XElement? endNac = end.Element(Ns + "endNac");
        XElement? endExt = end.Element(Ns + "endExt");

        return new EnderecoNFSe
        {
            Logradouro = GetString(end, "xLgr"),
            Numero = GetString(end, "nro"),
            Complemento = GetString(end, "xCpl"),
            Bairro = GetString(end, "xBairro"),
            CodigoMunicipio = GetString(endNac, "cMun"),
            Cep = GetString(endNac, "CEP"),
            CodigoPais = GetString(endExt, "cPais"),
            CodigoEnderecamentoPostal = GetString(endExt, "cEndPost"),
            Cidade = GetString(endExt, "xCidade"),
            EstadoProvinciaRegiao = GetString(endExt, "xEstProvReg")
        };
    }

    /// <summary>
    /// Returns null when serv is absent.
    /// </summary>
    private static ServicoNFSe? ExtrairServico(XElement? serv)
    {
        if (serv is null)
        {
            return null;
        }

        // Each optional subgroup is looked up once. Below, each one becomes null in the result
        // when its element is missing.
        XElement? locPrest = serv.Element(Ns + "locPrest");
        XElement? cServ = serv.Element(Ns + "cServ");
        XElement? obra = serv.Element(Ns + "obra");
        XElement? atvEvento = serv.Element(Ns + "atvEvento");
        XElement? infoCompl = serv.Element(Ns + "infoCompl");

        // ItensPedido flattens xItemPed from every gItemPed group, keeping document order and
        // trimming each value. An empty tag still adds an empty string. When there are no items
        // the list is empty, not null.
        return new ServicoNFSe
        {
            LocalPrestacao = locPrest is not null
                ? new LocalPrestacaoServicoNFSe
                {
                    CodigoLocalPrestacao = GetString(locPrest, "cLocPrestacao"),
                    CodigoPaisPrestacao = GetString(locPrest, "cPaisPrestacao")
                }
                : null,
            CodigoServico = cServ is not null
                ? new CodigoServicoNFSe
                {
                    CodigoTributacaoNacional = GetString(cServ, "cTribNac"),
                    CodigoTributacaoMunicipal = GetString(cServ, "cTribMun"),
                    DescricaoServico = GetString(cServ, "xDescServ"),
                    CodigoNbs = GetString(cServ, "cNBS"),
                    CodigoInternoContribuinte = GetString(cServ, "cIntContrib")
                }
                : null,
            ComercioExterior = ExtrairComercioExterior(serv.Element(Ns + "comExt")),
            Obra = obra is not null
                ? new ObraNFSe
                {
                    InscricaoImobiliariaFiscal = GetString(obra, "inscImobFisc"),
                    NumeroProcessoObra = GetString(obra, "nProcessoObra"),
                    Endereco = ExtrairEndereco(obra.Element(Ns + "end"))
                }
                : null,
            AtividadeEvento = atvEvento is not null
                ? new AtividadeEventoNFSe
                {
                    Nome = GetString(atvEvento, "xNome"),
                    DataInicio = GetDateOnly(atvEvento, "dtIni"),
                    DataFim = GetDateOnly(atvEvento, "dtFim"),
                    Endereco = ExtrairEndereco(atvEvento.Element(Ns + "end"))
                }
                : null,
            InformacoesComplementares = infoCompl is not null
                ? new InformacoesComplementaresServicoNFSe
                {
                    IdentificadorDocumentoTecnico = GetString(infoCompl, "idDocTec"),
                    DocumentoReferencia = GetString(infoCompl, "docRef"),
                    NumeroPedido = GetString(infoCompl, "xPed"),
                    ItensPedido = infoCompl.Elements(Ns + "gItemPed").Elements(Ns + "xItemPed")
                        .Select(x => x.Value.Trim())
                        .ToList(),
                    InformacoesLivres = GetString(infoCompl, "xInfComp")
                }
                : null
        };
    }

    /// <summary>
    /// Returns null when the service has no comExt group. vServMoeda is the only numeric field, and
    /// codes are kept as text.
    /// </summary>
    private static ComercioExteriorNFSe? ExtrairComercioExterior(XElement? comExt)
    {
        if (comExt is null)
        {
            return null;
        }

        return new ComercioExteriorNFSe
        {
            ModoPrestacao = GetString(comExt, "mdPrestacao"),
            VinculoPrestador = GetString(comExt, "vincPrest"),
            TipoMoeda = GetString(comExt, "tpMoeda"),
            ValorServicoMoeda = GetDecimal(comExt, "vServMoeda"),
            MecanismoApoioComexPrestador = GetString(comExt, "mecAFComexP"),
            MecanismoApoioComexTomador = GetString(comExt, "mecAFComexT"),
            VinculoMovimentacaoTemporariaBens = GetString(comExt, "movTempBens"),
            NumeroDeclaracaoImportacao = GetString(comExt, "nDI"),
            NumeroRegistroExportacao = GetString(comExt, "nRE"),
            IndicadorMdic = GetString(comExt, "mdic")
        };
    }

    /// <summary>
    /// Returns null when the DPS has no valores element.
    /// </summary>
    private static ValoresServicoNFSe? ExtrairValoresServico(XElement? valoresEl)
    {
        if (valoresEl is null)
        {
            return null;
        }

        // vServPrest and vDescCondIncond are optional groups. Each becomes null when absent, and
        // its amounts are parsed as invariant decimals.
        XElement? vServPrest = valoresEl.Element(Ns + "vServPrest");
        XElement? vDescCondIncond = valoresEl.Element(Ns + "vDescCondIncond");

        return new ValoresServicoNFSe
        {
            ServicoPrestado = vServPrest is not null
                ? new ValorServicoPrestadoNFSe
                {
                    ValorRecebido = GetDecimal(vServPrest, "vReceb"),
                    ValorServico = GetDecimal(vServPrest, "vServ")
                }
                : null,
            Desconto = vDescCondIncond is not null
                ? new DescontoServicoNFSe
                {
                    ValorIncondicionado = GetDecimal(vDescCondIncond, "vDescIncond"),
                    ValorCondicionado = GetDecimal(vDescCondIncond, "vDescCond")
                }
                : null,
            DeducaoReducao = ExtrairDeducaoReducao(valoresEl.Element(Ns + "vDedRed"))
        };
    }

    /// <summary>
    /// Returns null when vDedRed is absent.
    /// </summary>
    private static DeducaoReducaoNFSe? ExtrairDeducaoReducao(XElement? vDedRed)
    {
        if (vDedRed is null)
        {
            return null;
        }

        // Documentos reads each docDedRed inside the documentos container and is an empty array
        // when the container is missing. The cast gives both sides of ?? the common type
        // IReadOnlyList, which List and array do not share without it.
        return new DeducaoReducaoNFSe
        {
            PercentualPadrao = GetDecimal(vDedRed, "pDR"),
            ValorPadrao = GetDecimal(vDedRed, "vDR"),
            Documentos = (vDedRed.Element(Ns + "documentos")?.Elements(Ns + "docDedRed")
                .Select(ExtrairDocumentoDeducao)
                .ToList()
                ?? (IReadOnlyList<DocumentoDeducaoNFSe>)Array.Empty<DocumentoDeducaoNFSe>())
        };
    }

    /// <summary>
    /// This method is only reached through Select over existing docDedRed elements, so its input is
    /// never null and it always returns an object.
    /// </summary>
    private static DocumentoDeducaoNFSe ExtrairDocumentoDeducao(XElement doc)
    {
        // NFSeMun and NFNFS are alternative references to the deducted document. The fields of
        // whichever group is absent come back null.
        XElement? nfsMun = doc.Element(Ns + "NFSeMun");
        XElement? nfNfs = doc.Element(Ns + "NFNFS");

        return new DocumentoDeducaoNFSe
        {
            ChaveNFSe = GetString(doc, "chNFSe"),
            ChaveNFe = GetString(doc, "chNFe"),
            CodigoMunicipioNFSeMunicipal = GetString(nfsMun, "cMunNFSeMun"),
            NumeroNFSeMunicipal = GetString(nfsMun, "nNFSeMun"),
            CodigoVerificacaoNFSeMunicipal = GetString(nfsMun, "cVerifNFSeMun"),
            NumeroNFouNFS = GetString(nfNfs, "nNFS"),
            ModeloNFouNFS = GetString(nfNfs, "modNFS"),
            SerieNFouNFS = GetString(nfNfs, "serieNFS"),
            NumeroDocumentoFiscal = GetString(doc, "nDocFisc"),
            NumeroDocumento = GetString(doc, "nDoc"),
            TipoDeducaoReducao = GetString(doc, "tpDedRed"),
            DescricaoOutraDeducao = GetString(doc, "xDescOutDed"),
            DataEmissaoDocumento = GetDateOnly(doc, "dtEmiDoc"),
            ValorDedutivelRedutivel = GetDecimal(doc, "vDedutivelRedutivel"),
            ValorDeducaoReducao = GetDecimal(doc, "vDeducaoReducao"),
            Fornecedor = ExtrairFornecedorDeducao(doc.Element(Ns + "fornec"))
        };
    }

    /// <summary>
    /// Returns null when the deduction document names no supplier.
    /// </summary>
    private static FornecedorDeducaoNFSe? ExtrairFornecedorDeducao(XElement? fornec)
    {
        if (fornec is null)
        {
            return null;
        }

        return new FornecedorDeducaoNFSe
        {
            Cnpj = GetString(fornec, "CNPJ"),
            Cpf = GetString(fornec, "CPF"),
            Nif = GetString(fornec, "NIF"),
            CodigoNaoNif = GetString(fornec, "cNaoNIF"),
            Caepf = GetString(fornec, "CAEPF"),
            InscricaoMunicipal = GetString(fornec, "IM"),
            RazaoSocial = GetString(fornec, "xNome"),
            Endereco = ExtrairEndereco(fornec.Element(Ns + "end")),
            Telefone = GetString(fornec, "fone"),
            Email = GetString(fornec, "email")
        };
    }

    /// <summary>
    /// Returns null when valores has no trib group. Otherwise each of the three parts is null on
    /// its own when its element is missing.
    /// </summary>
    private static TributacaoNFSe? ExtrairTributacao(XElement? trib)
    {
        if (trib is null)
        {
            return null;
        }

        return new TributacaoNFSe
        {
            Municipal = ExtrairTributacaoMunicipal(trib.Element(Ns + "tribMun")),
            Federal = ExtrairTributacaoFederal(trib.Element(Ns + "tribFed")),
            TotalAproximado = ExtrairTotalTributosAproximados(trib.Element(Ns + "totTrib"))
        };
    }

    /// <summary>
    /// Returns null when tribMun is absent.
    /// </summary>
    private static TributacaoMunicipalNFSe? ExtrairTributacaoMunicipal(XElement? tribMun)
    {
        if (tribMun is null)
        {
            return null;
        }

        // exigSusp and BM are optional. Each becomes null on the result when missing, instead of
        // being an object with null fields.
        XElement? exigSusp = tribMun.Element(Ns + "exigSusp");
        XElement? bm = tribMun.Element(Ns + "BM");

        return new TributacaoMunicipalNFSe
        {
            TipoTributacao = GetString(tribMun, "tribISSQN"),
            CodigoPaisResultado = GetString(tribMun, "cPaisResult"),
            TipoImunidade = GetString(tribMun, "tpImunidade"),
            SuspensaoExigibilidade = exigSusp is not null
                ? new SuspensaoExigibilidadeNFSe
                {
                    Tipo = GetString(exigSusp, "tpSusp"),
                    NumeroProcesso = GetString(exigSusp, "nProcesso")
                }
                : null,
            BeneficioMunicipal = bm is not null
                ? new BeneficioMunicipalNFSe
                {
                    NumeroBeneficio = GetString(bm, "nBM"),
                    ValorReducaoBaseCalculo = GetDecimal(bm, "vRedBCBM"),
                    PercentualReducaoBaseCalculo = GetDecimal(bm, "pRedBCBM")
                }
                : null,
            TipoRetencao = GetString(tribMun, "tpRetISSQN"),
            AliquotaAplicada = GetDecimal(tribMun, "pAliq")
        };
    }

    /// <summary>
    /// Returns null when tribFed is absent.
    /// </summary>
    private static TributacaoFederalNFSe? ExtrairTributacaoFederal(XElement? tribFed)
    {
        if (tribFed is null)
        {
            return null;
        }

        // PisCofins is null when piscofins is missing. The three retention values read below are
        // direct children of tribFed and are parsed regardless.
        XElement? pisCofins = tribFed.Element(Ns + "piscofins");

        return new TributacaoFederalNFSe
        {
            PisCofins = pisCofins is not null
                ? new PisCofinsNFSe
                {
                    Cst = GetString(pisCofins, "CST"),
                    BaseCalculo = GetDecimal(pisCofins, "vBCPisCofins"),
                    AliquotaPis = GetDecimal(pisCofins, "pAliqPis"),
                    AliquotaCofins = GetDecimal(pisCofins, "pAliqCofins"),
                    ValorPis = GetDecimal(pisCofins, "vPis"),
                    ValorCofins = GetDecimal(pisCofins, "vCofins"),
                    TipoRetencao = GetString(pisCofins, "tpRetPisCofins")
                }
                : null,
            ValorRetidoCp = GetDecimal(tribFed, "vRetCP"),
            ValorRetidoIrrf = GetDecimal(tribFed, "vRetIRRF"),
            ValorRetidoCsll = GetDecimal(tribFed, "vRetCSLL")
        };
    }

    /// <summary>
    /// Returns null when totTrib is absent.
    /// </summary>
    private static TotalTributosAproximadosNFSe? ExtrairTotalTributosAproximados(XElement? totTrib)
    {
        if (totTrib is null)
        {
            return null;
        }

        // vTotTrib holds approximate amounts and pTotTrib holds percentages. A missing group makes
        // its three values null, while indTotTrib and pTotTribSN are read directly from totTrib.
        XElement? vTotTrib = totTrib.Element(Ns + "vTotTrib");
        XElement? pTotTrib = totTrib.Element(Ns + "pTotTrib");

        return new TotalTributosAproximadosNFSe
        {
            ValorTotalFederal = GetDecimal(vTotTrib, "vTotTribFed"),
            ValorTotalEstadual = GetDecimal(vTotTrib, "vTotTribEst"),
            ValorTotalMunicipal = GetDecimal(vTotTrib, "vTotTribMun"),
            PercentualTotalFederal = GetDecimal(pTotTrib, "pTotTribFed"),
            PercentualTotalEstadual = GetDecimal(pTotTrib, "pTotTribEst"),
            PercentualTotalMunicipal = GetDecimal(pTotTrib, "pTotTribMun"),
            IndicadorTotalTributos = GetString(totTrib, "indTotTrib"),
            PercentualTotalSimplesNacional = GetDecimal(totTrib, "pTotTribSN")
        };
    }

    /// <summary>
    /// Extrai a seção IBSCBS da DPS com os valores DECLARADOS pelo contribuinte.
    /// </summary>
    private static IbsCbsDeclaradoNFSe? ExtrairIbsCbsDeclarado(XElement? ibscbs)
    {
        // Returns null when the DPS has no IBSCBS group. This is the declared counterpart of
        // ExtrairIbsCbsCalculado.
        if (ibscbs is null)
        {
            return null;
        }

        // The path is IBSCBS/valores/trib/gIBSCBS, and each step is direct-child only. A missing
        // link makes Tributo null, and a missing valores also empties the reimbursement list.
        XElement? valoresEl = ibscbs.Element(Ns + "valores");
        XElement? tribEl = valoresEl?.Element(Ns + "trib");

        // PagamentosVinculados maps each pgto under gPgtoVinc in document order and is an empty
        // array when the group is missing. As with Documentos, the cast lets List and array share
        // the IReadOnlyList type.
        return new IbsCbsDeclaradoNFSe
        {
            FinalidadeNfse = GetString(ibscbs, "finNFSe"),
            IndicadorConsumoPessoal = GetString(ibscbs, "indFinal"),
            CodigoIndicadorOperacao = GetString(ibscbs, "cIndOp"),
            TipoOperacao = GetString(ibscbs, "tpOper"),
            ChaveNfseReferenciada = GetString(ibscbs.Element(Ns + "gRefNFSe"), "refNFSe"),
            TipoEnteGovernamental = GetString(ibscbs, "tpEnteGov"),
            IndicadorDestinatario = GetString(ibscbs, "indDest"),
            Destinatario = ExtrairDestinatarioIbsCbs(ibscbs.Element(Ns + "dest")),
            Imovel = ExtrairImovel(ibscbs.Element(Ns + "imovel")),
            ReembolsosRepassesRessarcimentos = ExtrairReeRepRes(valoresEl?.Element(Ns + "gReeRepRes")),
            Tributo = ExtrairTributoIbsCbsDeclarado(tribEl?.Element(Ns + "gIBSCBS")),
            PagamentosVinculados = ibscbs.Element(Ns + "gPgtoVinc")?.Elements(Ns + "pgto")
                .Select(ExtrairPagamentoVinculado)
                .ToList()
                ?? (IReadOnlyList<PagamentoVinculadoNFSe>)Array.Empty<PagamentoVinculadoNFSe>()
        };
    }

    /// <summary>
    /// Returns null when dest is absent. Unlike the other parties, this mapping reads no CAEPF or
    /// municipal registration.
    /// </summary>
    private static DestinatarioIbsCbsNFSe? ExtrairDestinatarioIbsCbs(XElement? dest)
    {
        if (dest is null)
        {
            return null;
        }

        return new DestinatarioIbsCbsNFSe
        {
            Cnpj = GetString(dest, "CNPJ"),
            Cpf = GetString(dest, "CPF"),
            Nif = GetString(dest, "NIF"),
            CodigoNaoNif = GetString(dest, "cNaoNIF"),
            RazaoSocial = GetString(dest, "xNome"),
            Endereco = ExtrairEndereco(dest.Element(Ns + "end")),
            Telefone = GetString(dest, "fone"),
            Email = GetString(dest, "email")
        };
    }

    /// <summary>
    /// Returns null when imovel is absent.
    /// </summary>
    private static ImovelNFSe? ExtrairImovel(XElement? imovel)
    {
        if (imovel is null)
        {
            return null;
        }

        return new ImovelNFSe
        {
            InscricaoImobiliariaFiscal = GetString(imovel, "inscImobFisc"),
            Endereco = ExtrairEndereco(imovel.Element(Ns + "end"))
        };
    }

    /// <summary>
    /// Returns an empty array, never null, when gReeRepRes is missing. Here documentos is repeated
    /// directly under the group, and each occurrence becomes one entry. In ExtrairDeducaoReducao,
    /// by contrast, documentos is a single container of docDedRed.
    /// </summary>
    private static IReadOnlyList<DocumentoReeRepResNFSe> ExtrairReeRepRes(XElement? gReeRepRes)
    {
        if (gReeRepRes is null)
        {
            return Array.Empty<DocumentoReeRepResNFSe>();
        }

        return gReeRepRes.Elements(Ns + "documentos")
            .Select(doc =>
            {
                // Each entry carries one kind of document reference. The fields of the two absent
                // kinds come back null through GetString's null-parent handling.
                XElement? dFe = doc.Element(Ns + "dFeNacional");
                XElement? docFiscalOutro = doc.Element(Ns + "docFiscalOutro");
                XElement? docOutro = doc.Element(Ns + "docOutro");

                return new DocumentoReeRepResNFSe
                {
                    TipoChaveDfeNacional = GetString(dFe, "tipoChaveDFe"),
                    DescricaoTipoChaveDfeNacional = GetString(dFe, "xTipoChaveDFe"),
                    ChaveDfeNacional = GetString(dFe, "chaveDFe"),
                    CodigoMunicipioDocumentoFiscal = GetString(docFiscalOutro, "cMunDocFiscal"),
                    NumeroDocumentoFiscal = GetString(docFiscalOutro, "nDocFiscal"),
                    DescricaoDocumentoFiscal = GetString(docFiscalOutro, "xDocFiscal"),
                    NumeroDocumento = GetString(docOutro, "nDoc"),
                    DescricaoDocumento = GetString(docOutro, "xDoc"),
                    Fornecedor = ExtrairFornecedorReeRepRes(doc.Element(Ns + "fornec")),
                    DataEmissaoDocumento = GetDateOnly(doc, "dtEmiDoc"),
                    DataCompetenciaDocumento = GetDateOnly(doc, "dtCompDoc"),
                    TipoReembolso = GetString(doc, "tpReeRepRes"),
                    DescricaoOutroTipoReembolso = GetString(doc, "xTpReeRepRes"),
                    Valor = GetDecimal(doc, "vlrReeRepRes")
                };
            })
            .ToList();
    }

    /// <summary>
    /// Returns null when the reimbursement document has no fornec. Only identifiers and name are
    /// read, with no address or contact.
    /// </summary>
    private static FornecedorReeRepResNFSe? ExtrairFornecedorReeRepRes(XElement? fornec)
    {
        if (fornec is null)
        {
            return null;
        }

        return new FornecedorReeRepResNFSe
        {
            Cnpj = GetString(fornec, "CNPJ"),
            Cpf = GetString(fornec, "CPF"),
            Nif = GetString(fornec, "NIF"),
            CodigoNaoNif = GetString(fornec, "cNaoNIF"),
            RazaoSocial = GetString(fornec, "xNome")
        };
    }

    /// <summary>
    /// Returns null when gIBSCBS is absent.
    /// </summary>
    private static TributoIbsCbsDeclaradoNFSe? ExtrairTributoIbsCbsDeclarado(XElement? gIbsCbs)
    {
        if (gIbsCbs is null)
        {
            return null;
        }

        // gTribRegular and gDif are optional direct children. Each becomes null on the result when
        // missing.
        XElement? tribRegular = gIbsCbs.Element(Ns + "gTribRegular");
        XElement? difer = gIbsCbs.Element(Ns + "gDif");

        return new TributoIbsCbsDeclaradoNFSe
        {
            CodigoSituacaoTributaria = GetString(gIbsCbs, "CST"),
            ClassificacaoTributaria = GetString(gIbsCbs, "cClassTrib"),
            CodigoCreditoPresumido = GetString(gIbsCbs, "cCredPres"),
            TributacaoRegular = tribRegular is not null
                ? new TributacaoRegularIbsCbsNFSe
                {
                    CodigoSituacaoTributaria = GetString(tribRegular, "CSTReg"),
                    ClassificacaoTributaria = GetString(tribRegular, "cClassTribReg")
                }
                : null,
            Diferimento = difer is not null
                ? new DiferimentoIbsCbsNFSe
                {
                    PercentualDiferimentoUf = GetDecimal(difer, "pDifUF"),
                    PercentualDiferimentoMunicipal = GetDecimal(difer, "pDifMun"),
                    PercentualDiferimentoCbs = GetDecimal(difer, "pDifCBS")
                }
                : null
        };
    }

    /// <summary>
    /// This method is only called through Select over existing pgto elements, so it always returns
    /// an object. All fields are kept as trimmed text, including CNPJ values.
    /// </summary>
    private static PagamentoVinculadoNFSe ExtrairPagamentoVinculado(XElement pgto)
    {
        return new PagamentoVinculadoNFSe
        {
            Numero = GetString(pgto, "nPag"),
            IdentificadorTransacao = GetString(pgto, "idTransacao"),
            TipoMeioPagamento = GetString(pgto, "tpMeioPgto"),
            CnpjRecebedor = GetString(pgto, "CNPJReceb"),
            CnpjBaseInstituicaoPagamento = GetString(pgto, "CNPJBasePSP")
        };
    }

    // ----------------------------------------------------------------
    // Helpers de leitura
    // ----------------------------------------------------------------

    private static string? GetString(XElement? parent, string tag) => parent?.Element(Ns + tag)?.Value?.Trim();

    /// <summary>
    /// GetString returns the trimmed text of the first direct child with the tag, or null when the
    /// parent or child is missing; an empty element gives "". Here NumberStyles.Number with
    /// InvariantCulture accepts a leading sign, surrounding spaces and "." as the decimal point, so
    /// "10.50" gives 10.50. Commas are read as group separators, not decimal points, and exponents
    /// are rejected. Empty or invalid text gives null.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
    {
        return decimal.TryParse(GetString(parent, tag), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal valor)
            ? valor
            : null;
    }

    /// <summary>
    /// This searches every level below parent and uses the first match in document order, unlike
    /// GetDecimal, which sees only direct children. The trimming and parsing rules are the same as
    /// GetDecimal.
    /// </summary>
    private static decimal? GetDecimalDescendant(XElement? parent, string tag)
    {
        return decimal.TryParse(
            parent?.Descendants(Ns + tag).FirstOrDefault()?.Value?.Trim(),
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out decimal valor)
            ? valor
            : null;
    }

    /// <summary>
    /// A value with an explicit offset keeps that offset. With DateTimeStyles.None, a value without
    /// an offset is given the local machine's offset. Invalid or missing text gives null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
    {
        return DateTimeOffset.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset valor)
            ? valor
            : null;
    }

    /// <summary>
    /// The text is parsed with invariant culture. Missing or unparseable text gives null instead of
    /// throwing.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
    {
        return DateOnly.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly valor)
            ? valor
            : null;
    }
}
