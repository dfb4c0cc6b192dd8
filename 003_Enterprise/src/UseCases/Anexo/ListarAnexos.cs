/*
 * Lists attachments, either for one fiscal note number or for one entity, ordered by attachment
 * date. The input is validated first, and a failure becomes an E000A error whose message is built
 * from the validator's text. Only valid input reaches the query, which joins attachments to items.
 * Any exception is turned into a failure result.
 */
using Enterprise.DB;
using Enterprise.Utils;
using Enterprise.Validacoes;
using Enterprise.UseCases.Erros;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.Anexo;

public class ListarAnexos : IListarAnexos
{
    public record Input
    {
        public int EntidadeOid { get; set; }
        public int? TwNumOrdNfs { get; set; }
    }

    public record Output
    {
        public List<OutputItem>? Itens { get; set; }
    }

    public record OutputItem
    {
        public int OidAnexo { get; set; }
        public int OidItemExterno { get; set; }
        public string NomeAnexo { get; set; }
        public DateTime DataAnexo { get; set; }
        public int? TWNUMORDNFS { get; set; }

    }

    public ResultadoOperacao<Output> Executar(Input input, EnterpriseDBContext dbContext)
    {
        try
        {
            //Realiza as validações
            ErroSistema erroSistema;
            // The query runs only after validation passes, and erroSistema is set only on the
            // false path.
            if (!_ExecutarValidacoes(input, out erroSistema))
            {
                return ResultadoOperacao<Output>.Falha(erroSistema);
            }

            return ResultadoOperacao<Output>.Sucesso(_ContinuarAposValidacoes(input, dbContext));
        }
        catch (Exception excecao)
        {
            return ObterResultadoOperacaoParaExcecao<Output>.Obter(excecao);
        }
    }

    private static bool _ExecutarValidacoes(Input input, out ErroSistema erroSistema)
    {
        const string codErroDadosInvalidos = "E000A";

        // The note number may be absent or positive, so 0 or -5 fails while null passes and the
        // query falls back to filtering by EntidadeOid.
        var resultadoValidacao = new PipelineValidacoes<Input>(input)
            .Adicionar(p => p != null, "Dados de entrada inválidos.")
            .Adicionar(p => !p.TwNumOrdNfs.HasValue || p.TwNumOrdNfs > 0, "Nota fiscal não informada.")
            .Executar();

        if (!resultadoValidacao.DadosValidos)
        {
            erroSistema = new ErroSistema
            {
                CodigoErro = codErroDadosInvalidos,
                Mensagem = new ObterMensagemErro().Executar(codErroDadosInvalidos, new() { ["%mensagem"] = resultadoValidacao.Mensagem })
            };
            return false;
        }

        erroSistema = null;
        return true;
    }

    //Continua nesse outro método para desafogar.
    private static Output _ContinuarAposValidacoes(Input input, EnterpriseDBContext dbContext)
    {
        var output = new Output();

        output.Itens = (from a in dbContext.Anexos
                        join b in dbContext.Itens on a.ItemOid equals b.Oid
                        where input.TwNumOrdNfs.HasValue ? a.TwNumOrdNfs == input.TwNumOrdNfs : a.EntidadeOid == input.EntidadeOid
                        orderby a.Data
                        select new OutputItem()
                        {
                            // NomeAnexo comes from the joined item's Codigo, while OidItemExterno
                            // is read through the ItemExterno navigation rather than the ItemOid
                            // join.
                            OidAnexo = a.Oid,
                            OidItemExterno = a.ItemExterno.Oid,
                            NomeAnexo = b.Codigo,
                            DataAnexo = a.Data,
                            TWNUMORDNFS = a.TwNumOrdNfs,
                        }).ToList();
        return output;
    }

}

public interface IListarAnexos
{
    ResultadoOperacao<ListarAnexos.Output> Executar(ListarAnexos.Input input, EnterpriseDBContext dbContext);
}
