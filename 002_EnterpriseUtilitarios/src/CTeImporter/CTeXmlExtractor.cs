/*
 * Reads a CT-e XML document from a file path, a stream or a string and maps it into a
 * ConhecimentoTransporteImportado. The result holds identification, parties, values, ICMS and
 * IBS/CBS taxes, cargo, transported documents, road modal, duplicates and the authorization
 * protocol. All public entry points lead to the private Extract(XDocument, string?), which finds
 * infCte and protCTe anywhere in the tree and hands each child group to its own Extrair* mapper.
 * The mappers accept a missing group and return null or an empty list, and the Get* helpers turn
 * absent or unparseable values into null. So extraction throws only for a bad path, null or empty
 * input, unreadable XML or a missing infCte.
 */
using System.Globalization;
using System.Xml.Linq;
using Enterprise.Utilitarios.CTeImporter.Contracts;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;

namespace Enterprise.Utilitarios.CTeImporter;

/// <summary>
/// Extrai os dados do CT-e (modelo 57).
/// Trata os grupos introduzidos pela reforma tributária: IBS/CBS, compra
/// governamental e estorno de crédito.
/// </summary>
public sealed class CTeXmlExtractor
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so elements written without it or
    /// under another namespace are treated as absent; the versao and Id attributes are read with no
    /// namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/cte";

    /// <summary>
    /// Checks that the file exists first, so a bad path raises FileNotFoundException instead of a
    /// parser error. It then goes through the string overload, which also keeps the text as
    /// XmlOriginal.
    /// </summary>
    public ConhecimentoTransporteImportado ExtractFromFile(string caminhoArquivo)
    {
        if (!File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Arquivo XML de CT-e não encontrado.", caminhoArquivo);
        }

        var conteudo = File.ReadAllText(caminhoArquivo);
        return Extract(conteudo);
    }

    public ConhecimentoTransporteImportado Extract(Stream xmlStream)
    {
        // The null check sits outside the try, so a null stream surfaces as ArgumentNullException
        // rather than being wrapped as DocumentoFiscalXmlException.
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument documento;

        try
        {
            documento = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            // Any failure while loading, whether malformed XML or an error reading the stream, is
            // rewrapped with the original exception kept as the inner exception.
            throw new DocumentoFiscalXmlException("Falha ao carregar o XML do CT-e: conteúdo inválido.", ex);
        }

        // No source text is kept for streams, so XmlOriginal is null on this path.
        return Extract(documento, xmlOriginal: null);
    }

    public ConhecimentoTransporteImportado Extract(string xmlContent)
    {
        // Null, empty or whitespace-only content is rejected before parsing.
        if (string.IsNullOrWhiteSpace(xmlContent))
        {
            throw new DocumentoFiscalXmlException("O conteúdo XML informado está vazio.");
        }

        XDocument documento;

        try
        {
            documento = XDocument.Parse(xmlContent, LoadOptions.None);
        }
        catch (Exception ex)
        {
            throw new DocumentoFiscalXmlException("Falha ao interpretar o XML do CT-e: conteúdo inválido.", ex);
        }

        // The raw input string, not a reserialized document, is stored as XmlOriginal.
        return Extract(documento, xmlContent);
    }

    private ConhecimentoTransporteImportado Extract(XDocument documento, string? xmlOriginal)
    {
        // Descendants rather than a root child lookup lets the same code read a bare CTe root and
        // a processed document that wraps it together with protCTe; only the first infCte found is
        // used.
        var infCte = documento.Descendants(Ns + "infCte").FirstOrDefault()
            ?? throw new DocumentoFiscalXmlException("XML informado não contém o elemento <infCte>; não é um CT-e válido.");

        var ide = infCte.Element(Ns + "ide");
        var emit = infCte.Element(Ns + "emit");
        var rem = infCte.Element(Ns + "rem");
        var dest = infCte.Element(Ns + "dest");
        var exped = infCte.Element(Ns + "exped");
        var receb = infCte.Element(Ns + "receb");
        var vPrest = infCte.Element(Ns + "vPrest");
        var imp = infCte.Element(Ns + "imp");
        // IBSCBS is taken from under imp when present there, otherwise directly under infCte; if
        // neither exists, IbsCbs ends up null.
        var ibsCbs = imp?.Element(Ns + "IBSCBS") ?? infCte.Element(Ns + "IBSCBS");
        var infCTeNorm = infCte.Element(Ns + "infCTeNorm");
        var cobr = infCTeNorm?.Element(Ns + "cobr");
        // protCTe is optional; without it Protocolo is null and the access key falls back to the
        // Id attribute.
        var protCTe = documento.Descendants(Ns + "protCTe").FirstOrDefault();

        // Because the helpers take nullable parents, absent groups give null properties or empty
        // lists instead of exceptions. Emitente is built even when emit is absent, and then all
        // its fields are null.
        return new ConhecimentoTransporteImportado
        {
            ChaveAcesso = ExtrairChaveAcesso(infCte, protCTe),
            VersaoLayout = (string?)infCte.Attribute("versao"),

            // Identificação
            CodigoUf = GetInt(ide, "cUF"),
            CodigoCt = GetString(ide, "cCT"),
            Cfop = GetString(ide, "CFOP"),
            NaturezaOperacao = GetString(ide, "natOp"),
            Modelo = GetString(ide, "mod"),
            Serie = GetString(ide, "serie"),
            Numero = GetString(ide, "nCT"),
            DataEmissao = GetDateTimeOffset(ide, "dhEmi"),
            TipoCte = GetString(ide, "tpCTe"),
            Modal = GetString(ide, "modal"),
            TipoServico = GetString(ide, "tpServ"),
            CodigoMunicipioInicio = GetString(ide, "cMunIni"),
            MunicipioInicio = GetString(ide, "xMunIni"),
            UfInicio = GetString(ide, "UFIni"),
            CodigoMunicipioFim = GetString(ide, "cMunFim"),
            MunicipioFim = GetString(ide, "xMunFim"),
            UfFim = GetString(ide, "UFFim"),
            IndicadorRetira = GetString(ide, "retira"),
            CompraGovernamental = ExtrairCompraGovernamental(ide),

            // Participantes
            Emitente = ExtrairEmitente(emit),
            Remetente = ExtrairParticipante(rem),
            Destinatario = ExtrairParticipante(dest),
            Expedidor = ExtrairParticipante(exped),
            Recebedor = ExtrairParticipante(receb),

            // Valores e tributação
            Valores = ExtrairValores(vPrest),
            Icms = ExtrairIcms(imp?.Element(Ns + "ICMS")),
            IbsCbs = ExtrairIbsCbs(ibsCbs),
            ValorTotalDfe = GetDecimal(imp, "vTotDFe"),

            // Carga, documentos e modal
            Carga = ExtrairCarga(infCTeNorm?.Element(Ns + "infCarga")),
            DocumentosTransportados = ExtrairDocumentosTransportados(infCTeNorm?.Element(Ns + "infDoc")),
            ModalRodoviario = ExtrairModalRodoviario(infCTeNorm?.Element(Ns + "infModal")),

            // Pagamento e protocolo
            Duplicatas = ExtrairDuplicatas(cobr),
            Protocolo = ExtrairProtocolo(protCTe),

            XmlOriginal = xmlOriginal
        };
    }

    /// <summary>
    /// Prefers the key from the authorization protocol. Otherwise it strips a leading "CTe" in any
    /// case from the Id attribute: Id "CTe123" gives "123", and an Id without that prefix is
    /// returned unchanged. With neither source it returns an empty string, not null.
    /// </summary>
    private static string? ExtrairChaveAcesso(XElement infCte, XElement? protCTe)
    {
        var chaveProtocolo = GetString(protCTe?.Element(Ns + "infProt"), "chCTe");
        if (!string.IsNullOrWhiteSpace(chaveProtocolo))
        {
            return chaveProtocolo;
        }

        var id = (string?)infCte.Attribute("Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        return id.StartsWith("CTe", StringComparison.OrdinalIgnoreCase) ? id[3..] : id;
    }

    /// <summary>
    /// Returns null when ide or its gCompraGov group is absent, so a null CompraGovernamental means
    /// the document has no such group.
    /// </summary>
    private static CompraGovernamentalCTe? ExtrairCompraGovernamental(XElement? ide)
    {
        var gCompraGov = ide?.Element(Ns + "gCompraGov");
        if (gCompraGov is null)
        {
            return null;
        }

        return new CompraGovernamentalCTe
        {
            TipoEnteGovernamental = GetString(gCompraGov, "tpEnteGov"),
            PercentualRedutor = GetDecimal(gCompraGov, "pRedutor"),
            TipoOperacaoGovernamental = GetString(gCompraGov, "tpOperGov"),
            ReferenciaDocumentoAnterior = GetString(gCompraGov, "refDFeAnt")
        };
    }

    /// <summary>
    /// Unlike ExtrairParticipante, never returns null; a missing emit yields an object whose fields
    /// and Endereco are all null.
    /// </summary>
    private static EmitenteCTe ExtrairEmitente(XElement? emit) => new()
    {
        Cnpj = GetString(emit, "CNPJ"),
        Cpf = GetString(emit, "CPF"),
        InscricaoEstadual = GetString(emit, "IE"),
        RazaoSocial = GetString(emit, "xNome"),
        NomeFantasia = GetString(emit, "xFant"),
        Telefone = GetString(emit, "fone"),
        RegimeTributario = GetString(emit, "CRT"),
        Endereco = ExtrairEndereco(emit?.Element(Ns + "enderEmit"))
    };

    /// <summary>
    /// Returns null for an absent rem, dest, exped or receb group, so a missing party is
    /// distinguishable from one with empty fields.
    /// </summary>
    private static ParticipanteCTe? ExtrairParticipante(XElement? participante)
    {
        if (participante is null)
        {
            return null;
        }

        // O endereço do participante tem nome de tag diferente em cada grupo
        // (enderReme, enderDest, enderExped, enderReceb); usa-se o primeiro
        // filho cujo nome começa com "ender".
        var ender = participante.Elements().FirstOrDefault(e => e.Name.LocalName.StartsWith("ender", StringComparison.OrdinalIgnoreCase));

        // The address match compares LocalName only, so its namespace is not checked, and a
        // participant with no ender* child gets a null Endereco.
        return new ParticipanteCTe
        {
            Cnpj = GetString(participante, "CNPJ"),
            Cpf = GetString(participante, "CPF"),
            InscricaoEstadual = GetString(participante, "IE"),
            RazaoSocial = GetString(participante, "xNome"),
            NomeFantasia = GetString(participante, "xFant"),
            Telefone = GetString(participante, "fone"),
            Email = GetString(participante, "email"),
            Endereco = ExtrairEndereco(ender)
        };
    }

    /// <summary>
    /// Shared by the emitter and all participants; the same tag names are read whichever ender*
    /// element is passed.
    /// </summary>
    private static EnderecoCTe? ExtrairEndereco(XElement? ender)
    {
        if (ender is null)
        {
            return null;
        }

        return new EnderecoCTe
        {
            Logradouro = GetString(ender, "xLgr"),
            Numero = GetString(ender, "nro"),
            Complemento = GetString(ender, "xCpl"),
            Bairro = GetString(ender, "xBairro"),
            CodigoMunicipio = GetString(ender, "cMun"),
            Municipio = GetString(ender, "xMun"),
            Uf = GetString(ender, "UF"),
            Cep = GetString(ender, "CEP"),
            CodigoPais = GetString(ender, "cPais"),
            Pais = GetString(ender, "xPais"),
            Telefone = GetString(ender, "fone")
        };
    }

    private static ValoresPrestacaoCTe? ExtrairValores(XElement? vPrest)
    {
        if (vPrest is null)
        {
            return null;
        }

        // Each Comp child becomes one component in document order; a vPrest without Comp children
        // gives an empty list.
        var componentes = vPrest.Elements(Ns + "Comp")
            .Select(comp => new ComponenteValorCTe
            {
                Nome = GetString(comp, "xNome"),
                Valor = GetDecimal(comp, "vComp")
            })
            .ToList();

        return new ValoresPrestacaoCTe
        {
            ValorTotalPrestacao = GetDecimal(vPrest, "vTPrest"),
            ValorReceber = GetDecimal(vPrest, "vRec"),
            Componentes = componentes
        };
    }

    /// <summary>
    /// The first child of ICMS is taken as the variant, and its local name is kept in Variante.
    /// Fields that variant does not contain, such as vCred or the ST values, come back null; an
    /// empty or missing ICMS gives null.
    /// </summary>
    private static IcmsCTe? ExtrairIcms(XElement? icms)
    {
        var variante = icms?.Elements().FirstOrDefault();
        if (variante is null)
        {
            return null;
        }

        return new IcmsCTe
        {
            Variante = variante.Name.LocalName,
            Cst = GetString(variante, "CST"),
            BaseCalculo = GetDecimal(variante, "vBC"),
            Aliquota = GetDecimal(variante, "pICMS"),
            Valor = GetDecimal(variante, "vICMS"),
            PercentualReducaoBaseCalculo = GetDecimal(variante, "pRedBC"),
            ValorCredito = GetDecimal(variante, "vCred"),
            BaseCalculoSt = GetDecimal(variante, "vBCSTRet"),
            AliquotaSt = GetDecimal(variante, "pICMSSTRet"),
            ValorSt = GetDecimal(variante, "vICMSSTRet")
        };
    }

    /// <summary>
    /// CST, cClassTrib and indDoacao are read directly from IBSCBS, while vBC, vIBS and the UF,
    /// municipal and CBS groups come from its gIBSCBS child; without gIBSCBS those values and
    /// details are null.
    /// </summary>
    private static IbsCbsCTe? ExtrairIbsCbs(XElement? ibsCbs)
    {
        if (ibsCbs is null)
        {
            return null;
        }

        var gIbsCbs = ibsCbs.Element(Ns + "gIBSCBS");
        var gIbsUf = gIbsCbs?.Element(Ns + "gIBSUF");
        var gIbsMun = gIbsCbs?.Element(Ns + "gIBSMun");
        var gCbs = gIbsCbs?.Element(Ns + "gCBS");

        return new IbsCbsCTe
        {
            Cst = GetString(ibsCbs, "CST"),
            ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib"),
            IndicadorDoacao = GetString(ibsCbs, "indDoacao"),
            BaseCalculo = GetDecimal(gIbsCbs, "vBC"),
            IbsUf = ExtrairDetalheReforma(gIbsUf, "pIBSUF", "vIBSUF"),
            IbsMunicipal = ExtrairDetalheReforma(gIbsMun, "pIBSMun", "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbsCbs, "vIBS"),
            Cbs = ExtrairDetalheReforma(gCbs, "pCBS", "vCBS"),
            TributacaoRegular = ExtrairTributacaoRegular(ibsCbs),
            EstornoCredito = ExtrairEstornoCredito(ibsCbs),
            CompraGovernamental = ExtrairTributoCompraGovernamental(ibsCbs)
        };
    }

    /// <summary>
    /// One mapper serves the three rate groups, parameterized by their rate and value tag names.
    /// The gDif, gDevTrib and gRed subgroups are optional, and each missing one just leaves its
    /// fields null.
    /// </summary>
    private static TributoReformaDetalheCTe? ExtrairDetalheReforma(XElement? grupo, string tagAliquota, string tagValor)
        => grupo is null
            ? null
            : new TributoReformaDetalheCTe
            {
                Aliquota = GetDecimal(grupo, tagAliquota),
                Valor = GetDecimal(grupo, tagValor),
                PercentualDiferimento = GetDecimal(grupo.Element(Ns + "gDif"), "pDif"),
                ValorDiferido = GetDecimal(grupo.Element(Ns + "gDif"), "vDif"),
                ValorDevolucaoTributos = GetDecimal(grupo.Element(Ns + "gDevTrib"), "vDevTrib"),
                PercentualReducaoAliquota = GetDecimal(grupo.Element(Ns + "gRed"), "pRedAliq"),
                AliquotaEfetiva = GetDecimal(grupo.Element(Ns + "gRed"), "pAliqEfet")
            };

    /// <summary>
    /// Uses Descendants, so gTribRegular is found at any depth under IBSCBS, not only as a direct
    /// child; the first occurrence wins.
    /// </summary>
    private static TributacaoRegularCTe? ExtrairTributacaoRegular(XElement ibsCbs)
    {
        var tribRegular = ibsCbs.Descendants(Ns + "gTribRegular").FirstOrDefault();
        if (tribRegular is null)
        {
            return null;
        }

        return new TributacaoRegularCTe
        {
            Cst = GetString(tribRegular, "CSTReg"),
            ClassificacaoTributaria = GetString(tribRegular, "cClassTribReg"),
            AliquotaEfetivaIbsUf = GetDecimal(tribRegular, "pAliqEfetRegIBSUF"),
            AliquotaEfetivaIbsMunicipal = GetDecimal(tribRegular, "pAliqEfetRegIBSMun"),
            AliquotaEfetivaCbs = GetDecimal(tribRegular, "pAliqEfetRegCBS")
        };
    }

    /// <summary>
    /// Same depth-independent first-match lookup as ExtrairTributacaoRegular, here for
    /// gEstornoCred; null means no credit reversal group was found.
    /// </summary>
    private static EstornoCreditoCTe? ExtrairEstornoCredito(XElement ibsCbs)
    {
        var estorno = ibsCbs.Descendants(Ns + "gEstornoCred").FirstOrDefault();
        if (estorno is null)
        {
            return null;
        }

        return new EstornoCreditoCTe
        {
            ValorIbs = GetDecimal(estorno, "vIBSEstCred"),
            ValorCbs = GetDecimal(estorno, "vCBSEstCred")
        };
    }

    /// <summary>
    /// Same first-match lookup at any depth under IBSCBS, for gTribCompraGov; this is separate from
    /// the gCompraGov group read from ide.
    /// </summary>
    private static TributoCompraGovernamentalCTe? ExtrairTributoCompraGovernamental(XElement ibsCbs)
    {
        var compraGov = ibsCbs.Descendants(Ns + "gTribCompraGov").FirstOrDefault();
        if (compraGov is null)
        {
            return null;
        }

        return new TributoCompraGovernamentalCTe
        {
            AliquotaIbsUf = GetDecimal(compraGov, "pAliqIBSUF"),
            ValorTributoIbsUf = GetDecimal(compraGov, "vTribIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(compraGov, "pAliqIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(compraGov, "vTribIBSMun"),
            AliquotaCbs = GetDecimal(compraGov, "pAliqCBS"),
            ValorTributoCbs = GetDecimal(compraGov, "vTribCBS")
        };
    }

    /// <summary>
    /// Each infQ becomes one quantity entry in document order; a value that fails to parse is kept
    /// as null rather than dropping the entry.
    /// </summary>
    private static CargaCTe? ExtrairCarga(XElement? infCarga)
    {
        if (infCarga is null)
        {
            return null;
        }

        var quantidades = infCarga.Elements(Ns + "infQ")
            .Select(infQ => new QuantidadeCargaCTe
            {
                UnidadeMedida = GetString(infQ, "cUnid"),
                TipoMedida = GetString(infQ, "tpMed"),
                Quantidade = GetDecimal(infQ, "qCarga")
            })
            .ToList();

        return new CargaCTe
        {
            ValorCarga = GetDecimal(infCarga, "vCarga"),
            ProdutoPredominante = GetString(infCarga, "proPred"),
            OutrasCaracteristicas = GetString(infCarga, "xOutCat"),
            ValorCargaAverbacao = GetDecimal(infCarga, "vCargaAverb"),
            Quantidades = quantidades
        };
    }

    /// <summary>
    /// Returns an empty array, never null, when infDoc is absent.
    /// </summary>
    private static IReadOnlyList<DocumentoTransportadoCTe> ExtrairDocumentosTransportados(XElement? infDoc)
    {
        if (infDoc is null)
        {
            return Array.Empty<DocumentoTransportadoCTe>();
        }

        var documentos = new List<DocumentoTransportadoCTe>();

        // All NFe references are added before any NF entry, so when both kinds are present the
        // list order differs from document order; other infDoc children are not read.
        foreach (var infNFe in infDoc.Elements(Ns + "infNFe"))
        {
            documentos.Add(new DocumentoTransportadoCTe
            {
                Tipo = "NFe",
                ChaveAcesso = GetString(infNFe, "chave")
            });
        }

        // Paper NF entries carry header values instead of an access key, so ChaveAcesso is not set
        // for them.
        foreach (var infNF in infDoc.Elements(Ns + "infNF"))
        {
            documentos.Add(new DocumentoTransportadoCTe
            {
                Tipo = "NF",
                NumeroRomaneio = GetString(infNF, "nRoma"),
                NumeroPedido = GetString(infNF, "nPed"),
                Modelo = GetString(infNF, "mod"),
                Serie = GetString(infNF, "serie"),
                Numero = GetString(infNF, "nDoc"),
                DataEmissao = GetDateTimeOffset(infNF, "dEmi"),
                BaseCalculoIcms = GetDecimal(infNF, "vBC"),
                ValorIcms = GetDecimal(infNF, "vICMS"),
                BaseCalculoIcmsSt = GetDecimal(infNF, "vBCST"),
                ValorIcmsSt = GetDecimal(infNF, "vST"),
                ValorProdutos = GetDecimal(infNF, "vProd"),
                ValorTotalNota = GetDecimal(infNF, "vNF"),
                Cfop = GetString(infNF, "nCFOP"),
                PesoBruto = GetDecimal(infNF, "nPeso")
            });
        }

        return documentos;
    }

    /// <summary>
    /// Only the rodo child of infModal is handled; any other modal group gives a null
    /// ModalRodoviario.
    /// </summary>
    private static ModalRodoviarioCTe? ExtrairModalRodoviario(XElement? infModal)
    {
        var rodo = infModal?.Element(Ns + "rodo");
        if (rodo is null)
        {
            return null;
        }

        // Do modal rodoviário apenas o RNTRC é extraído.
        return new ModalRodoviarioCTe
        {
            Rntrc = GetString(rodo, "RNTRC")
        };
    }

    /// <summary>
    /// Returns an empty array when there is no cobr group; each dup becomes one entry in document
    /// order.
    /// </summary>
    private static IReadOnlyList<DuplicataCTe> ExtrairDuplicatas(XElement? cobr)
    {
        if (cobr is null)
        {
            return Array.Empty<DuplicataCTe>();
        }

        return cobr.Elements(Ns + "dup")
            .Select(dup => new DuplicataCTe
            {
                Numero = GetString(dup, "nDup"),
                DataVencimento = GetDateOnly(dup, "dVenc"),
                Valor = GetDecimal(dup, "vDup")
            })
            .ToList();
    }

    /// <summary>
    /// Null when protCTe or its infProt child is missing.
    /// </summary>
    private static ProtocoloAutorizacaoCTe? ExtrairProtocolo(XElement? protCTe)
    {
        var infProt = protCTe?.Element(Ns + "infProt");
        if (infProt is null)
        {
            return null;
        }

        return new ProtocoloAutorizacaoCTe
        {
            Ambiente = GetString(infProt, "tpAmb"),
            ChaveAcesso = GetString(infProt, "chCTe"),
            DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
            NumeroProtocolo = GetString(infProt, "nProt"),
            StatusCodigo = GetString(infProt, "cStat"),
            StatusMotivo = GetString(infProt, "xMotivo")
        };
    }

    /// <summary>
    /// Central lookup for every helper: it returns null when the parent or the child is missing and
    /// the trimmed text otherwise, so an empty element gives an empty string rather than null.
    /// </summary>
    private static string? GetString(XElement? parent, string tag)
        => parent?.Element(Ns + tag)?.Value?.Trim();

    /// <summary>
    /// Null, empty or non-integer text gives null; NumberStyles.Integer with invariant culture
    /// accepts surrounding whitespace and a leading sign, so " 35 " gives 35.
    /// </summary>
    private static int? GetInt(XElement? parent, string tag)
    {
        var valor = GetString(parent, tag);
        return int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var resultado) ? resultado : null;
    }

    /// <summary>
    /// Invariant culture makes '.' the decimal point and ',' a group separator, so "1234.56" and
    /// "1,234.56" both give 1234.56. Text that fails to parse yields null, the same as an absent
    /// tag.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
    {
        var valor = GetString(parent, tag);
        return decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out var resultado) ? resultado : null;
    }

    /// <summary>
    /// An offset in the text, such as a -03:00 suffix, is kept; text without an offset gets the
    /// local machine's offset, and unparseable text gives null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
    {
        var valor = GetString(parent, tag);
        return DateTimeOffset.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var resultado) ? resultado : null;
    }

    /// <summary>
    /// Used for the duplicate due date; missing or invalid text gives null.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
    {
        var valor = GetString(parent, tag);
        return DateOnly.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out var resultado) ? resultado : null;
    }
}
