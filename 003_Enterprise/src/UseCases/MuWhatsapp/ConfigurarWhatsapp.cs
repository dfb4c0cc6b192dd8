/*
 * Sets up a WhatsApp session for a user. It derives the session name from the code and type,
 * validates it, then makes sure a token exists and starts the session. It then polls for the QR
 * code until one arrives or three minutes pass. Each failure path removes the partial session
 * through ApagarSessaoWhatsapp. The only exception is a token failure, which returns before the
 * session starts. Results travel as ResultadoOperacao values, and any exception is converted by
 * ObterResultadoOperacaoParaExcecao.
 */
using System.Diagnostics;
using System.Globalization;
using Enterprise.DB;
using Enterprise.UseCases.Erros;
using Enterprise.UseCases.MuWhatsapp.EndPoints;
using Enterprise.UseCases.MuWhatsapp.EndPoints.Contratos;
using Enterprise.Utils;
using Enterprise.Validacoes;

namespace Enterprise.UseCases.MuWhatsapp;

public class ConfigurarWhatsapp
{
    private readonly Logging.Log log = new Logging.Log("configurarWhatsapp");

    /// <summary>
    ///     Configura uma sessão do MU-Whatsapp para um usuário e retorna os dados da sessão, incluindo o QRCode para leitura.
    ///     O processo envolve validações dos parâmetros, geração e armazenamento do token, iniciação da sessão e obtenção do
    ///     QRCode. Se não for possível obter o QRCode, a sessão é apagada para evitar estados inconsistentes.
    /// </summary>
    /// <param name="oidUsuario">Oid do usuário para quem a sessão será configurada.</param>
    /// <param name="codigo">Código opcional do vendedor ou filial, dependendo do tipo da sessão.</param>
    /// <param name="tipo">Tipo da sessão: VENDEDOR, SESSAOPADRAO ou FILIAL.</param>
    /// <param name="dbContext">Contexto do banco de dados para validações de vendedor/filial.</param>
    /// <returns>Um resultado de operação contendo os dados da sessão ou o erro ocorrido.</returns>
    public ResultadoOperacao<InicioSessaoOutput> Executar(int oidUsuario, string codigo, string tipo, EnterpriseDBContext dbContext)
    {
        try
        {
            var obterSessaoWhatsapp = new ObterSessaoWhatsapp();
            // The session name computed here is the key for every later check, token lookup and
            // API call.
            var sessao = obterSessaoWhatsapp.@_(codigo, tipo);
            var validacoes = _ExecutarValidacoes(oidUsuario, sessao, codigo, tipo, dbContext);

            // A validation failure becomes error E000A, with the validation message substituted
            // for the %mensagem placeholder.
            var resultado = validacoes.DadosValidos
                ? _ContinuarAposValidacao(oidUsuario, sessao, codigo, tipo, dbContext)
                : new ResultadoOperacao<InicioSessaoOutput>
                {
                    Resultado = null,
                    Status = StatusOperacao.ERRO,
                    Erro = new ErroSistema
                    {
                        CodigoErro = "E000A",
                        Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>
                        {
                            { "%mensagem", validacoes.Mensagem }
                        })
                    }
                };
            return resultado;
        }
        catch (Exception e)
        {
            return ObterResultadoOperacaoParaExcecao<InicioSessaoOutput>.Obter(e);
        }
    }

    /// <summary>
    /// Returns early if the API is unavailable or the session list cannot be fetched, because the
    /// pipeline's duplicate-session rule needs that list.
    /// </summary>
    public ResultadoValidacao<object> _ExecutarValidacoes(int oidUsuario, string sessao, string codigo, string tipo, EnterpriseDBContext dbContext)
    {
        var validarDisponibilidadeMuWhatsapp = new ValidarDisponibilidadeMuWhatsapp().Executar();
        if (validarDisponibilidadeMuWhatsapp.Status != StatusOperacao.SUCESSO)
        {
            return new ResultadoValidacao<object>
            {
                DadosValidos = false,
                Mensagem = validarDisponibilidadeMuWhatsapp.Erro?.Mensagem ?? "API MuWhatsapp não está disponível."
            };
        }

        var resultadoListarSessoes = new ListarSessoes().@_(ConstantesMuWhatsapp.SecreteKey);
        if (resultadoListarSessoes.Status != StatusOperacao.SUCESSO)
        {
            return new ResultadoValidacao<object>
            {
                DadosValidos = false,
                Mensagem = resultadoListarSessoes.Erro.Mensagem
            };
        }

        var sessoesAtivas = resultadoListarSessoes.Resultado;
        var tokenSessao = TokenStorageWhatsapp.LoadToken(sessao);
        // The type check upper-cases tipo, so "vendedor" matches VENDEDOR. The code rule groups as
        // (type && condition) || ... . SESSAOPADRAO requires an empty code, while VENDEDOR and
        // FILIAL require a code accepted by their database check. The last two rules reject a
        // session that is already active or already has a stored token.
        return new PipelineValidacoes<object>()
            .Adicionar(_ => oidUsuario > 0, _ => "Não foi possível obter o OidUsuario através do Token.")
            .Adicionar(_ => validarDisponibilidadeMuWhatsapp.Status == StatusOperacao.SUCESSO, _ => validarDisponibilidadeMuWhatsapp.Erro?.Mensagem ?? "API MuWhatsapp não está disponível.")
            .Adicionar(_ => ConstantesMuWhatsapp.Tipos.validarTipo(tipo?.ToUpper()), _ => "Tipo inválido. Tipos válidos: [" + string.Join(", ", ConstantesMuWhatsapp.Tipos.Listar()) + "]")
            .Adicionar(a => tipo?.ToUpper() == ConstantesMuWhatsapp.Tipos.SessaoPadrao && string.IsNullOrEmpty(codigo) || tipo?.ToUpper() == ConstantesMuWhatsapp.Tipos.Vendedor && new ValidarCodigoVendedor()._(codigo, dbContext) || tipo?.ToUpper() == ConstantesMuWhatsapp.Tipos.Filial && new ValidarCodigoFilial()._(codigo, dbContext),
                _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(tipo) + " não encontrado ou código [" + codigo + "] inválido.")
            .Adicionar(_ => !sessoesAtivas.Contains(sessao), _ => "A sessão [" + sessao + "] já está ativa. Caso esteja com problemas para enviar mensagem apague os dados da sessão e configure novamente.")
            .Adicionar(_ => !TokenStorageWhatsapp.TokenExists(sessao), _ => "A sessão [" + sessao + "] já está ativa.Token já esta salvo. Caso esteja com problemas para enviar mensagem apague os dados da sessão e configure novamente.")
            .Executar();
    }

    /// <summary>
    /// Expects validation to have passed already. It runs token, start and QR-code steps in that
    /// order, because starting a session needs the saved token.
    /// </summary>
    public ResultadoOperacao<InicioSessaoOutput> _ContinuarAposValidacao(int oidUsuario, string sessao, string codigo, string tipo, EnterpriseDBContext dbContext)
    {
        var gerarToken = new GerarToken();
        var iniciarSessao = new IniciarSessao();
        var obterQrCodeSessao = new ObterQrCodeSessao();

        // Generates a token only when none is stored, so a call after successful validation always
        // creates one.
        if (!TokenStorageWhatsapp.TokenExists(sessao))
        {
            var resultadotoken = gerarToken._(sessao, ConstantesMuWhatsapp.SecreteKey);
            if (resultadotoken.Status != StatusOperacao.SUCESSO)
            {
                return ResultadoOperacao<InicioSessaoOutput>.Falha(resultadotoken.Erro);
            }
            // A blank token is treated as failure (E000C) and is never saved.
            if (string.IsNullOrWhiteSpace(resultadotoken.Resultado))
            {
                return ResultadoOperacao<InicioSessaoOutput>.Falha(new ErroSistema
                {
                    CodigoErro = "E000C",
                    Mensagem = "O MuWhatsapp não retornou um token para a sessão."
                });
            }

            TokenStorageWhatsapp.SaveToken(resultadotoken.Resultado, sessao);
        }

        var resultadoIniciarSessao = iniciarSessao._(sessao, false);
        if (resultadoIniciarSessao.Status != StatusOperacao.SUCESSO)
        {
            // Removes the data of the failed session before returning the start error. The
            // deletion result is ignored.
            new ApagarSessaoWhatsapp().Executar(oidUsuario, codigo, tipo, dbContext);
            return resultadoIniciarSessao;
        }

        // Polls every 400 ms for the first 10 seconds, then every 2 seconds until 3 minutes have
        // elapsed. That is about 25 + 85 polls plus call time. The condition is checked after the
        // sleep, so at least one poll happens.
        var relogioQrCode = Stopwatch.StartNew();
        byte[]? qrCode = null;
        do
        {
            var resultadoQrCode = obterQrCodeSessao._(sessao);
            if (resultadoQrCode.Status == StatusOperacao.SUCESSO)
            {
                qrCode = resultadoQrCode.Resultado;
                break;
            }
            var espera = relogioQrCode.Elapsed < TimeSpan.FromSeconds(10) ? TimeSpan.FromMilliseconds(400) : TimeSpan.FromSeconds(2);
            Thread.Sleep(espera);
        } while (relogioQrCode.Elapsed < TimeSpan.FromMinutes(3));

        if (qrCode != null)
        {
            // Reuses the start result's output object and fills it with the status, the session
            // name and the QR image bytes as Base64. A QRCODE_GERADO history event is then
            // recorded.
            resultadoIniciarSessao.Resultado.status = "qrcode";
            resultadoIniciarSessao.Resultado.session = sessao;
            resultadoIniciarSessao.Resultado.qrcode = Convert.ToBase64String(qrCode);
            new HistoricoEventoSessaoWhatsapp().Salvar(sessao, tipo?.ToUpperInvariant(), "QRCODE_GERADO", "CONFIGURACAO", oidUsuario);
        }
        else
        {
            ResultadoOperacao<bool>? resultadoApagarSessao = null;
            // Tries the cleanup up to 5 times, 1 second apart. The returned error is the same
            // whether or not the deletion succeeds.
            for (var tentativa = 0; tentativa < 5; tentativa++)
            {
                log.Info($"Tentando apagar sessão WhatsApp, tentativa {tentativa + 1} para o usuário {oidUsuario} e sessão '{sessao}'...");
                Console.WriteLine($"Tentando apagar sessão WhatsApp, tentativa {tentativa + 1} para o usuário {oidUsuario} e sessão '{sessao}'...");
                resultadoApagarSessao = new ApagarSessaoWhatsapp().Executar(oidUsuario, codigo, tipo, dbContext);
                if (resultadoApagarSessao.Status == StatusOperacao.SUCESSO)
                {
                    log.Info($"Sessão WhatsApp apagada com sucesso na tentativa {tentativa + 1}.");
                    Console.WriteLine($"Sessão WhatsApp apagada com sucesso na tentativa {tentativa + 1}.");
                    break;
                }
                log.Warn($"Falha ao apagar sessão WhatsApp na tentativa {tentativa + 1}: {resultadoApagarSessao.Erro?.Mensagem}");
                Console.WriteLine($"Falha ao apagar sessão WhatsApp na tentativa {tentativa + 1}: {resultadoApagarSessao.Erro?.Mensagem}");
                Thread.Sleep(1000);
            }

            return new ResultadoOperacao<InicioSessaoOutput>
            {
                Status = StatusOperacao.ERRO,
                Resultado = null,
                Erro = new ErroSistema
                {
                    CodigoErro = "E000C",
                    Mensagem = "Não foi possível obter o QRCode da sessão. Tente novamente."
                }
            };
        }

        // Wraps the output from the start call, now carrying the QR code, in a fresh success
        // result.
        return new ResultadoOperacao<InicioSessaoOutput>
        {
            Status = StatusOperacao.SUCESSO,
            Resultado = resultadoIniciarSessao.Resultado,
            Erro = default
        };
    }
}
