using System;
using System.Windows.Forms;

namespace Mo.Gov.LanviZo.Pkcs11
{
	/// <summary>
	/// Asks for the PIN of the named token; closes with Cancel when the token is removed.
	/// </summary>
	public class PinRequestForm : TokenRequestForm
	{
		private readonly TextBox passwordBox = new TextBox { UseSystemPasswordChar = true, Width = 200 };

		public PinRequestForm()
		{
			Text = "PIN request";
			panel.Controls.Add(passwordBox);
			panel.Controls.SetChildIndex(passwordBox, 1);
			ActiveControl = passwordBox;
		}

		public string Password
		{
			get { return passwordBox.Text; }
		}

		public override void SlotEvent(Pkcs11Wrapper sender, bool tokenInserted)
		{
			if (!tokenInserted)
			{
				CloseWith(DialogResult.Cancel);
			}
		}
	}
}
