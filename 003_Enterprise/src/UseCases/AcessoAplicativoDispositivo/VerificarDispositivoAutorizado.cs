/*
 * Decides whether a device is authorized for an application. Executar validates the input, looks
 * up the stored access row by application id and device id, and checks that row's hash. It returns
 * a status string, an Autorizado flag and an optional message. Validation failures and exceptions
 * come back as error results instead of propagating.
 */
using System;
using System.Linq;
using System.Text.Json;
using Enterprise.DB;
using Enterprise.Models;
using Enterprise.Utils;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo
{
    public class VerificarDispositivoAutorizado
    {
        /// <summary>
        /// Validation runs first, and the access rows are queried only when all checks pass. Any
        /// exception, including one from the database, is converted by
        /// ObterResultadoOperacaoParaExcecao into an error result.
        /// </summary>
        public virtual ResultadoOperacao<VerificarDispositivoAutorizadoOutput> Executar(VerificarDispositivoAutorizadoInput dados, EnterpriseDBContext dbContext)
        {
            try
            {
                var resValidacao = _ExecutarValidacoes(dados, dbContext);

                if (!resValidacao.DadosValidos)
                    return ConstantesAcessoAplicativoDispositivo.ErroValidacao<VerificarDispositivoAutorizadoOutput>(resValidacao.Mensagem);

                return _ContinuarAposValidacoes(dados, dbContext);
            }
            catch (Exception ex)
            {
                return ObterResultadoOperacaoParaExcecao<VerificarDispositivoAutorizadoOutput>.Obter(ex);
            }
        }

        public Validacoes.ResultadoValidacao<VerificarDispositivoAutorizadoInput> _ExecutarValidacoes(VerificarDispositivoAutorizadoInput dados, EnterpriseDBContext dbContext)
        {
            // Checks run in the order added. The first accepts only a non-null input with a
            // positive OidAplicativo, and the second queries the database to confirm that
            // application exists.
            var pipe = new Validacoes.PipelineValidacoes<VerificarDispositivoAutorizadoInput>(dados);
            return pipe
                .Adicionar(p => p != null && p.OidAplicativo > 0, "AplicativoOid não informado.")
                .Adicionar(p => ConstantesAcessoAplicativoDispositivo.AplicativoCadastrado(p.OidAplicativo, dbContext), "AplicativoOid não cadastrado.")
                .Adicionar(p => !string.IsNullOrWhiteSpace(p.IDDispositivo), "DispositivoID não informado.")
                .Executar();
        }

        private static ResultadoOperacao<VerificarDispositivoAutorizadoOutput> _ContinuarAposValidacoes(VerificarDispositivoAutorizadoInput dados, EnterpriseDBContext dbContext)
        {
            // This is a read-only lookup without change tracking. When several rows match the
            // pair, FirstOrDefault takes the first one.
            var registro = dbContext.AcessoAplicativoDispositivo
                .AsNoTracking()
                .FirstOrDefault(x => x.OidAplicativo == dados.OidAplicativo && x.IDDispositivo == dados.IDDispositivo);

            string situacao;

            if (registro == null)
                situacao = "NAO_CADASTRADO";
            else
            {
                // The stored Situacao is used only if the stored Hash matches the row's
                // application id, device id and situation. A row whose Situacao was edited without
                // updating Hash therefore reports INVALIDO.
                var hashValido = Utils.AcessoAplicativoDispositivoHash.Conferir(
                    registro.OidAplicativo,
                    registro.IDDispositivo,
                    registro.Situacao,
                    registro.Hash);

                if (!hashValido)
                    situacao = "INVALIDO";
                else situacao = registro.Situacao;
            }

            // Autorizado is true only for the exact text AUTORIZADO. The message uses the stored
            // device id when a row exists, and otherwise the one given in the input.
            return ResultadoOperacao<VerificarDispositivoAutorizadoOutput>.Sucesso(
                new VerificarDispositivoAutorizadoOutput
                {
                    Situacao = situacao,
                    Autorizado = situacao == "AUTORIZADO",
                    Mensagem = ObterMensagemSituacao(situacao, registro?.IDDispositivo ?? dados.IDDispositivo)
                });
        }

        /// <summary>
        /// Maps a situation to its user message. Both pending states share the
        /// waiting-for-authorization text, while AUTORIZADO and any unrecognized value give null.
        /// </summary>
        public static string? ObterMensagemSituacao(string situacao, string idDispositivo)
        {
            switch (situacao)
            {
                case "AUTORIZACAO_PENDENTE":
                case "NAO_AUTORIZADO":
                    return ConstantesAcessoAplicativoDispositivo.Mensagens.DispositivoAguardandoAutorizacao(idDispositivo);
                case "NAO_CADASTRADO":
                    return "Dispositivo não cadastrado.";
                case "INVALIDO":
                    return ConstantesAcessoAplicativoDispositivo.Mensagens.RegistroDeAcessoInvalido(idDispositivo);
                default:
                    return null;
            }
        }
    }

    public record VerificarDispositivoAutorizadoInput
    {
        public int OidAplicativo { get; set; }
        public string IDDispositivo { get; set; }
    }

    public record VerificarDispositivoAutorizadoOutput
    {
        public string Situacao { get; set; }
        public bool Autorizado { get; set; }
        public string? Mensagem { get; set; }
    }
}
