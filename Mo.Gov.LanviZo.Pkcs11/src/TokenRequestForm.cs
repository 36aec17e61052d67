using System;
using System.Windows.Forms;

namespace Mo.Gov.LanviZo.Pkcs11
{
	/// <summary>
	/// Asks the user to insert the named token; closes by itself with OK once a token is inserted.
	/// </summary>
	public class TokenRequestForm : Form
	{
		protected readonly FlowLayoutPanel panel = new FlowLayoutPanel();
		private readonly Label tokenLabel = new Label();

		public TokenRequestForm()
		{
			Text = "Token request";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			panel.FlowDirection = FlowDirection.TopDown;
			panel.AutoSize = true;
			panel.Padding = new Padding(10);
			tokenLabel.AutoSize = true;
			panel.Controls.Add(tokenLabel);
			Controls.Add(panel);

			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			FlowLayoutPanel buttons = new FlowLayoutPanel { AutoSize = true };
			buttons.Controls.Add(ok);
			buttons.Controls.Add(cancel);
			panel.Controls.Add(buttons);
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public string TokenName
		{
			get { return tokenLabel.Text; }
			set { tokenLabel.Text = value; }
		}

		/// <summary>
		/// Called from the library's slot event thread, so the form is reached through Invoke.
		/// </summary>
		public virtual void SlotEvent(Pkcs11Wrapper sender, bool tokenInserted)
		{
			if (tokenInserted)
			{
				CloseWith(DialogResult.OK);
			}
		}

		protected void CloseWith(DialogResult result)
		{
			if (IsHandleCreated)
			{
				Invoke(new MethodInvoker(delegate { DialogResult = result; }));
			}
		}
	}
}
