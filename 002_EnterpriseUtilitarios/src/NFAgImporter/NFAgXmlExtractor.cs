/*
 * Parses an NFAg XML document into a NotaFiscalAguaImportada. The three public entry points take a
 * file path, a Stream or a string. Each loads an XDocument, wraps load failures in
 * DocumentoFiscalXmlException and hands the document to the private Extract. That method locates
 * infNFAg and protNFAg and builds the result through one Extrair helper per group. Apart from a
 * missing infNFAg, absent elements produce null fields rather than exceptions, because the Get
 * helpers accept null parents and parse numbers and dates with the invariant culture via TryParse.
 * The class keeps no state besides the namespace constant, so one instance can be reused across
 * calls.
 */
using System.Globalization;
using System.Xml.Linq;
using Enterprise.Utilitarios.ImportadoresXml.Exceptions;
using Enterprise.Utilitarios.NFAgImporter.Contracts;

namespace Enterprise.Utilitarios.NFAgImporter;

/// <summary>
/// Responsável por interpretar o XML oficial de Nota Fiscal de Água (NFAg)
/// e convertê-lo em um objeto C#, sem conhecimento de Azure, persistência ou infraestrutura.
/// </summary>
public sealed class NFAgXmlExtractor
{
    /// <summary>
    /// Every element lookup is qualified with this namespace, so elements in no namespace or in
    /// another one are not found, and such a document fails with the missing infNFAg error.
    /// Attributes like versao, Id and nItem are read unqualified, since unprefixed attributes carry
    /// no namespace.
    /// </summary>
    private static readonly XNamespace Ns = "http://www.portalfiscal.inf.br/nfag";

    /// <summary>
    /// Reads the whole file as text and delegates to Extract(string), so the result keeps
    /// XmlOriginal and a whitespace-only file raises DocumentoFiscalXmlException.
    /// </summary>
    public NotaFiscalAguaImportada ExtractFromFile(string caminhoArquivo)
    {
        if (!File.Exists(caminhoArquivo))
        {
            throw new FileNotFoundException("Arquivo XML de NFAg não encontrado.", caminhoArquivo);
        }

        string xml = File.ReadAllText(caminhoArquivo);
        return Extract(xml);
    }

    /// <summary>
    /// The stream is read from its current position and is not disposed here, so the caller keeps
    /// ownership; XmlOriginal stays null because the raw text is never captured.
    /// </summary>
    public NotaFiscalAguaImportada Extract(Stream xmlStream)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        XDocument documento;
        try
        {
            documento = XDocument.Load(xmlStream, LoadOptions.None);
        }
        catch (Exception ex)
        {
            // Any loading failure, malformed XML or I/O error alike, becomes
            // DocumentoFiscalXmlException with the original as inner exception, so callers can
            // catch a single type.
            throw new DocumentoFiscalXmlException("Falha ao carregar o XML do NFAg: conteúdo inválido.", ex);
        }

        return Extract(documento, xmlOriginal: null);
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only input before parsing, then passes the exact input
    /// string on as XmlOriginal.
    /// </summary>
    public NotaFiscalAguaImportada Extract(string xmlContent)
    {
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
            // Parse errors become DocumentoFiscalXmlException with the cause preserved as inner
            // exception.
            throw new DocumentoFiscalXmlException("Falha ao interpretar o XML do NFAg: conteúdo inválido.", ex);
        }

        return Extract(documento, xmlContent);
    }

    /// <summary>
    /// infNFAg and protNFAg are searched at any depth, so a bare note and one wrapped together with
    /// its protocol in an outer element both parse; only the first match of each is used. ide,
    /// emit, dest and total must be direct children of infNFAg.
    /// </summary>
    private NotaFiscalAguaImportada Extract(XDocument documento, string? xmlOriginal)
    {
        // The only mandatory element: without it the document is rejected instead of yielding an
        // empty note.
        XElement infNFAg = documento.Descendants(Ns + "infNFAg").FirstOrDefault()
            ?? throw new DocumentoFiscalXmlException("XML informado não contém o elemento <infNFAg>; não é um NFAg válido.");

        XElement? ide = infNFAg.Element(Ns + "ide");
        XElement? emit = infNFAg.Element(Ns + "emit");
        XElement? dest = infNFAg.Element(Ns + "dest");
        XElement? total = infNFAg.Element(Ns + "total");
        // Optional; when it is missing, Protocolo is null and the access key falls back to the Id
        // attribute.
        XElement? protNFAg = documento.Descendants(Ns + "protNFAg").FirstOrDefault();

        string chaveAcesso = ExtrairChaveAcesso(infNFAg, protNFAg);

        // ide, emit, dest or total may be null here; the helpers then yield null fields or groups,
        // except Emitente, which is always an object even when emit is absent.
        return new NotaFiscalAguaImportada
        {
            ChaveAcesso = chaveAcesso,
            VersaoLayout = (string?)infNFAg.Attribute("versao"),
            CodigoUf = GetInt(ide, "cUF"),
            NaturezaOperacao = GetString(ide, "natOp"),
            Modelo = GetString(ide, "mod"),
            Serie = GetString(ide, "serie"),
            Numero = GetString(ide, "nNF"),
            DataEmissao = GetDateTimeOffset(ide, "dhEmi"),
            CodigoMunicipioFatoGerador = GetString(ide, "cMunFG"),
            TipoAmbiente = GetString(ide, "tpAmb"),
            CompraGovernamental = ExtrairCompraGovernamental(ide),
            Emitente = ExtrairEmitente(emit),
            Destinatario = ExtrairDestinatario(dest),
            Itens = ExtrairItens(infNFAg),
            Totais = ExtrairTotais(total),
            Faturamento = ExtrairFaturamento(infNFAg),
            Protocolo = ExtrairProtocolo(protNFAg),
            XmlOriginal = xmlOriginal,
        };
    }

    /// <summary>
    /// Prefers the protocol's chNFAg, then the Id attribute of infNFAg with a case-insensitive NFAg
    /// prefix removed. Example: Id "NFAg123" gives "123", Id "abc" is returned unchanged, and no
    /// protocol key and no Id give an empty string.
    /// </summary>
    private static string ExtrairChaveAcesso(XElement infNFAg, XElement? protNFAg)
    {
        string? chaveProtocolo = GetString(protNFAg?.Element(Ns + "infProt"), "chNFAg");
        if (!string.IsNullOrWhiteSpace(chaveProtocolo))
        {
            return chaveProtocolo;
        }

        string? id = (string?)infNFAg.Attribute("Id");
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        // id[4..] drops exactly the four prefix characters; the remainder is neither trimmed nor
        // checked for length.
        return id.StartsWith("NFAg", StringComparison.OrdinalIgnoreCase)
            ? id[4..]
            : id;
    }

    /// <summary>
    /// Returns null when ide or its gCompraGov child is absent, so a missing group can be told
    /// apart from a group whose tags are empty.
    /// </summary>
    private static CompraGovernamentalNFAg? ExtrairCompraGovernamental(XElement? ide)
    {
        XElement? compraGov = ide?.Element(Ns + "gCompraGov");
        if (compraGov is null)
        {
            return null;
        }

        return new CompraGovernamentalNFAg
        {
            TipoEnteGovernamental = GetString(compraGov, "tpEnteGov"),
            PercentualRedutor = GetDecimal(compraGov, "pRedutor"),
            TipoOperacaoGovernamental = GetString(compraGov, "tpOperGov"),
            ReferenciaDocumentoAnterior = GetString(compraGov, "refDFeAnt"),
        };
    }

    /// <summary>
    /// Unlike the other group helpers, it always returns an object: with emit missing, every field,
    /// Endereco included, is null.
    /// </summary>
    private static EmitenteNFAg ExtrairEmitente(XElement? emit)
    {
        return new EmitenteNFAg
        {
            Cnpj = GetString(emit, "CNPJ"),
            InscricaoEstadual = GetString(emit, "IE"),
            RazaoSocial = GetString(emit, "xNome"),
            NomeFantasia = GetString(emit, "xFant"),
            Endereco = ExtrairEndereco(emit?.Element(Ns + "enderEmit")),
        };
    }

    /// <summary>
    /// Null when dest is missing. Most fields must be direct children of dest, while the consumer
    /// unit code is searched at any depth.
    /// </summary>
    private static DestinatarioNFAg? ExtrairDestinatario(XElement? dest)
    {
        if (dest is null)
        {
            return null;
        }

        return new DestinatarioNFAg
        {
            Cnpj = GetString(dest, "CNPJ"),
            Cpf = GetString(dest, "CPF"),
            InscricaoEstadual = GetString(dest, "IE"),
            RazaoSocial = GetString(dest, "xNome"),
            Endereco = ExtrairEndereco(dest.Element(Ns + "enderDest")),
            CodigoUnidadeConsumidora = ExtrairCodigoUnidadeConsumidora(dest),
        };
    }

    private static string? ExtrairCodigoUnidadeConsumidora(XElement dest)
    {
        // Takes the first cUC at any depth below dest; an empty element yields an empty string,
        // not null.
        return dest.Descendants(Ns + "cUC").FirstOrDefault()?.Value?.Trim();
    }

    /// <summary>
    /// Shared by issuer and recipient; the caller passes enderEmit or enderDest, and a missing
    /// element gives a null Endereco.
    /// </summary>
    private static EnderecoNFAg? ExtrairEndereco(XElement? ender)
    {
        if (ender is null)
        {
            return null;
        }

        return new EnderecoNFAg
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
            Telefone = GetString(ender, "fone"),
        };
    }

    /// <summary>
    /// Collects det elements directly under infNFAg, followed by those under NFdet, keeping
    /// document order within each group. Each det may hold its data in detItem, in detItemAnt or
    /// directly, and a similar fallback locates prod and imposto, so a flat layout still parses.
    /// </summary>
    private static IReadOnlyList<ItemNFAg> ExtrairItens(XElement infNFAg)
    {
        List<ItemNFAg> itens = [];
        IEnumerable<XElement> det = infNFAg.Elements(Ns + "det");
        // NFdet is optional; the empty sequence keeps the Concat below valid when it is missing.
        IEnumerable<XElement> detAnterior = infNFAg.Element(Ns + "NFdet")?.Elements(Ns + "det") ?? Enumerable.Empty<XElement>();

        foreach (XElement item in det.Concat(detAnterior))
        {
            // detItem takes precedence over detItemAnt, and the det element itself is used when
            // neither exists.
            XElement detItem = item.Element(Ns + "detItem") ?? item.Element(Ns + "detItemAnt") ?? item;
            // When prod or imposto is absent, detItem itself serves as the container, so tags
            // placed directly in it are still read.
            XElement prod = detItem.Element(Ns + "prod") ?? detItem;
            XElement imposto = detItem.Element(Ns + "imposto") ?? detItem;

            // NumeroItem falls back to the 1-based position because itens.Count is read before
            // Add: a third item without a usable nItem gets 3. Positional numbers are not checked
            // against explicit nItem values, so they can repeat. uCom and qCom are used only when
            // uMed is missing or qFaturada is missing or unparsable.
            itens.Add(new ItemNFAg
            {
                NumeroItem = GetIntAttribute(item, "nItem") ?? itens.Count + 1,
                CodigoProduto = GetString(prod, "cProd"),
                Descricao = GetString(prod, "xProd"),
                Cfop = GetString(prod, "CFOP"),
                UnidadeMedida = GetString(prod, "uMed") ?? GetString(prod, "uCom"),
                Quantidade = GetDecimal(prod, "qFaturada") ?? GetDecimal(prod, "qCom"),
                ValorUnitario = GetDecimal(prod, "vUnCom"),
                ValorItem = GetDecimal(prod, "vItem"),
                ValorTotal = GetDecimal(prod, "vProd"),
                Icms = ExtrairIcms(imposto),
                IbsCbs = ExtrairIbsCbsItem(imposto),
                CompraGovernamental = ExtrairTributoCompraGovernamental(imposto),
            });
        }

        return itens;
    }

    /// <summary>
    /// Returns the first child of ICMS, or of imposto itself when ICMS is missing, whose local name
    /// starts with ICMS, excluding ICMSUFDest and ICMSTot; null when nothing matches.
    /// </summary>
    private static IcmsNFAg? ExtrairIcms(XElement? imposto)
    {
        // Without an ICMS wrapper, imposto's own children are scanned, where ICMSUFDest or ICMSTot
        // siblings would otherwise match the prefix test below.
        XElement? icmsContainer = imposto?.Element(Ns + "ICMS") ?? imposto;
        // Matching uses LocalName with an ordinal, case-sensitive prefix test and ignores the
        // namespace, unlike the other lookups; a child named IcmsX would not match.
        XElement? icms = icmsContainer?.Elements()
            .FirstOrDefault(e => e.Name.LocalName.StartsWith("ICMS", StringComparison.Ordinal)
                && e.Name.LocalName != "ICMSUFDest"
                && e.Name.LocalName != "ICMSTot");

        if (icms is null)
        {
            return null;
        }

        return new IcmsNFAg
        {
            Variante = icms.Name.LocalName,
            Cst = GetString(icms, "CST"),
            BaseCalculo = GetDecimal(icms, "vBC"),
            Aliquota = GetDecimal(icms, "pICMS"),
            Valor = GetDecimal(icms, "vICMS"),
        };
    }

    /// <summary>
    /// Searches every depth under imposto and reads only the first gTribCompraGov found; null when
    /// there is none.
    /// </summary>
    private static TributoCompraGovernamentalNFAg? ExtrairTributoCompraGovernamental(XElement? imposto)
    {
        XElement? gTribCompraGov = imposto?.Descendants(Ns + "gTribCompraGov").FirstOrDefault();
        if (gTribCompraGov is null)
        {
            return null;
        }

        return new TributoCompraGovernamentalNFAg
        {
            AliquotaIbsUf = GetDecimal(gTribCompraGov, "pAliqIBSUF"),
            ValorTributoIbsUf = GetDecimal(gTribCompraGov, "vTribIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(gTribCompraGov, "pAliqIBSMun"),
            ValorTributoIbsMunicipal = GetDecimal(gTribCompraGov, "vTribIBSMun"),
            AliquotaCbs = GetDecimal(gTribCompraGov, "pAliqCBS"),
            ValorTributoCbs = GetDecimal(gTribCompraGov, "vTribCBS"),
        };
    }

    /// <summary>
    /// The gIBSCBS group is taken from IBSCBS or, when that wrapper or its child is missing,
    /// directly from imposto. A missing gIBSUF, gIBSMun or gCBS nulls only its own fields.
    /// </summary>
    private static IbsCbsItemNFAg? ExtrairIbsCbsItem(XElement? imposto)
    {
        XElement? ibsCbs = imposto?.Element(Ns + "IBSCBS");
        // If IBSCBS exists but lacks gIBSCBS, imposto is still checked directly; when both lack
        // it, the method returns null and any CST or cClassTrib under IBSCBS is not read.
        XElement? gIbsCbs = ibsCbs?.Element(Ns + "gIBSCBS") ?? imposto?.Element(Ns + "gIBSCBS");
        if (gIbsCbs is null)
        {
            return null;
        }

        XElement? gIbsUf = gIbsCbs.Element(Ns + "gIBSUF");
        XElement? gIbsMun = gIbsCbs.Element(Ns + "gIBSMun");
        XElement? gCbs = gIbsCbs.Element(Ns + "gCBS");

        return new IbsCbsItemNFAg
        {
            Cst = GetString(ibsCbs, "CST") ?? GetString(gIbsCbs, "CST"),
            ClassificacaoTributaria = GetString(ibsCbs, "cClassTrib") ?? GetString(gIbsCbs, "cClassTrib"),
            BaseCalculo = GetDecimal(gIbsCbs, "vBC"),
            AliquotaIbsUf = GetDecimal(gIbsUf, "pIBSUF"),
            ValorIbsUf = GetDecimal(gIbsUf, "vIBSUF"),
            AliquotaIbsMunicipal = GetDecimal(gIbsMun, "pIBSMun"),
            ValorIbsMunicipal = GetDecimal(gIbsMun, "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbsCbs, "vIBS"),
            AliquotaCbs = GetDecimal(gCbs, "pCBS"),
            ValorCbs = GetDecimal(gCbs, "vCBS"),
        };
    }

    /// <summary>
    /// Null only when total is missing. Product, discount, other and note totals are read from
    /// total first and from ICMSTot when they are absent or unparsable there. Example: total
    /// without vNF and ICMSTot with vNF 150.00 gives ValorTotalNota 150.00.
    /// </summary>
    private static TotaisNFAg? ExtrairTotais(XElement? total)
    {
        if (total is null)
        {
            return null;
        }

        // ICMSTot may be missing; GetDecimal then returns null for each value read from it.
        XElement? icmsTot = total.Element(Ns + "ICMSTot");
        return new TotaisNFAg
        {
            BaseCalculoIcms = GetDecimal(icmsTot, "vBC"),
            ValorIcms = GetDecimal(icmsTot, "vICMS"),
            ValorProdutos = GetDecimal(total, "vProd") ?? GetDecimal(icmsTot, "vProd"),
            ValorDesconto = GetDecimal(total, "vDesc") ?? GetDecimal(icmsTot, "vDesc"),
            ValorOutrasDespesas = GetDecimal(total, "vOutro") ?? GetDecimal(icmsTot, "vOutro"),
            ValorTotalNota = GetDecimal(total, "vNF") ?? GetDecimal(icmsTot, "vNF"),
            IbsCbs = ExtrairIbsCbsTotal(total.Element(Ns + "IBSCBSTot")),
        };
    }

    /// <summary>
    /// gIBSUF and gIBSMun sit inside gIBS, while gCBS is a direct child of IBSCBSTot; a missing
    /// group nulls only the values under it.
    /// </summary>
    private static IbsCbsTotalNFAg? ExtrairIbsCbsTotal(XElement? ibsCbsTot)
    {
        if (ibsCbsTot is null)
        {
            return null;
        }

        XElement? gIbs = ibsCbsTot.Element(Ns + "gIBS");
        XElement? gIbsUf = gIbs?.Element(Ns + "gIBSUF");
        XElement? gIbsMun = gIbs?.Element(Ns + "gIBSMun");
        XElement? gCbs = ibsCbsTot.Element(Ns + "gCBS");

        return new IbsCbsTotalNFAg
        {
            BaseCalculo = GetDecimal(ibsCbsTot, "vBCIBSCBS"),
            ValorIbsUf = GetDecimal(gIbsUf, "vIBSUF"),
            ValorIbsMunicipal = GetDecimal(gIbsMun, "vIBSMun"),
            ValorIbsTotal = GetDecimal(gIbs, "vIBS"),
            ValorCbs = GetDecimal(gCbs, "vCBS"),
        };
    }

    /// <summary>
    /// Uses the first gFat anywhere under infNFAg, not only a direct child; null when none exists.
    /// </summary>
    private static FaturamentoNFAg? ExtrairFaturamento(XElement infNFAg)
    {
        XElement? gFat = infNFAg.Descendants(Ns + "gFat").FirstOrDefault();
        if (gFat is null)
        {
            return null;
        }

        return new FaturamentoNFAg
        {
            DataVencimento = GetDateOnly(gFat, "dVencFat"),
            Competencia = GetString(gFat, "CompetFat"),
            CodigoBarras = GetString(gFat, "codBarras"),
        };
    }

    /// <summary>
    /// Null when protNFAg or its infProt is missing; the chNFAg read here is the value
    /// ExtrairChaveAcesso prefers for ChaveAcesso.
    /// </summary>
    private static ProtocoloAutorizacaoNFAg? ExtrairProtocolo(XElement? protNFAg)
    {
        XElement? infProt = protNFAg?.Element(Ns + "infProt");
        if (infProt is null)
        {
            return null;
        }

        return new ProtocoloAutorizacaoNFAg
        {
            Ambiente = GetString(infProt, "tpAmb"),
            ChaveAcesso = GetString(infProt, "chNFAg"),
            DataRecebimento = GetDateTimeOffset(infProt, "dhRecbto"),
            NumeroProtocolo = GetString(infProt, "nProt"),
            StatusCodigo = GetString(infProt, "cStat"),
            StatusMotivo = GetString(infProt, "xMotivo"),
        };
    }

    /// <summary>
    /// Null for a null parent or a missing child, otherwise the trimmed text of the element and all
    /// its descendants. An empty element gives an empty string, not null, so the ?? fallbacks
    /// elsewhere, such as uMed to uCom, do not apply to it.
    /// </summary>
    private static string? GetString(XElement? parent, string tag) =>
        parent?.Element(Ns + tag)?.Value?.Trim();

    /// <summary>
    /// Reads an unqualified attribute; a missing, non-integer or out-of-range value gives null.
    /// Example: nItem "2" gives 2 and "2a" gives null.
    /// </summary>
    private static int? GetIntAttribute(XElement? parent, string attributeName)
    {
        return int.TryParse((string?)parent?.Attribute(attributeName), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }

    /// <summary>
    /// NumberStyles.Integer accepts surrounding whitespace and a leading sign but not thousands
    /// separators; overflow or bad text gives null.
    /// </summary>
    private static int? GetInt(XElement? parent, string tag)
    {
        return int.TryParse(GetString(parent, tag), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;
    }

    /// <summary>
    /// NumberStyles.Number with the invariant culture uses a dot as decimal separator and accepts
    /// commas as thousands separators, so "1,234.50" gives 1234.50 while "12,50" gives 1250.
    /// </summary>
    private static decimal? GetDecimal(XElement? parent, string tag)
    {
        return decimal.TryParse(GetString(parent, tag), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;
    }

    /// <summary>
    /// An offset present in the text is kept; with DateTimeStyles.None, text without an offset is
    /// taken in the machine's local time zone. Unparsable or missing text gives null.
    /// </summary>
    private static DateTimeOffset? GetDateTimeOffset(XElement? parent, string tag)
    {
        return DateTimeOffset.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset value)
            ? value
            : null;
    }

    /// <summary>
    /// Parses with the invariant culture's date formats; missing or unparsable text gives null
    /// instead of an exception.
    /// </summary>
    private static DateOnly? GetDateOnly(XElement? parent, string tag)
    {
        return DateOnly.TryParse(GetString(parent, tag), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly value)
            ? value
            : null;
    }
}
