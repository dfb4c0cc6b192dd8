/*
 * Declares the options: required -t/--tipoMessageBox chooses the dialog, required -m/--mensagem
 * gives its text, and optional -c/--titulo stays null when omitted.
 */
using CommandLine;

namespace EnterpriseMessageBox;

internal class ArgumentosLinhaDeComando
{
	[Option('t', "tipoMessageBox", Required = true, HelpText = "Tipo de caixa de diálogo: MESSAGE_BOX_OK, MESSAGE_BOX_SIM_NAO, MESSAGE_BOX_INPUT")]
	public string TipoMessageBox { get; set; }

	[Option('m', "mensagem", Required = true, HelpText = "Mensagem a ser exibida")]
	public string Mensagem { get; set; }

	[Option('c', "titulo", Required = false, HelpText = "Título da caixa de diálogo")]
	public string Titulo { get; set; }
}
