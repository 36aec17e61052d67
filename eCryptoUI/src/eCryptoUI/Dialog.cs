/*
 * Static helpers that show the Windows Forms file pickers and a yes/no replace prompt for the UI.
 * Each open or save helper returns the chosen path, or an empty string when the user cancels, so
 * callers test for "" rather than null. The replace prompt returns true only when the user answers
 * Yes.
 */
using System.Windows.Forms;
using System.IO;

namespace eCryptoUI
{
    class Dialog
    {
        internal static string openCertDialog()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            // Three filter entries, and the first one (DER, CER, CRT) is selected when the dialog
            // opens.
            ofd.Filter = "Binary certificate file (*.der, *.cer, *.crt)|*.der;*.cer;*.crt|PKCS#7 certificate list file (*.p7b, *.p7c)|*.p7b;*.p7c|Base64 encoded certificate file (*.b64)|*.b64";
            if (ofd.ShowDialog() != DialogResult.OK)
            {
                return "";
            }
            return ofd.FileName;
        }

        internal static string openAllFilesDialog()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "All types (*.*)|*.*";
            if (ofd.ShowDialog() != DialogResult.OK)
            {
                return "";
            }
            return ofd.FileName;
        }

        internal static bool fileExistDialog(string msg)
        {
            bool result = false;
            // Yes is the default button, so pressing Enter confirms the replacement.
            DialogResult dr = MessageBox.Show(msg, "Replace the existing file?", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1);
            if (dr == DialogResult.Yes)
            {
                result = true;
            }
            return result;
        }


        internal static string openPfxFileDialog()
        {
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "pfx certificate file (*.pfx)|*.pfx";
            if (ofd.ShowDialog() != DialogResult.OK)
            {
                return "";
            }
            return ofd.FileName;
        }

        internal static string saveFileDialog(string filename)
        {
            // An empty name skips the dialog and falls through to return "". A relative name is
            // resolved against the current directory so that its folder can seed the dialog.
            if (filename != "")
            {
                string fileName = Path.GetFullPath(filename);
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();
                saveFileDialog1.InitialDirectory = System.IO.Path.GetDirectoryName(fileName);

                // FileName is not preset, so only the starting folder comes from the given path
                // and the user must type or pick a name.
                saveFileDialog1.Filter = "All files (*.*)|*.*";
                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    return saveFileDialog1.FileName;
                }
            }
            return "";
        }     
    }
}
