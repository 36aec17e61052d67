/*
 * Builds one window whose buttons each run one job: encrypt a chosen file for a certificate picked
 * from a list that X509Cert fills, encrypt it for a certificate file, or decrypt it with the text
 * typed in the password box. Each job opens its dialogs in turn and stops at the first one that
 * gives an empty path or no certificate. All jobs share one eEncryptor. ChooseOutput passes the
 * overwrite choice to eEncryptorAPI just before the job writes, so that choice must be made anew
 * for each output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ZalsaNia.Encrypt;

namespace eCryptoUI
{
    /// <summary>
    /// The main window: encrypt for a store certificate, encrypt for a certificate file, decrypt.
    /// A cancelled dialog ends a job quietly.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// One instance serves every job, so its state carries from one click to the next.
        /// </summary>
        private readonly eEncryptor encryptor = new eEncryptor();
        private readonly TextBox password = new TextBox { UseSystemPasswordChar = true, Width = 250 };

        public MainForm()
        {
            Text = "eCrypto";
            FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
            panel.Controls.Add(JobButton("Encrypt for a store certificate", EncryptForStoreCert));
            panel.Controls.Add(JobButton("Encrypt for a certificate file", EncryptForCertFile));
            panel.Controls.Add(new Label { Text = "PIN or PFX password", AutoSize = true });
            panel.Controls.Add(password);
            panel.Controls.Add(JobButton("Decrypt", Decrypt));
            Controls.Add(panel);
        }

        private Button JobButton(string text, Action job)
        {
            Button button = new Button { Text = text, AutoSize = true };
            // Exceptions outside the filter still propagate out of the click handler.
            button.Click += delegate
            {
                // The exceptions that eCrypto's Main catches show in a message; the window stays.
                try
                {
                    job();
                }
                catch (Exception e) when (e is CryptographicException || e is ArgumentNullException
                    || e is FormatException || e is NullReferenceException || e is IOException)
                {
                    // Inside the delegate, Text is the form's title, so the message box is
                    // captioned "eCrypto", not with the button text.
                    MessageBox.Show(e.Message, Text);
                }
            };
            return button;
        }

        /// <summary>
        /// The output file, or "" when cancelled; an existing one is replaced only on Yes.
        /// </summary>
        private static string ChooseOutput(string source)
        {
            string dest = Dialog.saveFileDialog(source);
            // File.Exists("") is false, so a cancelled dialog never reaches the replace question.
            bool exists = File.Exists(dest);
            if (dest == "" || (exists && !Dialog.fileExistDialog("The file " + dest + " exists. Replace it?")))
            {
                return "";
            }
            // A static call, so this is set again for each output. A missing file passes false,
            // and a replaced file passes true.
            eEncryptorAPI.setOverwriteFile(exists);
            return dest;
        }

        private void EncryptForStoreCert()
        {
            string src = Dialog.openAllFilesDialog();
            if (src == "")
                return;
            // Fills the list that selectCert in EncryptForListedCert picks from, so it must run
            // first.
            X509Cert.getValidCerts();
            EncryptForListedCert(src);
        }

        /// <summary>
        /// Encrypts src for the certificate chosen from the list X509Cert holds.
        /// </summary>
        private void EncryptForListedCert(string src)
        {
            X509Certificate2 x509 = X509Cert.selectCert();
            // A cancelled certificate choice gives null and skips the save dialog.
            string dest = x509 == null ? "" : ChooseOutput(src);
            if (dest != "")
                encryptor.Encrypt(src, dest, x509);
        }

        private void EncryptForCertFile()
        {
            string src = Dialog.openAllFilesDialog();
            // When the source dialog is cancelled, cert becomes "" without asking, so one check
            // covers both cancels.
            string cert = src == "" ? "" : Dialog.openCertDialog();
            if (cert == "")
                return;
            // Lower-casing lets ".P7B" and ".p7c" take the bundle path too.
            string ext = Path.GetExtension(cert).ToLower();
            if (ext == ".p7b" || ext == ".p7c")
            {
                X509Cert.getP7BP7CCert(cert);
                EncryptForListedCert(src);
            }
            else if (!encryptor.chkValidCert(new X509Certificate2(cert)))
            {
                MessageBox.Show("It is not a valid zalsaNia Certificate", Text);
            }
            else
            {
                string dest = ChooseOutput(src);
                if (dest != "")
                    encryptor.Encrypt(src, dest, cert);
            }
        }

        private void Decrypt()
        {
            string src = Dialog.openAllFilesDialog();
            if (src == "")
                return;
            // Only type 3 opens the PFX dialog. For other types pfx stays null, and null == "" is
            // false, so the job goes on to ChooseOutput. If type is 3 and the PFX dialog is
            // cancelled, pfx is "", dest is "", and the job returns.
            int type = encryptor.selectDecryptedMethod(src);
            string pfx = type == 3 ? Dialog.openPfxFileDialog() : null;
            string dest = pfx == "" ? "" : ChooseOutput(src);
            if (dest == "")
                return;
            // The box text is passed as it is, even when empty.
            if (encryptor.Decrypt(type, dest, pfx, password.Text))
                MessageBox.Show("The file is decrypted: " + dest, Text);
            else
                MessageBox.Show("The file is not decrypted", Text);
        }
    }
}
