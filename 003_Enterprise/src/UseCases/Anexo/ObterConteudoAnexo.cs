/*
 * Returns an attachment's content as bytes, looked up by attachment oid. Stored text is preferred
 * and encoded as Windows-1252. Binary data is used when the text is blank, and an empty array is
 * returned when neither exists or the oid matches nothing.
 */
using System.Text;
using Enterprise.DB;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Anexo;

public class ObterConteudoAnexo
{
    public ResultadoOperacao<byte[]> Executar(int oid, EnterpriseDBContext dbContext)
    {
        try
        {
            var result = new ResultadoOperacao<byte[]>
            {
                Status = StatusOperacao.SUCESSO,
                Resultado = _ObterConteudo(oid, dbContext),
                Erro = null
            };

            return result;
        }
        catch (Exception excecao)
        {
            return ObterResultadoOperacaoParaExcecao<byte[]>.Obter(excecao);
        }
    }

    private byte[] _ObterConteudo(int oid, EnterpriseDBContext dbContext)
    {
        // FirstOrDefault yields null for an unknown oid, and the null-conditional reads below then
        // fall through to the empty array.
        var dbResult = (from a in dbContext.Anexos.AsNoTracking()
                        join b in dbContext.Itens on a.ItemExterno.Oid equals b.Oid
                        where a.Oid == oid
                        select new { DadoTexto = a.ItemExterno.DadoTexto, Dado = a.ItemExterno.Dado }).FirstOrDefault();

        var conteudo = dbResult?.DadoTexto;
        var result = Array.Empty<byte>();

        // Whitespace-only text counts as absent, and the stored binary is returned only when it
        // has at least one byte.
        if (String.IsNullOrWhiteSpace(conteudo))
        {
            if (dbResult?.Dado != null && dbResult.Dado.Length > 0)
                return dbResult.Dado;
        }

        if (!String.IsNullOrEmpty(conteudo) && !String.IsNullOrWhiteSpace(conteudo))
        {
            // On .NET Core, code page 1252 is available only after this provider is registered.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var win1252 = Encoding.GetEncoding(1252);

            // Windows-1252 is single-byte, so each character becomes exactly one byte.
            result = win1252.GetBytes(conteudo);
        }

        return result;
    }
}
