using System.Security.Cryptography;
using System.Text;
using Enterprise.Web.Middleware;

namespace Enterprise.Web.Seguranca;

/// <summary>
/// Gerencia a sessao de ETL em memoria: uma unica sessao por vez, com chave gerada automaticamente.
/// 
/// Modelo de duas fases
/// --------------------
/// Fase 1 — iniciarSessao (Hash): o cliente prova que conhece o segredo via assinatura MD5.
///   Se valido, a API cria a sessao, gera a chave de 16 caracteres e a devolve.
///   O estado resultante e <see cref="SessaoAtiva"/> = true, <see cref="CargaAtiva"/> = false.
/// 
/// Fase 2 — iniciarCarga / finalizarCarga (Key): o cliente autenticado usa a chave para
///   demonstrar continuidade de sessao. iniciarCarga ativa <see cref="CargaAtiva"/>;
///   finalizarCarga desativa. A sessao continua viva entre cargas.
/// 
/// Regras
/// ------
/// <list type="bullet">
///   <item>Sessao unica: a API so aceita uma sessao ETL por vez — <see cref="SessaoAtiva"/> deve ser false antes de criar uma nova.</item>
///   <item>Timeout: a carga ativa expira por inatividade (<see cref="TempoExpiracaoCarga"/>), caso o processo chamador
///       nao a finalize explicitamente.</item>
/// </list>
/// </summary>
public class GerenciadorSessaoETL
{
    private const string PrefixoAssinatura = "<PREFIXO_ASSINATURA_ETL>";
    private const int TamanhoHash = 8;
    private const int ToleranciaMinutos = 2;

    private readonly object _trava = new();
    private string? _chaveSessao;
    private bool _cargaAtiva;
    private DateTime _ultimaAtividadeCarga;

    private static readonly TimeSpan TempoExpiracaoCarga = TimeSpan.FromSeconds(EtlAssinaturaConfiguracao.ETL_JANELA_TIMESTAMP_SEGUNDOS);

    /// <summary>
    /// Inicio de sessao ETL: recebe o hash MD5 do cliente, valida e, se OK, cria a sessao
    /// e retorna a chave de 16 caracteres. Sessao fica ativa (<see cref="SessaoAtiva"/>=true),
    /// mas <see cref="CargaAtiva"/>=false.
    /// </summary>
    public (bool ok, string resposta) IniciarSessao(string hashCliente)
    {
        lock (_trava)
        {
            ExpirarCargaSeInativa();

            if (_chaveSessao is not null)
            {
                return (false, "Já existe uma sessão ETL ativa. Finalize-a antes de iniciar outra.");
            }

            if (!ValidarHash(hashCliente) || HashJaUsado(nameof(IniciarSessao), hashCliente))
            {
                return (false, "Hash de autenticação inválido.");
            }

            _chaveSessao = Guid.NewGuid().ToString("N")[..16];
            _cargaAtiva = false;

            return (true, _chaveSessao);
        }
    }

    public (bool ok, string mensagem) IniciarCarga(string chave)
    {
        lock (_trava)
        {
            if (!ChaveValida(chave))
            {
                return (false, "Chave de sessão inválida.");
            }

            _cargaAtiva = true;
            _ultimaAtividadeCarga = DateTime.UtcNow;

            return (true, "Carga iniciada.");
        }
    }

    public (bool ok, string? mensagem) ValidarAcessoCarga(string chave)
    {
        lock (_trava)
        {
            ExpirarCargaSeInativa();

            if (!ChaveValida(chave))
            {
                return (false, "Chave de sessão inválida.");
            }

            if (!_cargaAtiva)
            {
                return (false, "Nenhuma carga ativa. Invoque /iniciarCarga primeiro.");
            }

            _ultimaAtividadeCarga = DateTime.UtcNow;
            return (true, null);
        }
    }

    public (bool ok, string mensagem) FinalizarCarga(string chave)
    {
        lock (_trava)
        {
            if (!ChaveValida(chave))
            {
                return (false, "Chave de sessão inválida.");
            }

            _cargaAtiva = false;
            return (true, "Carga finalizada.");
        }
    }

    /// <summary>
    /// Via hash (nao conhece a chave) — descarta a sessao sem exigir a chave.
    /// </summary>
    public (bool ok, string mensagem) DescartarSessao(string hash)
    {
        lock (_trava)
        {
            if (!ValidarHash(hash) || HashJaUsado(nameof(DescartarSessao), hash))
            {
                return (false, "Hash de autenticação inválido.");
            }

            _chaveSessao = null;
            _cargaAtiva = false;
            return (true, "Sessão descartada.");
        }
    }

    public (bool ok, string mensagem) FinalizarSessao(string chave)
    {
        lock (_trava)
        {
            if (!ChaveValida(chave))
            {
                return (false, "Chave de sessão inválida.");
            }

            _chaveSessao = null;
            _cargaAtiva = false;
            return (true, "Sessão encerrada.");
        }
    }

    //true quando a sessao esta aberta (fase 1 ja passou, chave emitida)
    public bool SessaoAtiva => _chaveSessao is not null;

    public bool CargaAtiva
    {
        get
        {
            lock (_trava)
            {
                ExpirarCargaSeInativa();
                return _cargaAtiva;
            }
        }
    }

    private bool ChaveValida(string? chave) => !string.IsNullOrEmpty(chave) && _chaveSessao == chave;

    private void ExpirarCargaSeInativa()
    {
        if (_cargaAtiva && (DateTime.UtcNow - _ultimaAtividadeCarga) > TempoExpiracaoCarga)
        {
            _cargaAtiva = false;
        }
    }

    private static bool ValidarTimestamp(string timestamp)
    {
        if (!DateTime.TryParseExact(timestamp, "yyyyMMddHHmm",
                null,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var recebido))
        {
            return false;
        }

        var diferenca = DateTime.UtcNow - recebido.ToUniversalTime();
        return Math.Abs(diferenca.TotalMinutes) <= ToleranciaMinutos;
    }

    //um hash abre uma sessao e descarta uma sessao uma vez so: a copia reenviada nos seus minutos e recusada
    private static bool HashJaUsado(string operacao, string hashCliente)
    {
        var agora = DateTimeOffset.UtcNow;
        return !EtlAssinaturaMiddleware._RegistrarNonceSeInedito(operacao, hashCliente.ToLowerInvariant(), agora.AddMinutes(ToleranciaMinutos + 1), agora);
    }

    //try current minute first (most common), then the previous minutes
    private static bool ValidarHash(string? hashCliente)
    {
        if (string.IsNullOrEmpty(hashCliente))
        {
            return false;
        }

        var agora = DateTime.UtcNow;
        for (int minutosAtras = 0; minutosAtras <= ToleranciaMinutos; minutosAtras++)
        {
            var horaInformada = agora.AddMinutes(-minutosAtras).ToString("yyyyMMddHHmm");
            var seed = PrefixoAssinatura + horaInformada;
            using var md5 = MD5.Create();
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(seed));
            var hashEsperado = BitConverter.ToString(bytes).Replace("-", "").ToLower()[..TamanhoHash];

            if (string.Equals(hashCliente, hashEsperado, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
