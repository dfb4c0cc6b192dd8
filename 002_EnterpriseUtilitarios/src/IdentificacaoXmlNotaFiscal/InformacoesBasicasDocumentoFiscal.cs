/*
 * Determines which fiscal document model an XML file holds by reading only as far as needed.
 * Executar opens a forward-only reader and branches on the root element's namespace. Most
 * namespaces settle the model on their own. For the two namespaces whose documents share a root,
 * LerInformacoesDoBlocoIde keeps scanning the same reader into the ide block and lets a
 * per-namespace lambda turn the mod code into a model. On that path it also captures tpNF and
 * finNFe. The result is an InformacoesBasicasDocumentoFiscal.
 */
using System.Xml;

namespace Enterprise.Utilitarios.IdentificacaoXmlNotaFiscal;

public sealed class IdentificarModeloDocumentoFiscalXml
{
    private const string NamespaceNFe = "http://www.portalfiscal.inf.br/nfe";
    private const string NamespaceCTe = "http://www.portalfiscal.inf.br/cte";
    private const string NamespaceMDFe = "http://www.portalfiscal.inf.br/mdfe";
    private const string NamespaceNF3e = "http://www.portalfiscal.inf.br/nf3e";
    private const string NamespaceNFSeNacional = "http://www.sped.fazenda.gov.br/nfse";
    private const string NamespaceNFCom = "http://www.portalfiscal.inf.br/nfcom";
    private const string NamespaceNFAg = "http://www.portalfiscal.inf.br/nfag";
    /// <summary>
    /// Shared by every call. With DtdProcessing.Prohibit, a document that contains a DOCTYPE makes
    /// the reader throw XmlException. A null XmlResolver means no external resource is fetched
    /// while reading.
    /// </summary>
    private static readonly XmlReaderSettings _configuracaoLeitura = new()
    {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null
    };

    /// <summary>
    /// Errors from opening or reading the file, such as a missing path or malformed XML, are not
    /// caught and reach the caller.
    /// </summary>
    public InformacoesBasicasDocumentoFiscal Executar(string caminhoArquivo)
    {
        using var reader = XmlReader.Create(caminhoArquivo, _configuracaoLeitura);

        // MoveToContent skips the declaration, comments and whitespace and stops on the root
        // element. An empty document or a document without an element yields Desconhecido.
        if (reader.MoveToContent() != XmlNodeType.Element)
            return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.Desconhecido };

        // A root element with no namespace has an empty NamespaceURI, so it falls to the default
        // branch.
        switch (reader.NamespaceURI)
        {
            case NamespaceNFe:
                // The same reader is passed on, already positioned on the root, so the scan
                // continues from there rather than restarting. For example, mod "65" here gives
                // NFCe, and "99" gives Desconhecido.
                return LerInformacoesDoBlocoIde(reader, mod => mod switch
                {
                    "55" => ModeloDocumentoFiscalXml.NFe,
                    "65" => ModeloDocumentoFiscalXml.NFCe,
                    _ => ModeloDocumentoFiscalXml.Desconhecido
                });
            case NamespaceCTe:
                return LerInformacoesDoBlocoIde(reader, mod => mod switch
                {
                    "57" => ModeloDocumentoFiscalXml.CTe,
                    "67" => ModeloDocumentoFiscalXml.CTeOS,
                    _ => ModeloDocumentoFiscalXml.Desconhecido
                });
            case NamespaceMDFe:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.MDFe };
            case NamespaceNFCom:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.NFCom };
            case NamespaceNF3e:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.NF3e };
            case NamespaceNFAg:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.NFAg };
            case NamespaceNFSeNacional:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.NFSeNacional };
            default:
                return new InformacoesBasicasDocumentoFiscal { Modelo = ModeloDocumentoFiscalXml.Desconhecido };
        }
    }

    /// <summary>
    /// If no ide element is ever found, the loop reads to the end of the document and returns an
    /// object whose Modelo is the enum's default value and whose text fields are null.
    /// </summary>
    private InformacoesBasicasDocumentoFiscal LerInformacoesDoBlocoIde(XmlReader reader, Func<string, ModeloDocumentoFiscalXml> resolverModeloPeloMod)
    {
        var informacoes = new InformacoesBasicasDocumentoFiscal();
        int? nivelBase = null;

        while (reader.Read())
        {
            // Matches by local name only, at any depth and in any namespace. A later ide element
            // overwrites nivelBase.
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "ide")
            {
                nivelBase = reader.Depth;
                continue;
            }
            if (nivelBase.HasValue)
            {
                if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "ide" &&
                    reader.Depth == nivelBase.Value)
                    break;

                // Only direct children of ide are read. Deeper elements with the same names are
                // ignored.
                if (reader.NodeType == XmlNodeType.Element && reader.Depth == nivelBase.Value + 1)
                {
                    switch (reader.LocalName)
                    {
                        case "mod":
                            // ReadElementContentAsString moves the reader past the element's end
                            // tag. It throws if the element contains child elements.
                            informacoes.Modelo = resolverModeloPeloMod(reader.ReadElementContentAsString());
                            continue;
                        case "tpNF":
                            informacoes.TipoOperacao = reader.ReadElementContentAsString();
                            continue;
                        case "finNFe":
                            informacoes.FinalidadeEmissao = reader.ReadElementContentAsString();
                            continue;
                        default:
                            continue;
                    }
                }
            }
        }

        return informacoes;
    }
}

/// <summary>
/// TipoOperacao and FinalidadeEmissao hold raw, unvalidated text. They are set only on the
/// ide-scanning path, and only when those children are present.
/// </summary>
public class InformacoesBasicasDocumentoFiscal
{
    public ModeloDocumentoFiscalXml Modelo { get; set; }
    public string? FinalidadeEmissao { get; set; }
    public string? TipoOperacao { get; set; }
}
