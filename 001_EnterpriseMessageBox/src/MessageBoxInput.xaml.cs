/*
 * Input window showing a message under a given title. On OK it passes the typed text to
 * OnRespostaInformada subscribers, then closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace EnterpriseMessageBox;

public partial class MessageBoxInput : Window, IComponentConnector
{
	public event Action<string> OnRespostaInformada;

	public MessageBoxInput(string mensagem, string titulo)
	{
		InitializeComponent();
		base.Title = titulo;
		lblMensagem.Text = mensagem;
	}

	private void btnOk_Click(object sender, RoutedEventArgs e)
	{
		// Closing the window without OK raises no event.
		this.OnRespostaInformada?.Invoke(txtInput.Text);
		base.Close();
	}
}
