// Stand-in for System.Security's X509Certificate2UI, whose SelectFromCollection throws
// NotImplementedException on Mono. Compiled into eCryptoUI only; the source type takes the place
// of the library one. It lists the certificates (subject, serial) with OK and Cancel.
using System.Windows.Forms;

namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        /// <summary>
        /// selectionFlag is ignored here, so at most one certificate comes back. The .NET Framework
        /// dialog lets several be chosen when MultiSelection is passed.
        /// </summary>
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            using (Form form = new Form { Text = title, Width = 600, Height = 300, StartPosition = FormStartPosition.CenterScreen })
            {
                ListBox list = new ListBox { Dock = DockStyle.Fill };
                foreach (X509Certificate2 cert in certificates)
                    list.Items.Add(cert.Subject + "  (" + cert.SerialNumber + ")");
                if (list.Items.Count > 0)
                    list.SelectedIndex = 0;
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right };
                Panel buttons = new Panel { Dock = DockStyle.Bottom, Height = 30 };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);
                form.Controls.Add(list);
                form.Controls.Add(new Label { Text = message, Dock = DockStyle.Top, Height = 30 });
                form.Controls.Add(buttons);
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                if (form.ShowDialog() == DialogResult.OK && list.SelectedIndex >= 0)
                    selected.Add(certificates[list.SelectedIndex]);
            }
            return selected;
        }
    }
}
