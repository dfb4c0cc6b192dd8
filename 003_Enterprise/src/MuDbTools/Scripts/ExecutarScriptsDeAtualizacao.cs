/*
 * Applies a fixed, ordered list of SQL update scripts to a named database, skipping any whose file
 * name is already recorded in ControleScriptsMudbTools. ExecutarScriptsBase builds the list and
 * may insert an extra trigger script after one entry. It rewrites Windows paths to /Enterprise/ on
 * Desktop or Linux, then runs each script through ExecutarSQL. Beforehand, the helpers query the
 * database for objects needing recreated triggers and read the control table through LerJson.
 */
using Enterprise.DB;
using Enterprise.Logging;
using Enterprise.Utils;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Enterprise.MuDbTools.Scripts;

public class ExecutarScriptsDeAtualizacao
{
	/// <summary>
	/// Runs scripts strictly in list order and throws at the first failure or missing file. Scripts
	/// that ran before that point stay applied; a later call skips them only if they appear in the
	/// control table, which this class reads but never writes.
	/// </summary>
	public static void ExecutarScriptsBase(string nomeBanco)
	{
		Log log = new Log(MethodBase.GetCurrentMethod().Name);
		// Each non-blank line holds one absolute script path, and the casing of the path differs
		// between entries. The indentation and the final indented line are removed later by Trim
		// and the empty-line check.
		string comandoResultado = @"
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\CriarDadosItemNFE.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_433131_LogoDanfe.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_438891.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_438775.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_435825.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_431359.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_438178.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_220750.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_432904.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\AdicionarColunaEXTIPI.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_Colunas_BaseCalFat.sql
                    C:\TrabalhoWeb\enterprise\Enterprise.Test.Integration\Tests\UseCases\CanalVenda\Script_PA_422642.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_439092.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_425549.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_411808.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_410765.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_396657.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_438892.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_426272.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_404018.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_446113.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_455418.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_449093.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_445603.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_451899_Favoritos_Filtros_Salvos_Central_Relatorios.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_456725.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_459039.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_466464.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_469531_MuWhatsapp.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_447400 _MensageriaWhatsApp.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_Ficha_471603.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_466484.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_430346.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_414608_Pix.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_479246.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_473519.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_479796.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_480879.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_488550.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_492055.sql
                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_436448.sql
                    C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\Script_PA_475218.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_476012.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_480729.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_491983.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_488725.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_493011.sql
                    C:\TrabalhoWeb\Enterprise\scripts_banco\alteracoes\Script_PA_496087.sql
                ";
		// When the check finds affected objects, the trigger script path is added as a new line
		// right after the Script_PA_436448.sql entry. It therefore runs after that script and
		// before the next one in the list.
		if (PrecisaRecriarTriggersMasterEn(nomeBanco))
		{
			comandoResultado = comandoResultado.Replace(
				"Script_PA_436448.sql",
				"Script_PA_436448.sql\r\n" +
					@"                    C:\trabalhoWeb\Enterprise\scripts_banco\alteracoes\TriggersMasterEnVersao918.sql");
		}
		if (ObterAmbienteDeExecucao.@_() == ObterAmbienteDeExecucao.AmbienteExecucao.Desktop || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			// The pattern escapes each backslash and matches without regard to case, so both
			// C:\TrabalhoWeb\Enterprise\ and C:\trabalhoWeb\Enterprise\ become /Enterprise/. For
			// example, C:\TrabalhoWeb\enterprise\scripts_banco\alteracoes\CriarDadosItemNFE.sql
			// becomes /Enterprise/scripts_banco/alteracoes/CriarDadosItemNFE.sql once the
			// remaining backslashes are replaced.
			comandoResultado = Regex.Replace(comandoResultado, "C:\\\\TrabalhoWeb\\\\enterprise\\\\", "/Enterprise/", RegexOptions.IgnoreCase).Replace('\\', '/');
		}
		// Splitting on both CR and LF handles either line ending. An indented blank line still
		// survives RemoveEmptyEntries, which is why each entry is trimmed and length-checked
		// below.
		string[] caminhosScripts = comandoResultado.Split(new char[2] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
		HashSet<string> listaScriptJaExecutados = ObterListaScriptJaExecutados(nomeBanco);
		foreach (string linha in caminhosScripts)
		{
			string caminhoScript = linha.Trim();
			if (caminhoScript.Length <= 0)
			{
				continue;
			}
			if (File.Exists(caminhoScript))
			{
				// Only the lowercased file name is compared, so a script recorded under another
				// folder or casing still counts as already run.
				string nomeArquivo = Path.GetFileName(caminhoScript).ToLowerInvariant();
				if (listaScriptJaExecutados.Contains(nomeArquivo))
				{
					log.Info("Script " + caminhoScript + " já foi executado anteriormente. Pulando.");
					continue;
				}
				log.Info("Executando script " + caminhoScript);
				try
				{
					ExecutarSQL.ParaBancoCTI(nomeBanco, File.ReadAllText(caminhoScript));
				}
				catch (Exception ex)
				{
					log.Error("Erro ao executar script " + caminhoScript + ": " + ObterStackTraceCompleta.Obter(ex));
					// The connection string is rebuilt from DB_HOST, DB_USER and DB_INSTANCE with
					// port 1433 and **** in place of the password. The error message thus names
					// the target database without carrying a real password.
					string stringConexao = ConfigEnv.LerVariaveisDoConfigEnv(new string[4] { "DB_HOST", "DB_USER", "DB_PASSWORD", "DB_INSTANCE" }).Pipe((Dictionary<string, string> variaveisConfigEnv) => ObterStringConexao.Obter(variaveisConfigEnv["DB_HOST"], variaveisConfigEnv["DB_USER"], "****", "1433", nomeBanco, variaveisConfigEnv["DB_INSTANCE"]));
					string separadorDestaque = "\n===================================================================================================================================\n";
					string mensagemErro = $"\n{separadorDestaque}Erro ao executar script SQL de atualizacao '{caminhoScript}' no banco.\nVerifique as configuracoes do banco de dados.\nString de conexao: {stringConexao}{separadorDestaque}";
					// The original exception is kept as the inner exception, and separator lines
					// frame the message.
					throw new Exception(mensagemErro, ex);
				}
			}
			else
			{
				// A missing file stops the whole run; it is not skipped.
				throw new Exception("Script " + linha.Trim() + " não foi encontrado.");
			}
		}
	}

	/// <summary>
	/// Returns an empty set when the control table does not exist in sys.tables, which makes every
	/// script in the list run.
	/// </summary>
	private static HashSet<string> ObterListaScriptJaExecutados(string nomeBanco)
	{
		HashSet<string> scriptsExecutados = new HashSet<string>();
		List<Dictionary<string, object>> totalTabela = LerJson(nomeBanco, "SELECT COUNT(1) AS Total FROM sys.tables WHERE name = 'ControleScriptsMudbTools'");
		if (totalTabela.Count == 0 || Convert.ToInt32(totalTabela[0]["Total"]) == 0)
		{
			return scriptsExecutados;
		}
		List<Dictionary<string, object>> linhas = LerJson(nomeBanco, "SELECT NomeScript FROM ControleScriptsMudbTools");
		foreach (Dictionary<string, object> item in linhas)
		{
			string nomeScript = item.TryGetValue("NomeScript", out object valor) ? valor?.ToString() : null;
			if (!string.IsNullOrWhiteSpace(nomeScript))
			{
				// Each name is reduced to its file name and lowercased so it compares with the
				// keys built in ExecutarScriptsBase. Null or blank values are ignored.
				scriptsExecutados.Add(Path.GetFileName(nomeScript.Trim()).ToLowerInvariant());
			}
		}
		return scriptsExecutados;
	}

	private static List<Dictionary<string, object>> LerJson(string nomeBanco, string SQLQuery)
	{
		// ParaBancoCTIRetornarJson returns a file path rather than the JSON itself, so the text is
		// read from disk before deserializing. A null result from JsonConvert becomes an empty
		// list.
		string path = ExecutarSQL.ParaBancoCTIRetornarJson(nomeBanco, SQLQuery);
		string input = File.ReadAllText(path);
		List<Dictionary<string, object>> source = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(input);
		return source ?? new List<Dictionary<string, object>>();
	}

	private static bool PrecisaRecriarTriggersMasterEn(string nomeBanco)
	{
		// Counts procedures ('P') and triggers ('TR') whose names start with EXCLUIDO and that
		// were created with QUOTED_IDENTIFIER off. Any count above zero makes the caller insert
		// the trigger script.
		SqlDataReader sqlDataReader = ExecutarSQL.ParaBancoCTIRetornarDataReader(nomeBanco, @"SELECT COUNT(1) QTD 
                    FROM SYS.SQL_MODULES M 
                     JOIN SYS.OBJECTS O ON M.OBJECT_ID = O.OBJECT_ID 
                    WHERE O.NAME LIKE 'EXCLUIDO%' 
                    AND O.TYPE IN ('P', 'TR') 
                    AND M.USES_QUOTED_IDENTIFIER = 0");
		// COUNT yields exactly one row, so a single Read positions the reader on it before
		// GetInt32(0).
		sqlDataReader.Read();
		return sqlDataReader.GetInt32(0) > 0;
	}
}
