/*
 * Parses command-line arguments and passes single files or whole folders to eEncryptor for
 * certificate-based encryption or decryption. Control runs from Main to InputMethod, which strips
 * a trailing quote from each argument and checks the leading "-zalsania" and the argument count.
 * It then goes to runCommand, which chooses the mode and calls one of the three Process methods.
 * Each Process method resolves the input with chekRelativePath, gets folder contents from
 * ProcessDirectory, and builds or checks each output path with chkOutFile before calling Encrypt
 * or Decrypt. The overwriteFile field is shared state: runCommand must set it before any path
 * checks, because chkOutFile and CreateOutDir read it.
 */
using ZalsaNia.Encrypt;
using ZalsaNia.ESignPdf.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text.RegularExpressions;

namespace Mo.Gov.DALRINOR.zalsaNiaCrypto
{
    /// <summary>
    /// Holds the per-run state and all parsing and path logic; Main creates one instance and makes
    /// one call to InputMethod.
    /// </summary>
    class CommandLine
    {
        /// <summary>
        /// Decides whether an existing output file or an existing "output" folder may be reused.
        /// runCommand copies the same value to eEncryptorAPI.setOverwriteFile so the encryptor sees
        /// it too.
        /// </summary>
        bool overwriteFile;
        /// <summary>
        /// Encrypts one file (FileType "FILE") or every visible top-level file of a folder
        /// (FileType "FOLDER") with the certificate file CertFile. Any other FileType does nothing.
        /// One eEncryptor instance is reused for every file in a folder.
        /// </summary>
        private void ProcessEncFile(string inFile, string outFile, string FileType, string CertFile)
        {
            eEncryptor encFile = new eEncryptor();
            // chekRelativePath returns "" when the input does not exist, so the later inFile != ""
            // tests serve as existence checks.
            inFile = chekRelativePath(inFile, FileType);
            if (FileType == "FILE")
            {
                if (inFile != "")
                {
                    if (outFile == "")
                    {
                        // Default name sits beside the input, for example "C:\a\report.pdf"
                        // becomes "C:\a\report_encrypted.pdf".
                        outFile = Path.Combine(Path.GetDirectoryName(inFile),
                            Path.GetFileNameWithoutExtension(inFile)
                            + "_encrypted" + Path.GetExtension(inFile));
                    }
                    // chkOutFile returns the final absolute path, or "" when it refuses the path,
                    // for example an existing file without -f, a folder, or a location that cannot
                    // be written.
                    outFile = chkOutFile(outFile);
                    if (outFile != "")
                    {
                        encFile.Encrypt(inFile, outFile, CertFile);
                    }
                }
            }
            else if (FileType == "FOLDER" && inFile != "")
            {
                // Refuses to process the working directory itself.
                if (!isCurDirFile(inFile))
                {
                    // Null means the folder is missing or empty, or its "output" subfolder could
                    // not be used. Subfolders are not descended into because only files are
                    // listed.
                    string[] files = ProcessDirectory(inFile);
                    if (files != null)
                    {
                        foreach (string file in files)
                        {
                            // In folder mode, any outFile passed in is replaced. Each result goes
                            // to the source folder's "output" subfolder, for example
                            // "D:\docs\a.txt" becomes "D:\docs\output\a_encrypted.txt".
                            outFile = Path.Combine(inFile, "output", Path.GetFileNameWithoutExtension(file)
                            + "_encrypted" + Path.GetExtension(file));
                            // A refused path skips only this file; the loop continues with the
                            // rest.
                            outFile = chkOutFile(outFile);

                            if (outFile != "")
                            {
                                encFile.Encrypt(file, outFile, CertFile);
                            }
                        }//while read the files int directory
                    }
                }
                else
                {
                    Console.WriteLine("Cannot encrypt current folder: {0}", inFile);
                }
            }
        }
        /// <summary>
        /// Decrypts one file or a folder's visible files. It chooses between the password overload
        /// of Decrypt and the overload without one, depending on whether pw is empty.
        /// </summary>
        private void ProcessDecFile(string inFile, string outFile, string FileType, string pw)
        {
            eEncryptor decFile = new eEncryptor();
            inFile = chekRelativePath(inFile, FileType);
            if (FileType == "FILE")
            {
                if (inFile != "")
                {
                    if (outFile == "")
                    {
                        // The name is first cut down by rmFileLastExtE7E. For example,
                        // "a\report.pdf.e7e" becomes "a\report.pdf" and then
                        // "a\report_decrypted.pdf", while "a\notes.txt" keeps its extension and
                        // becomes "a\notes_decrypted.txt".
                        string tmpfile = rmFileLastExtE7E(inFile);
                        outFile = Path.Combine(Path.GetDirectoryName(tmpfile),
                                Path.GetFileNameWithoutExtension(tmpfile)
                                + "_decrypted" + Path.GetExtension(tmpfile));
                    }
                    outFile = chkOutFile(outFile);

                    if (outFile != "")
                    {
                        // An empty pw means -p was not given, so the two-argument overload is
                        // used.
                        if (pw != "")
                        {
                            decFile.Decrypt(inFile, outFile, pw);
                        }
                        else
                        {
                            decFile.Decrypt(inFile, outFile);
                        }
                    }
                }
            }
            else if (FileType == "FOLDER" && inFile != "")
            {
                if (!isCurDirFile(inFile))
                {
                    string[] files = ProcessDirectory(inFile);
                    if (files != null)
                    {
                        string tmpfile;
                        foreach (string file in files)
                        {
                            // The same extension stripping is applied to every file, so
                            // "x.doc.e7e" gives "output\x_decrypted.doc".
                            tmpfile = rmFileLastExtE7E(file);
                            outFile = Path.Combine(inFile, "output", Path.GetFileNameWithoutExtension(tmpfile)
                                    + "_decrypted" + Path.GetExtension(tmpfile));
                            outFile = chkOutFile(outFile);
                            if (outFile != "")
                            {
                                if (pw != "")
                                {
                                    decFile.Decrypt(file, outFile, pw);
                                }
                                else
                                {
                                    decFile.Decrypt(file, outFile);
                                }
                            }
                        }//while read the files in directory
                    }
                }
                else
                {
                    Console.WriteLine("Cannot decrypt current folder: {0}", inFile);
                }
            }
        }

        /// <summary>
        /// Same path handling as ProcessDecFile, but every call goes to the four-argument Decrypt
        /// with the certificate file given by -c and the password.
        /// </summary>
        private void ProcessDecFilewCert(string inFile, string outFile, string FileType, string pw, string cert)
        {
            eEncryptor decFile = new eEncryptor();
            inFile = chekRelativePath(inFile, FileType);
            if (FileType == "FILE")
            {
                if (inFile != "")
                {
                    if (outFile == "")
                    {
                        string tmpfile = rmFileLastExtE7E(inFile);
                        outFile = Path.Combine(Path.GetDirectoryName(tmpfile),
                                Path.GetFileNameWithoutExtension(tmpfile)
                                + "_decrypted" + Path.GetExtension(tmpfile));
                    }
                    outFile = chkOutFile(outFile);

                    if (outFile != "")
                    {
                        decFile.Decrypt(inFile, outFile, cert, pw);
                    }
                }
            }
            else if (FileType == "FOLDER" && inFile != "")
            {
                if (!isCurDirFile(inFile))
                {
                    string[] files = ProcessDirectory(inFile);
                    if (files != null)
                    {
                        string tmpfile;
                        foreach (string file in files)
                        {
                            tmpfile = rmFileLastExtE7E(file);
                            outFile = Path.Combine(inFile, "output", Path.GetFileNameWithoutExtension(tmpfile)
                                    + "_decrypted" + Path.GetExtension(tmpfile));
                            outFile = chkOutFile(outFile);
                            if (outFile != "")
                            {
                                decFile.Decrypt(file, outFile, cert, pw);
                            }
                        }//while read the files in directory
                    }
                }
                else
                {
                    Console.WriteLine("Cannot decrypt current folder: {0}", inFile);
                }
            }
        }
        /// <summary>
        /// Entry point for the raw argument array. It changes args in place before checking it.
        /// </summary>
        internal void InputMethod(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Removes one trailing double quote. On Windows, a quoted path ending in a
                // backslash, such as "C:\My Dir\", arrives as C:\My Dir" and becomes C:\My Dir.
                if (args[i].Length > 0 && args[i].LastIndexOf("\"") == (args[i].Length - 1))
                {
                    args[i] = args[i].Substring(0, args[i].Length - 1);
                }
            }
            // The first argument must be exactly "-zalsania". Otherwise the process exits with
            // code -1 and prints nothing.
            if (args.Length == 0 || args[0] != "-zalsania")
            {
                // Environment.Exit ends the process here, so nothing after this call runs,
                // including the closing message in Main.
                Environment.Exit(-1);
                return;
            }
            // Help is only shown when exactly two arguments are given; "-h" among more arguments
            // is treated as a command.
            if (args.Length == 2 && (args[1] == "-h" || args[1] == "-help"))
            {
                printHelp();
                return;
            }
            // Only counts from 4 to 11 (including "-zalsania") can form a valid command. runCommand
            // then checks the exact combination of options for each count.
            switch (args.Length)
            {
                // Only "-zalsania" was given.
                case 1:
                    Console.WriteLine("use -h command to print help");
                    break;
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                    runCommand(args);//file to be encrypted/decrypted;
                    break;
                // Two or three arguments are too few: even the shortest command, "-zalsania -D -i
                // file", has four.
                case 2:
                case 3:
                default:
                    Console.WriteLine("Wrong parameters");
                    break;
            }
        }

        /// <summary>
        /// Each {0,-20} pads the first column to 20 characters, left-aligned, so the descriptions
        /// line up.
        /// </summary>
        private void printHelp()
        {
            Console.WriteLine("eCrypto.exe [-E|-D] [certfile option] [-i|-d] source [overwrite file option] [ouput option] [password option]");
            Console.WriteLine("{0,-20} {1,-20}", "-E", "specifies the encrypt function");
            Console.WriteLine("{0,-20} {1,-20}", "-D", "specifies the decrypt function");
            Console.WriteLine("{0,-20}", "[certfile option]");
            Console.WriteLine("{0,-20} {1,-20}", "-c certfile", "specifies a certificate for file encryption/decryption");
            Console.WriteLine("{0,-20} {1,-20}", "-i", "specifies a file to be encrypted/decrypted");
            Console.WriteLine("{0,-20} {1,-20}", "-d", "specifies a directory to be encrypted/decrypted");
            Console.WriteLine("{0,-20} {1,-20}", "source", "specifies the input filename to be encrypted/decrypted");
            Console.WriteLine("{0,-20}", "overwrite file option");
            Console.WriteLine("{0,-20} {1,-20}", "-f", "specifies overwrite File function");
            Console.WriteLine("{0,-20}", "[ouput option]");
            Console.WriteLine("{0,-20} {1,-20}", "-o outputfile", "specifies the output filename after the input file was encrypted/decrypted");
            Console.WriteLine("{0,-20}", "[password option]");
            Console.WriteLine("{0,-20} {1,-20}", "-p password", "Use in Decrypt Opton, specifies the decrypt cert's password");
        }

        /// <summary>
        /// Decides the command from the total argument count, not from which options are present.
        /// For example "-zalsania -E -c cert -i file" is 6 arguments, and adding "-f" makes 7.
        /// Every option that takes a value adds 2, so an odd count is only accepted together with
        /// -f.
        /// </summary>
        private void runCommand(string[] args)
        {
            // Overwrite starts off in both places and is raised only when -f is present and the
            // count matches a form that allows it.
            overwriteFile = false;
            eEncryptorAPI.setOverwriteFile(overwriteFile);
            int argslen = args.Length;
            // Options are found with exact, case-sensitive matches. -E is tested before -D, so an
            // argument list with both is treated as encryption.
            if (Array.IndexOf(args, "-E") >= 0)
            {
                int fileIndex = Array.IndexOf(args, "-i");
                int dirIndex = Array.IndexOf(args, "-d");
                int outputIndex = Array.IndexOf(args, "-o");
                int certIndex = Array.IndexOf(args, "-c");
                int overFileIndex = Array.IndexOf(args, "-f");
                if (overFileIndex >= 0)
                {
                    // The encrypt forms have 6 or 8 arguments, so -f is only valid as the extra
                    // seventh or ninth argument.
                    int[] overfile_key_len = { 7, 9 };
                    if (overfile_key_len.Contains(argslen))
                    {
                        overwriteFile = true;
                        eEncryptorAPI.setOverwriteFile(overwriteFile);
                    }
                }
                // When both -i and -d are present, -i is tested first and wins.
                if (argslen == 6 || argslen == 7)//encrypt a file 
                {
                    // chkValidArgs only checks that the flag exists and is followed by another
                    // argument; that next argument is taken as the value whatever it contains.
                    if (chkValidArgs(fileIndex, argslen) && chkValidArgs(certIndex, argslen))
                    {
                        Console.WriteLine("Encrypt One File: {0}", args[fileIndex + 1]);
                        string file = args[fileIndex + 1];
                        ProcessEncFile(file, "", "FILE", args[certIndex + 1]);
                    }
                    else if (chkValidArgs(dirIndex, argslen) && chkValidArgs(certIndex, argslen))
                    {
                        Console.WriteLine("Encrypt a folder: {0}", args[dirIndex + 1]);
                        ProcessEncFile(args[dirIndex + 1], "", "FOLDER", args[certIndex + 1]);
                    }
                    else
                    {
                        Console.WriteLine("Wrong parameters");
                    }

                }
                else if (argslen == 8 || argslen == 9)//encrypt a file with output option
                {
                    // With 8 or 9 arguments only single-file encryption with an explicit output is
                    // accepted; folders cannot take -o.
                    if (chkValidArgs(fileIndex, argslen) && chkValidArgs(outputIndex, argslen) && chkValidArgs(certIndex, argslen))
                    {
                        Console.WriteLine("Encrypt One File and the output file: {0}, {1}", args[fileIndex + 1], args[outputIndex + 1]);
                        ProcessEncFile(args[fileIndex + 1], args[outputIndex + 1], "FILE", args[certIndex + 1]);
                    }
                    else
                    {
                        Console.WriteLine("Wrong parameters 2");
                    }

                }
                else
                {
                    // Any other count, for example 4, 5, 10 or 11, cannot form an encrypt command.
                    Console.WriteLine("Wrong parameters 3");
                }

            }
            else if (Array.IndexOf(args, "-D") >= 0)
            {
                int fileIndex = Array.IndexOf(args, "-i");
                int dirIndex = Array.IndexOf(args, "-d");
                int pwIndex;

                int outputIndex = Array.IndexOf(args, "-o");
                pwIndex = Array.IndexOf(args, "-p");
                int certIndex = Array.IndexOf(args, "-c");
                int overFileIndex = Array.IndexOf(args, "-f");
                if (overFileIndex >= 0)
                {
                    // Every decrypt form has an even base count (4, 6, 8 or 10), so -f is accepted
                    // only as one extra argument on top of those.
                    int[] overfile_key_len = { 5, 7, 9, 11 };
                    if (overfile_key_len.Contains(argslen))
                    {
                        overwriteFile = true;
                        eEncryptorAPI.setOverwriteFile(overwriteFile);
                    }
                }
                // Counts without a password: 4 or 5 is "-zalsania -D -i|-d source" with optional
                // -f, and 6 or 7 adds -o or -c.
                int[] len = { 4, 5, 6, 7 };
                // When -p is absent or is the last argument, and the count is 4 to 7, this branch
                // runs. Every other case goes to the password branch, where a missing -p value
                // fails the checks and prints "Wrong parameters".
                if (!chkValidArgs(pwIndex, argslen) && len.Contains(argslen))//no password option
                {
                    int[] file_key_len = { 4, 5 };
                    int[] output_key_len = { 6, 7 };
                    if (file_key_len.Contains(argslen))
                    {
                        if (chkValidArgs(fileIndex, argslen))
                        {
                            Console.WriteLine("Decrypt One File {0}", args[fileIndex + 1]);
                            string file = args[fileIndex + 1];
                            ProcessDecFile(file, "", "FILE", "");

                        }
                        else if (chkValidArgs(dirIndex, argslen))
                        {
                            Console.WriteLine("Decrypt a folder {0}", args[dirIndex + 1]);
                            ProcessDecFile(args[dirIndex + 1], "", "FOLDER", "");
                        }
                    }
                    else if (output_key_len.Contains(argslen))
                    {
                        // Output with -o is only allowed for a single file.
                        if (chkValidArgs(fileIndex, argslen) && chkValidArgs(outputIndex, argslen))
                        {
                            Console.WriteLine("Decrypt One File and the output file {0}, {1}", args[fileIndex + 1], args[outputIndex + 1]);
                            ProcessDecFile(args[fileIndex + 1], args[outputIndex + 1], "FILE", "");

                        }
                        else if (chkValidArgs(certIndex, argslen) && (chkValidArgs(fileIndex, argslen) || chkValidArgs(dirIndex, argslen)))
                        {
                            // -c without -p cannot open the certificate file, so only a message is
                            // printed and nothing is decrypted.
                            Console.WriteLine("You did not input the PFX certificate's password");
                        }
                    }
                }
                else
                {
                    // Password forms: 6 or 7 is -i or -d plus -p; 8 or 9 adds either -c, or -o for
                    // a single file; 10 or 11 is -i, -o, -p and -c together.
                    int[] pw_key_len = { 6, 7 };
                    int[] pw_cert_key_len = { 8, 9 };
                    int[] pw_output_key_len = { 10, 11 };
                    if (pw_key_len.Contains(argslen))
                    {
                        if (chkValidArgs(fileIndex, argslen) && chkValidArgs(pwIndex, argslen))
                        {
                            Console.WriteLine("Decrypt One File {0}", args[fileIndex + 1]);
                            string file = args[fileIndex + 1];
                            ProcessDecFile(file, "", "FILE", args[pwIndex + 1]);

                        }
                        else if (chkValidArgs(dirIndex, argslen) && chkValidArgs(pwIndex, argslen))
                        {
                            Console.WriteLine("Decrypt a folder {0}", args[dirIndex + 1]);
                            ProcessDecFile(args[dirIndex + 1], "", "FOLDER", args[pwIndex + 1]);
                        }
                        else
                        {
                            Console.WriteLine("Wrong parameters");
                        }
                    }

                    else if (pw_cert_key_len.Contains(argslen))
                    {
                        // Order matters: file with certificate, then folder with certificate, then
                        // file with output and password but no certificate.
                        if (chkValidArgs(fileIndex, argslen) && chkValidArgs(pwIndex, argslen) && chkValidArgs(certIndex, argslen))
                        {
                            Console.WriteLine("Decrypt One File {0}", args[fileIndex + 1]);
                            string file = args[fileIndex + 1];
                            ProcessDecFilewCert(file, "", "FILE", args[pwIndex + 1], args[certIndex + 1]);

                        }
                        else if (chkValidArgs(dirIndex, argslen) && chkValidArgs(pwIndex, argslen) && chkValidArgs(certIndex, argslen))
                        {
                            Console.WriteLine("Decrypt a folder {0}", args[dirIndex + 1]);
                            ProcessDecFilewCert(args[dirIndex + 1], "", "FOLDER", args[pwIndex + 1], args[certIndex + 1]);
                        }
                        else if ((chkValidArgs(fileIndex, argslen) && chkValidArgs(outputIndex, argslen) && chkValidArgs(pwIndex, argslen)))
                        {
                            Console.WriteLine("Decrypt One File and the output file {0}, {1}", args[fileIndex + 1], args[outputIndex + 1]);
                            // This form has no certificate file, so it goes to ProcessDecFile with
                            // the password rather than to the certificate variant.
                            ProcessDecFile(args[fileIndex + 1], args[outputIndex + 1], "FILE", args[pwIndex + 1]);
                        }
                        else
                        {
                            Console.WriteLine("Wrong parameters");
                        }
                    }

                    else if (pw_output_key_len.Contains(argslen))
                    {
                        // With all four options only a single file can be decrypted; a folder with
                        // -o is not accepted.
                        if (chkValidArgs(fileIndex, argslen) && chkValidArgs(outputIndex, argslen) && chkValidArgs(pwIndex, argslen) && chkValidArgs(certIndex, argslen))
                        {
                            Console.WriteLine("Decrypt One File and the output file {0}, {1}", args[fileIndex + 1], args[outputIndex + 1]);
                            ProcessDecFilewCert(args[fileIndex + 1], args[outputIndex + 1], "FILE", args[pwIndex + 1], args[certIndex + 1]);
                        }
                        else
                        {
                            Console.WriteLine("Wrong parameters");
                        }
                    }

                    else
                    {
                        Console.WriteLine("Wrong parameters");
                    }

                }
            }
            else
            {
                // Neither -E nor -D is present.
                Console.WriteLine("Wrong parameters");
            }

        }

    
        private string RemoveSpecChar(string filename)
        {
            Regex regexObj = new Regex(@"[\/:\*\?<>\|\""]");
            string str = regexObj.Replace(filename, String.Empty);
            str = str.TrimStart('\\');
            return str;

        }
        /// <summary>
        /// Counts the dots in the last path segment only, scanning backwards from the end.
        /// check_loc is the last '\' or '/', so dots in folder names are never counted. The last
        /// extension is removed when the name has two or more dots, or ends exactly in ".e7e". For
        /// example, "C:\x\report.pdf.e7e" has two dots and becomes "C:\x\report.pdf", and
        /// "C:\x\data.e7e" becomes "C:\x\data".
        /// </summary>
        private string rmFileLastExtE7E(string filename)
        {
            int len = filename.Length - 1;
            int check_loc = Math.Max(filename.LastIndexOf('\\'), filename.LastIndexOf('/'));
            int count = 0;
            // Ends when no dot remains: LastIndexOf then returns -1, and len drops to -2, below
            // any check_loc.
            while (len > check_loc)
            {
                int tmp = filename.LastIndexOf('.', len);
                if (tmp > check_loc)
                {
                    count++;
                }
                len = tmp - 1;
            }
            // Math.Max keeps Substring in range for names shorter than four characters. The ".e7e"
            // comparison is case-sensitive.
            if ((count > 1) || filename.Substring(Math.Max(0, filename.Length - 4)).Equals(".e7e"))
            {
                filename = filename.Remove(filename.LastIndexOf('.'));
            }
            return filename;
        }
        /// <summary>
        /// Keeps only the paths whose file attributes lack the Hidden flag.
        /// </summary>
        private string[] rmHiddenFileFunc(string[] files)
        {
            return Array.FindAll(files, new Predicate<string>(isVisibleFile)).ToArray();
        }

        /// <summary>
        /// Reads attributes from disk, so the path must still exist when the filter runs.
        /// </summary>
        private bool isVisibleFile(string filename)
        {
            FileAttributes filestatus = new FileAttributes();
            filestatus = File.GetAttributes(filename);

            if ((filestatus & FileAttributes.Hidden) != FileAttributes.Hidden)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the folder's files only after the "output" subfolder is confirmed, so callers
        /// never write before it exists. Hidden files are removed first. A folder with only hidden
        /// files still gets an "output" folder and yields an empty array.
        /// </summary>
        private string[] ProcessDirectory(string targetDirectory)
        {
            if (Directory.Exists(targetDirectory))
            {
                string[] listfiles = Directory.GetFiles(targetDirectory);
                if (listfiles.Length == 0)
                {
                    Console.WriteLine("The folder does not have any file");
                }
                else
                {
                    listfiles = rmHiddenFileFunc(listfiles);
                    bool outputDirFlag = CreateOutDir(targetDirectory);
                    if (outputDirFlag)
                        return listfiles;
                }

            }
            else
            {
                Console.WriteLine("The folder does not exist.");
            }
            return null;
        }

        /// <summary>
        /// Makes sure "&lt;path&gt;\output" exists. A folder that is already there is reused only
        /// when overwriteFile is set; otherwise the whole folder run is refused. Any exception is
        /// printed and treated as failure.
        /// </summary>
        private bool CreateOutDir(string path)
        {
            try
            {
                string subPath = Path.Combine(path, "output");
                if (Directory.Exists(subPath))
                {
                    if (overwriteFile)
                        return true;
                    else
                    {
                        Console.WriteLine("The output file path exists");
                        return false;
                    }
                }
                else
                {
                    Directory.CreateDirectory(subPath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("The process failed: {0}", ex.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Where '\' is the separator, a path that starts with '\' or '/' is taken as relative to the
        /// working directory, except a network path that starts with two '\'; elsewhere '/' starts a
        /// full path. The path must not be empty, because Substring(0, 1) throws on an empty string.
        /// </summary>
        private string chekRelativePath(string filename, string fileType)
        {
            string infilename = "";
            if (Path.DirectorySeparatorChar == '\\' && !filename.StartsWith(@"\\") && (filename.Substring(0, 1) == "\\" || filename.Substring(0, 1) == "/"))
            {
                // Plain concatenation, not Path.Combine: with working directory "C:\work",
                // "\docs\a.txt" becomes "C:\work\docs\a.txt". Path.Combine would instead return
                // the rooted second path.
                filename = Environment.CurrentDirectory + filename;
            }
            // Existence is checked for the expected kind only, so a folder passed with -i is
            // reported as a missing file, and "" is returned.
            if (!File.Exists(filename) && (fileType == "FILE"))
            {
                Console.WriteLine("The Input File: {0} does not exist", filename);
            }
            else if ((!Directory.Exists(filename)) && (fileType == "FOLDER"))
            {
                Console.WriteLine("The Input Folder: {0} does not exist", filename);
            }
            else
            {
                infilename = filename;
            }
            return infilename;
        }

        private string rmFileLastExt(string filename)
        {
            int loc = filename.LastIndexOf('.');
            if (loc > 0)
            {
                filename = filename.Remove(loc);
            }
            return filename;
        }
        /// <summary>
        /// Turns an output path into an absolute, writable file path, or "" when refused. A bare
        /// name or a path with a leading separator is rebuilt against the working directory and
        /// checked again. For example, "out.pdf" with working directory "C:\work" becomes
        /// "C:\work\out.pdf", and the second pass has a directory part, which ends the recursion.
        /// </summary>
        private string chkOutFile(string outFile)
        {
            bool flag = false;

            // An existing file is accepted only when -f has been given.
            if (File.Exists(outFile) && !overwriteFile)
            {
                Console.WriteLine("The file: {0} exists", outFile);
            }
            else if (Directory.Exists(outFile))
            {
                Console.WriteLine("It is a folder: {0}", outFile);
            }
            else
            {
                // Path.GetDirectoryName returns "" for a name with no directory part.
                if (Path.GetDirectoryName(outFile) == "")
                {
                    if (Environment.CurrentDirectory != "")
                    {
                        outFile = Path.Combine(Environment.CurrentDirectory, outFile);
                        return chkOutFile(outFile);
                    }
                }
                else if (Path.DirectorySeparatorChar == '\\' && !outFile.StartsWith(@"\\") && (outFile.Substring(0, 1) == "\\" || outFile.Substring(0, 1) == "/"))
                {
                    if (Environment.CurrentDirectory != "")
                    {
                        outFile = Environment.CurrentDirectory + outFile;
                        return chkOutFile(outFile);
                    }
                }
                // The path is only returned after a real create-and-delete test on disk succeeds.
                flag = TryCreateFile(outFile);
            }
            return flag ? outFile : "";
        }

        /// <summary>
        /// Tests that the path can be written by creating the file and deleting it at once. When an
        /// existing file is accepted with -f, File.Create truncates it and Delete removes it, so
        /// the old output is gone before Encrypt or Decrypt runs. Any exception returns false after
        /// a message.
        /// </summary>
        private bool TryCreateFile(string outFile)
        {
            try
            {
                FileStream fs = File.Create(outFile);
                fs.Close();
                File.Delete(outFile);
                return true;
            }
            catch (Exception)
            {
                Console.WriteLine("the output file path: {0} is not valid.", outFile);
            }
            return false;
        }
        /// <summary>
        /// Compares the fully resolved path with the working directory, ignoring case. A trailing
        /// backslash is removed first so that "C:\work\" matches "C:\work", and "." also matches.
        /// </summary>
        private bool isCurDirFile(string path)
        {
            if (path.LastIndexOf("\\") == path.Length - 1)
            {
                path = Path.GetFullPath(path.Substring(0, path.Length - 1));
            }
            else
            {
                path = Path.GetFullPath(path);
            }
            string currentDir = Environment.CurrentDirectory;
            if (path.Equals(currentDir, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when the flag was found and is not the last argument, so args[index + 1] exists.
        /// For example, with 6 arguments, index 5 fails.
        /// </summary>
        private bool chkValidArgs(int arg_index, int argslen)
        {
            if ((arg_index >= 0) && (arg_index < (argslen - 1)))
                return true;
            else
                return false;
        }
    }
    class Program
    {
        /// <summary>
        /// Catches only these five exception types and prints their messages; any other exception
        /// ends the program unhandled.
        /// </summary>
        static void Main(string[] args)
        {
            CommandLine commandLine = new CommandLine();

            try
            {
                commandLine.InputMethod(args);
            }
            catch (CryptographicException e)
            {
                System.Console.WriteLine(e.Message);
            }
            catch (ArgumentNullException e)
            {
                System.Console.WriteLine(e.Message);
            }
            catch (FormatException e)
            {
                System.Console.WriteLine(e.Message);
            }
            catch (NullReferenceException e)
            {
                System.Console.WriteLine(e.Message);
            }
            catch (IOException e)
            {
                System.Console.WriteLine(e.Message);
            }
            Console.Write("Press space to exit the program");
        }
    }
}
