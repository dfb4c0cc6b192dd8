/*
 * Holds the input and output records for registering an application's access from a device, plus a
 * static helper class for that feature. The helpers build a generic validation error from a
 * message in Mensagens, check against the database that an application or user exists, and
 * batch-load display names into dictionaries. NomeOuNulo then reads a single name from one of
 * those dictionaries without a null check at the call site. LogOperCad builds the operation-log
 * input, with reference and history texts, for inclusions, changes, deletions and revalidations.
 */
using Enterprise.Models;
using Enterprise.UseCases.Erros;
using Enterprise.DB;
using Microsoft.EntityFrameworkCore;

namespace Enterprise.UseCases.AcessoAplicativoDispositivo
{
    //--------------------------------------CADASTRAR--------------------------------------//

    public record CadastrarAcessoAplicativoDispositivoInput
    {
        public int OidAplicativo { get; set; }
        public string IDDispositivo { get; set; }
        public string ModeloDispositivo { get; set; }
        public string Descricao { get; set; }
        public int OidUsuario { get; set; }
    }

    /// <summary>
    /// Returns the stored record's state. Besides the input data, it carries the record ID, a
    /// Situacao text, audit timestamps, the creating and updating user oids, and a Hash.
    /// </summary>
    public record CadastrarAcessoAplicativoDispositivoOutput
    {
        public int ID { get; set; }
        public int OidAplicativo { get; set; }
        public string IDDispositivo { get; set; }
        public string ModeloDispositivo { get; set; }
        public string Descricao { get; set; }
        /// <summary>
        /// Held as text; the SITUACAO_INVALIDA message lists AUTORIZADO, NAO_AUTORIZADO and
        /// AUTORIZACAO_PENDENTE as the valid values.
        /// </summary>
        public string Situacao { get; set; }
        public DateTime CriadoEm { get; set; }
        public DateTime AtualizadoEm { get; set; }
        public int CriadoPor { get; set; }
        public int AtualizadoPor { get; set; }
        public string Hash { get; set; }
    }

    //--------------------------------------CONSTANTES E HELPERS--------------------------------------//

    public static class ConstantesAcessoAplicativoDispositivo
    {
        //Tamanho

        public const int TAMANHO_MAXIMO_DESCRICAO = 200;

        //Ids dos aplicativos que possuem o controle de Acesso habilitado
        public static readonly int[] AplicativosComControleDeAcesso = {
            41835
        };



        //Validações no sistema

        public static ResultadoOperacao<T> ErroValidacao<T>(string mensagem)
        {
            // Every validation failure shares the generic code E000A. The caller's text is passed
            // as the %mensagem parameter of that error message, and Resultado is default(T), so it
            // is null for reference types.
            return new ResultadoOperacao<T>()
            {
                Status = StatusOperacao.ERRO,
                Resultado = default,
                Erro = new ErroSistema()
                {
                    CodigoErro = "E000A",
                    Mensagem = new ObterMensagemErro().Executar("E000A", new Dictionary<string, string>()
                    {{ "%mensagem", mensagem}})
                }
            };
        }

        public static bool AplicativoCadastrado(int oidAplicativo, EnterpriseDBContext dbContext)
        {
            // This is a read-only existence query. An application whose Excluido flag is set
            // counts as not registered.
            return dbContext.Aplicativos.AsNoTracking().Any(a => a.Oid == oidAplicativo && !a.Excluido);
        }

        public static bool UsuarioCadastrado(int oidUsuario, EnterpriseDBContext dbContext)
        {
            // Unlike applications, users are not filtered by an Excluido flag, so any row with the
            // oid counts.
            return dbContext.Usuarios.AsNoTracking().Any(u => u.Oid == oidUsuario);
        }

        //----Nomes de exibição (join)----
        // Aplicativo e Usuario sao Itens (Nome), nao Bases (Codigo|Descricao), entao o nome do aplicativo e do
        // usuario nao sao obtidos por mapeamento automatico complexo - somos explicitos aqui.


        public static Dictionary<int, string> NomesAplicativos(IEnumerable<int> oids, EnterpriseDBContext dbContext)
        {
            // Null or empty input returns an empty dictionary without touching the database.
            // Duplicates are removed first, so for [5, 5, 7] the query filters on [5, 7] only.
            List<int> distintos = oids?.Distinct().ToList() ?? new List<int>();
            if (distintos.Count == 0)
                return new Dictionary<int, string>();

            // The oid filter runs in the database. After ToList, blank names are dropped and the
            // rest are trimmed in memory, so an oid with a null or whitespace name is left out of
            // the result and NomeOuNulo yields null for it.
            return dbContext.Aplicativos.AsNoTracking()
                .Where(a => distintos.Contains(a.Oid))
                .Select(a => new { a.Oid, a.Nome })
                .ToList()
                .Where(a => !string.IsNullOrWhiteSpace(a.Nome))
                .ToDictionary(a => a.Oid, a => a.Nome.Trim());
        }

        public static Dictionary<int, string> NomesUsuarios(IEnumerable<int> oids, EnterpriseDBContext dbContext)
        {
            List<int> distintos = oids?.Distinct().ToList() ?? new List<int>();
            if (distintos.Count == 0)
                return new Dictionary<int, string>();

            // This is the same lookup as for applications. For example, a stored name of "  Admin
            // " comes back as "Admin", and a user with a blank name is left out of the result.
            return dbContext.Usuarios.AsNoTracking()
                .Where(u => distintos.Contains(u.Oid))
                .Select(u => new { u.Oid, u.Nome })
                .ToList()
                .Where(u => !string.IsNullOrWhiteSpace(u.Nome))
                .ToDictionary(u => u.Oid, u => u.Nome.Trim());
        }

        public static string NomeOuNulo(IReadOnlyDictionary<int, string> nomes, int oid)
        {
            // A null dictionary and a missing oid both give null, so callers can pass the
            // dictionary straight through.
            return nomes != null && nomes.TryGetValue(oid, out string nome) ? nome : null;
        }

        //Mensagens de erro

        public static class Mensagens
        {
            // Entradas / validações básicas
            public const string APLICATIVO_NAO_INFORMADO = "AplicativoOid não informado.";
            public const string APLICATIVO_NAO_CADASTRADO = "AplicativoOid não cadastrado.";
            public const string USUARIO_NAO_INFORMADO = "UsuarioOID não informado.";
            public const string USUARIO_NAO_CADASTRADO = "UsuarioOID não cadastrado.";
            public const string DISPOSITIVO_NAO_INFORMADO = "DispositivoID não informado.";
            public const string DISPOSITIVO_JA_CADASTRADO = "Dispositivo já cadastrado.";
            public const string ID_NAO_INFORMADO = "ID não informado.";
            public const string DISPOSITIVO_NAO_CADASTRADO = "Dispositivo não cadastrado.";

            // Situação
            public const string SITUACAO_NAO_INFORMADA = "Situação não informada.";
            public const string SITUACAO_INVALIDA = "Situação inválida. Valores válidos:  AUTORIZADO, NAO_AUTORIZADO, AUTORIZACAO_PENDENTE.";
            public const string REGISTRO_JA_VALIDO = "O registro de acesso deste dispositivo já está válido.";

            // Período
            public const string DATA_INICIAL_INVALIDA = "Data inicial inválida.";
            public const string DATA_FINAL_INVALIDA = "Data final inválida.";
            public const string DATA_INICIAL_MAIOR_QUE_FINAL = "Data inicial maior que a data final.";

            public static string DispositivoAguardandoAutorizacao(string idDispositivo)
                => $"Dispositivo aguardando autorização [{idDispositivo}]. Contate o administrador.";

            public static string RegistroDeAcessoInvalido(string idDispositivo)
                => $"Registro de acesso inválido deste dispositivo [{idDispositivo}]. Contate o administrador.";

            /// <summary>
            /// Used when a record is in an invalid state. The text tells the admin to revalidate
            /// the device's access or delete the record so the app registers the device again.
            /// </summary>
            public static string RegistroInvalidoNaoPodeSerAlterado(string idDispositivo)
                => $"Registro de acesso inválido deste dispositivo [{idDispositivo}]. Não é possível alterá-lo: revalide o acesso do dispositivo ou exclua o registro para que o dispositivo seja cadastrado novamente pelo APP.";

            /// <summary>
            /// The text interpolates the int limit, which a const string cannot do, so this is
            /// static readonly. It reads "no máximo 200 caracteres".
            /// </summary>
            public static readonly string DESCRICAO_MAIOR_QUE_PERMITIDO = $"Descrição deve ter no máximo {TAMANHO_MAXIMO_DESCRICAO} caracteres.";

            /// <summary>
            /// The list of valid values is taken from SituacaoAcessoDispositivo.Filtraveis and
            /// joined with ", ", so the message follows that list.
            /// </summary>
            public static string SituacaoInvalidaNoFiltro(string situacao)
                => $"Situação inválida no filtro: {situacao}. Valores válidos: {string.Join(", ", SituacaoAcessoDispositivo.Filtraveis)}.";
        }
          
        //Log de operação

        public static class LogOperCad
        {
            public const string REFERENCIA = "Cadastro de Acesso de Dispositivos";
            public const string OPCAO = "Central de Cadastros - Acesso de Dispositivos";
            public const string ARQUIVO = "AcessoAplicativoDispositivo";

            /// <summary>
            /// For example, Referencia(Operacao.INCLUSAO, 12) gives "Cadastro de Acesso de
            /// Dispositivos - Inclusão ID = 12".
            /// </summary>
            public static string Referencia(Operacao tipo, int id)
                => $"{REFERENCIA} - {_Rotulo(tipo)} ID = {id}";

            public static string HistoricoAlteracaoSituacao(string situacaoAnterior, string situacaoNova)
                => $"Situação alterada de [{situacaoAnterior}] para [{situacaoNova}]";

            public static string ReferenciaRevalidacao(int id)
                => $"{REFERENCIA} - Revalidação ID = {id}";

            /// <summary>
            /// Only the previous situation is cut, to at most 60 characters; the new one is written
            /// in full.
            /// </summary>
            public static string HistoricoRevalidacao(string situacaoAnterior, string situacaoNova)
                => $"Integridade revalidada: situação alterada de [{_Cortar(situacaoAnterior, 60)}] para [{situacaoNova}].";

            /// <summary>
            /// Null becomes an empty string. A longer value keeps its first maximo characters, so
            /// 75 characters with maximo 60 keeps 60.
            /// </summary>
            private static string _Cortar(string valor, int maximo)
                => valor == null ? string.Empty : (valor.Length > maximo ? valor.Substring(0, maximo) : valor);

            /// <summary>
            /// Builds the entry as an ATUALIZACAO with the revalidation history text. The
            /// with-expression then replaces Historico with ReferenciaRevalidacao, because
            /// Referencia would label ATUALIZACAO through _Rotulo's fallback as "Exclusão".
            /// </summary>
            public static Enterprise.UseCases.LogOperacao.GravarLogOperacaoInput GerarDadosRevalidacao(int id, string situacaoAnterior, string situacaoNova, int usuarioOid)
                => GerarDados(Operacao.ATUALIZACAO, id, HistoricoRevalidacao(situacaoAnterior, situacaoNova), usuarioOid) with
                {
                    Historico = ReferenciaRevalidacao(id)
                };

            /// <summary>
            /// A null history text is stored as an empty string. Filial is always empty, and Opcao,
            /// Arquivo and Sistema are fixed for this feature.
            /// </summary>
            public static Enterprise.UseCases.LogOperacao.GravarLogOperacaoInput GerarDados(Operacao tipo, int id, string historicoAlteracao, int usuarioOid)
                => new()
                {
                    Tipo = tipo,
                    Historico = Referencia(tipo, id),
                    HistoricoAlteracao = historicoAlteracao ?? string.Empty,
                    Filial = string.Empty,
                    Opcao = OPCAO,
                    Arquivo = ARQUIVO,
                    UsuarioOid = usuarioOid,
                    Sistema = Enterprise.Utils.Constantes.LogOperacao.Sistema.ENTERPRISE_API
                };

            /// <summary>
            /// Only ALTERACAO and INCLUSAO have their own labels; every other Operacao value,
            /// ATUALIZACAO included, falls to "Exclusão".
            /// </summary>
            private static string _Rotulo(Operacao tipo) => tipo switch
            {
                Operacao.ALTERACAO => "Alteração",
                Operacao.INCLUSAO => "Inclusão",
                _ => "Exclusão"
            };
        }

    }

}
