/*
 * At startup, parses the command line and uses the dialog type to pick one of three dialogs, with
 * the title defaulting to Enterprise. It writes the user's answer to standard output. The app then
 * shuts down, whether or not parsing succeeded.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Windows;

namespace EnterpriseMessageBox;

public partial class App : Application
{
	private void MostrarMessageBoxOk(string mensagem, string titulo)
	{
		MessageBox.Show(mensagem, titulo, MessageBoxButton.OK);
	}

	private void MostrarMessageBoxSimNao(string mensagem, string titulo)
	{
		// Writes SIM for Yes and NAO for any other result.
		MessageBoxResult messageBoxResult = MessageBox.Show(mensagem, titulo, MessageBoxButton.YesNo);
		if (messageBoxResult == MessageBoxResult.Yes)
		{
			Console.WriteLine("SIM");
		}
		else
		{
			Console.WriteLine("NAO");
		}
	}

	private void MostrarMessageBoxInput(string mensagem, string titulo)
	{
		MessageBoxInput messageBoxInput = new MessageBoxInput(mensagem, titulo);
		// Subscribes before ShowDialog, which blocks, so the text is printed only when OK is
		// pressed; closing otherwise prints nothing.
		messageBoxInput.OnRespostaInformada += delegate(string resposta)
		{
			Console.WriteLine(resposta);
		};
		messageBoxInput.ShowDialog();
	}

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);
		Parser.Default.ParseArguments<ArgumentosLinhaDeComando>(e.Args).WithParsed(delegate(ArgumentosLinhaDeComando o)
		{
			string titulo = (string.IsNullOrEmpty(o.Titulo) ? "Enterprise" : o.Titulo);
			// An unknown type value is reported on the error output before Shutdown below.
			if (new Dictionary<string, Action>
			{
				{
					"MESSAGE_BOX_OK",
					delegate
					{
						MostrarMessageBoxOk(o.Mensagem, titulo);
					}
				},
				{
					"MESSAGE_BOX_SIM_NAO",
					delegate
					{
						MostrarMessageBoxSimNao(o.Mensagem, titulo);
					}
				},
				{
					"MESSAGE_BOX_INPUT",
					delegate
					{
						MostrarMessageBoxInput(o.Mensagem, titulo);
					}
				}
			}.TryGetValue(o.TipoMessageBox, out Action acao))
			{
				// Keys are matched exactly with the default comparer, so message_box_ok finds no
				// action.
				acao();
			}
			else
			{
				Console.Error.WriteLine("Tipo de message box desconhecido: " + o.TipoMessageBox);
			}
			// Reached only after the dialog closes, because each show call blocks.
			Application.Current.Shutdown();
		}).WithNotParsed(delegate
		{
			// Missing required options or a help request also end the app.
			Application.Current.Shutdown();
		});
	}
}
