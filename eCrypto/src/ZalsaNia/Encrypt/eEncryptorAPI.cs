/*
 * Encrypts files or byte arrays for one certificate holder, and decrypts them with the matching
 * private key from the Windows certificate store, a PKCS#11 token or a PFX file. Each payload gets
 * a fresh AES-256-CBC key, which is wrapped with the certificate's RSA public key using PKCS#1
 * v1.5. The output is a Base64 JSON header (IV, wrapped key, AES sizes, recipient serial number),
 * then a random data label, the Base64 ciphertext and the label again. Decryption first reads the
 * header through readDecCertSN, which fills static fields that the certificate filter, key lookups
 * and DecryptFileFunc read afterward, so it must run before them. The decryption certificate, its
 * RSA key and a store snapshot are static, so they persist across calls and instances, and a later
 * file for the same serial number skips lookup and login. selectDecryptedMethod records the input
 * and picks a method number, and Decrypt then runs the matching DecryptFile overload.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using ZalsaNia.ESignPdf.Utils;

namespace ZalsaNia.Encrypt {
    /// <summary>
    /// Paths, encryption certificate and PIN belong to each instance, but the decryption state in
    /// the static fields is shared by all instances, so each instance sees the same DecCert, header
    /// and private key.
    /// </summary>
    public class eEncryptorAPI {
         
        /// <summary>
        /// Holds the PKCS#11 token certificates whose serial number equals DecCertSN;
        /// HasPkcs11DecKey refills it, and DecryptFile_SysGillo uses only its first entry.
        /// </summary>
        private List<X509Certificate2> Pkcs11Certificates = new List<X509Certificate2>();

        /// <summary>
        /// Static decryption certificate, kept between calls so the DecryptFile overloads can reuse
        /// it together with rsaPrivateKey when the next file names the same serial number.
        /// </summary>
        private static X509Certificate2 DecCert = null;
        private X509Certificate2 EncCert;

        private string EncCertSN;
        /// <summary>
        /// Static header of the file last read by readFileHeader; the wrapped key, the IV and the
        /// AES sizes used for decryption all come from here.
        /// </summary>
        private static EncryptorObject deJsonObj = null;
        /// <summary>
        /// Static RSA key for DecCert, set by a store login, a PFX load or the fast path; a
        /// non-null value with a matching DecCert lets DecryptFile skip the lookup.
        /// </summary>
        private static RSACryptoServiceProvider rsaPrivateKey = null;
        private string inFile;
        private string outFile;
        private Pkcs11Service p11;
        /// <summary>
        /// Recipient serial number from the last header read; ZalsaNiaDecryptCertFilter compares
        /// against it, so a header must be read before any token certificate search.
        /// </summary>
        private static string DecCertSN = null;
        /// <summary>
        /// Written into the version field of every header by both encryption paths.
        /// </summary>
        private static string version = "1.6";
        private string Pin { get; set; }

        /// <summary>
        /// Store and certificate snapshot, filled once by openStore and reused by the fast
        /// DecryptFile until closeStore clears them.
        /// </summary>
        private static X509Store store = null;
        private static List<X509Certificate2> Certs = null;

        /// <summary>
        /// When true, EncryptFile writes even if the output name or its .e7e form already exists;
        /// it is set through setOverwriteFile and affects all instances.
        /// </summary>
        private static Boolean overwriteFile = false;

        //Destructer of the eEncryptorAPI class
        ~eEncryptorAPI(){
            // Closes the shared static store, so finalizing any instance also drops the snapshot
            // that other instances use in fast mode; the next openStore rebuilds it.
            closeStore();
        }

        // To check if a certficate is valid
        internal Boolean chkValidCert(X509Certificate2 x509) {
            // A certificate passes only with all three: key usage including KeyEncipherment, the
            // policy OID, and an expiry date not before today. A missing extension leaves its flag
            // false, and the result is then false.
            Boolean hasKeyEncipherment = false;
            Boolean hasZalsaNiaOID = false;
            Boolean notExpireFlag = true;
            X509KeyUsageFlags keyUsageKeyEncipherment = X509KeyUsageFlags.KeyEncipherment;

            X509ExtensionEnumerator enumerator = x509.Extensions.GetEnumerator();
            while (enumerator.MoveNext()) {
                X509Extension extension = enumerator.Current;
                if (extension is X509KeyUsageExtension){   
                    X509KeyUsageExtension keyUsageExt = (X509KeyUsageExtension)extension;
                    // The mask keeps only the KeyEncipherment bit, so KeyEncipherment |
                    // DigitalSignature passes while DigitalSignature alone does not.
                    if (keyUsageKeyEncipherment == (keyUsageExt.KeyUsages & keyUsageKeyEncipherment)) {
                        hasKeyEncipherment = true;
                    }
                }else if (extension.Oid.Value.Equals("2.5.29.32")) {
                    if (hasZalsaNiaPolicy(extension)) {
                        hasZalsaNiaOID = true;
                    }
                }
            }

            // The expiry string is formatted in local time and the current culture, and
            // DateTime.Parse reads it back with the same culture.
            string expirationDate = x509.GetExpirationDateString();
            DateTime expDate = DateTime.Parse(expirationDate);
            DateTime Today = DateTime.Today;

            // The expDate is today or later than today, then the flag is cleared
            if (DateTime.Compare(expDate, Today) >= 0)
            {
                notExpireFlag = false;
            }

            // notExpireFlag ends false for an unexpired certificate. For example, an expiry
            // tomorrow gives Compare 1, so the flag is false and the certificate is accepted; an
            // expiry yesterday gives -1, so the flag stays true and it is rejected.
            if(hasKeyEncipherment)
            {
                if(hasZalsaNiaOID)
                {
                    if (!notExpireFlag)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Windows formats the certificate policies as text, Mono as hex bytes: the OID
        // 1.3.6.1.4.1.15108 is looked for in both, in DER its bytes are 2B 06 01 04 01 F6 04
        internal static Boolean hasZalsaNiaPolicy(X509Extension policies) {
            return policies.Format(false).Contains("1.3.6.1.4.1.15108")
                || BitConverter.ToString(policies.RawData).Contains("2B-06-01-04-01-F6-04");
        }

        // to setup the certificate from smart card with a given cert SN
        internal void setValidDecCertFromSN(String SN){
            List<X509Certificate2> listCerts;

            // Only store certificates accepted by CertUtils.NotMicrosoftCspCertFilter are
            // searched. When none has serial number SN, DecCert keeps its previous value, which is
            // why DecryptFile sets it to null first.
            listCerts = CertUtils.ListX509StoreCertificates(StoreName.My, CertUtils.NotMicrosoftCspCertFilter);

            foreach (X509Certificate2 certT in listCerts) {
                // Serial numbers are compared as exact strings, so they must match the certSN text
                // the encryptor wrote into the header.
                if (certT.SerialNumber == SN) {
                    DecCert = certT;
                    break;
                }
            }
        }

        // to setup the encryption cert with cert path
        internal void setValidDecCert(string certPath){
            try
            {
                // Pin is also the PFX password here. On a CryptographicException the message is
                // printed and DecCert is left unchanged, not cleared.
                X509Certificate2 cert = new X509Certificate2(certPath, Pin);
                DecCert = cert;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                Console.WriteLine("This is not a valid certficate or the Cert file does not exist");
            }
        }

        // get the decryption cert
        internal X509Certificate2 GetDecCert() {
            return DecCert;
        }

        //to filter certs and leave those who can be used to decrypt the data
        internal static bool ZalsaNiaDecryptCertFilter(X509Certificate2 certificate) {
            // Used as a CertFilter by HasPkcs11DecKey. It reads the static DecCertSN, so it
            // accepts only the recipient named by the header read last.
            bool isOk = false;
            // Verify the cert is exist
            if (certificate != null && certificate.SerialNumber == eEncryptorAPI.DecCertSN)
            {
                isOk = true;
            }
            return isOk;

        }

        /* 
         *  
         *  To check if the (Sys, Gillo) pcks11 libarary can find a decryption key
         *  Return true, if it exists.
         */
        internal bool HasPkcs11DecKey()
        {
            // Clearing first keeps certificates found by an earlier call or for an earlier file
            // out of this result.
            Pkcs11Certificates.Clear();
            Pkcs11Factory p11Fac = new Pkcs11Factory();
            // A null service from the factory means no usable token or library, and the method
            // answers false.
            p11 = p11Fac.GetPkcs11Service(Pin);

            if (p11 != null)
            {
                Pkcs11Certificates
                .AddRange(CertUtils.Filter(p11.Certificates,
                          new CertFilter(eEncryptorAPI.ZalsaNiaDecryptCertFilter)));

                // With no matching certificate, the token session is released at once. With a
                // match, p11 stays open and the caller must dispose p11.Pkcs11Wrapper, as
                // DecryptFile and selectDecryptedMethod do.
                if (Pkcs11Certificates.Count == 0)
                {
                    p11.Pkcs11Wrapper.Dispose();
                    p11 = null;
                }

                return Pkcs11Certificates.Count > 0;

            }
            else
            {
                return false;
            }

            
        }


        // encrypt the file with the default cert

        private void EncryptFileFunc()
        {
            // A new AesManaged instance generates a random key and IV, so every file gets its own
            // key; only the RSA-wrapped copy of that key is written out.
            using (AesManaged aesManaged = new AesManaged()) {
                // Create Aes that generates a new key and initialization vector (IV).    
                // Same key must be used in encryption and decryption    
                aesManaged.KeySize = 256;
                aesManaged.BlockSize = 128;
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.Padding = PaddingMode.PKCS7;

                // Encrypt string    
                using (ICryptoTransform encryptor = aesManaged.CreateEncryptor()) {

                    // Get the key
                    RSAPKCS1KeyExchangeFormatter rsaFormatter =
                        new RSAPKCS1KeyExchangeFormatter(EncCert.PublicKey.Key);
                    // RSAPKCS1KeyExchangeFormatter wraps the AES key with PKCS#1 v1.5 padding,
                    // which DecryptFile_RSA undoes by passing false to
                    // RSACryptoServiceProvider.Decrypt.
                    byte[] encryptedKey = rsaFormatter.CreateKeyExchange(aesManaged.Key, aesManaged.GetType());

                    Int32 lenKeyEncrypted = encryptedKey.Length;
                    byte[] b_lenKeyEncrypted = System.BitConverter.GetBytes(lenKeyEncrypted);

                    Int32 lenAesIV = aesManaged.IV.Length;
                    byte[] b_lenAesIV = System.BitConverter.GetBytes(lenAesIV);

                    // The header stores the IV and wrapped key as hex, plus the AES sizes, so
                    // DecryptFileFunc can rebuild the same cipher; certSN tells the decryptor
                    // which private key to find.
                    EncryptorObject encObj = new EncryptorObject();
                    encObj.version = version;
                    encObj.aesManagedIV = ByteAryToHex(aesManaged.IV);
                    encObj.certSN = EncCertSN;
                    encObj.keyEncrypted = ByteAryToHex(encryptedKey);
                    encObj.keySize = aesManaged.KeySize;
                    encObj.BlockSize = aesManaged.BlockSize;

                    // FileMode.Create truncates an existing output; EncryptFile only gets this far
                    // when overwriteFile is set or neither output name exists.
                    using (FileStream fileObj = new FileStream(outFile, FileMode.Create))
                    {
                        // The label is 20 dashes, "Data", 20 random digits and 20 dashes;
                        // readFileHeader accepts the second line only if it contains Data followed
                        // by exactly 20 digits.
                        String dataLabel = "--------------------Data";
                        dataLabel += RandomTwentyDigits() + "--------------------";
                        String jsonStr = encodeJson(encObj);
                        // encodeJson returns null for an incomplete header; the output file has
                        // already been created and then stays empty.
                        if (jsonStr != null)
                        {
                            // Header and label are written and flushed before any ciphertext, so
                            // they fill the first two lines, which DecryptFileFunc skips with
                            // ReadLine.
                            StreamWriter jsonStream = new StreamWriter(fileObj);
                            jsonStream.WriteLine(jsonStr);
                            jsonStream.WriteLine(dataLabel);
                            jsonStream.Flush();

                            // Read from the input file, then encrypt and write to the output stream.
                            MemoryStream memStreamEncrypt = new MemoryStream();
                            using (CryptoStream csEncrypt = new CryptoStream(memStreamEncrypt, encryptor, CryptoStreamMode.Write))
                            {
                                using (FileStream fileIn = new FileStream(inFile, FileMode.Open, FileAccess.Read))
                                    {
                                        fileIn.Seek(0, SeekOrigin.Begin);
                                        // (128 / 8) * 24 * 250 = 16 * 6000 = 96000 bytes per read,
                                        // a whole number of 16-byte blocks; the cap changes
                                        // nothing at this block size.
                                        int numBlock = (aesManaged.BlockSize/8)*24*250;
                                        if(numBlock > 96000){
                                            numBlock = 96000;
                                        }
                                        Byte[] memOrg = new Byte[numBlock];
                                        string encryptedStr = "";
                                        int byte_count = 0;
                                        do
                                        {
                                            // Each chunk goes through the encryptor before the
                                            // checks below. CBC keeps its chaining state across
                                            // writes, so all chunks form one continuous
                                            // ciphertext.
                                            byte_count = fileIn.Read(memOrg, 0, numBlock);
                                            csEncrypt.Write(memOrg, 0, byte_count);
                                            csEncrypt.Flush();
                                            if (byte_count > 0)
                                            {
                                                // A file that fits in one buffer stops after its
                                                // first read. A larger file continues while reads
                                                // return a full 96000 bytes, and its last short
                                                // chunk, already written to the encryptor, goes out
                                                // with the final block below.
                                                if (fileIn.Length > numBlock)
                                                {
                                                    if(numBlock != byte_count){
                                                        break;
                                                    }
                                                }else if(fileIn.Length <= numBlock){
                                                    break;
                                                }
                                                // After each full chunk of a larger file, the memory
                                                // stream's array is Base64-encoded onto the
                                                // ciphertext line, and Position is reset to 0 so the
                                                // next ciphertext is written from the start of the
                                                // stream.
                                                memStreamEncrypt.Position = 0;
                                                encryptedStr = System.Convert.ToBase64String(memStreamEncrypt.ToArray(),
                                                0, memStreamEncrypt.ToArray().Length);
                                                jsonStream.Write(encryptedStr);

                                                memStreamEncrypt.Flush();
                                            }
                                        } while (byte_count > 0);

                                        // FlushFinalBlock adds PKCS#7 padding of at least one
                                        // byte, so the ciphertext grows to the next multiple of
                                        // 16.
                                        csEncrypt.FlushFinalBlock();

                                        memStreamEncrypt.Position = 0;
                                        // The length rounds the last read up to the next block.
                                        // For example, 100 bytes give 100 + (16 - 4) = 112, and 32
                                        // bytes give 32 + (16 - 0) = 48, which matches the full
                                        // padding block PKCS#7 adds to aligned input.
                                        encryptedStr = System.Convert.ToBase64String(memStreamEncrypt.ToArray(),
                                        0, 
                                        byte_count + (aesManaged.BlockSize/8 - byte_count % (aesManaged.BlockSize/8)));
                                        // WriteLine ends the ciphertext with a newline, which
                                        // DecryptFileFunc uses to find the end of the Base64 text.
                                        jsonStream.WriteLine(encryptedStr);

                                        csEncrypt.Close();
                                        jsonStream.Write(dataLabel);
                                        // Closing the writer also closes fileObj; the closing
                                        // label is written with no trailing newline.
                                        jsonStream.Close();
                                }
                            }
                        }
                    }
                }
            }
        }

        // decrypt the file with RSA algm

        private void DecryptFile_RSA(RSACryptoServiceProvider rsaPrivateKey) {
            // DecCert is the static field, so this check passes whenever an earlier call left any
            // certificate set.
            if (DecCert == null)
            {
                throw new System.Security.Cryptography.CryptographicException("Error: Cannot load any cert!");
            }

            // When chkComplete fails or no key is given, nothing is decrypted and no exception is
            // raised.
            if (deJsonObj.chkComplete() && rsaPrivateKey != null) {

                byte[] encryptedKey = HexToByteAry(deJsonObj.keyEncrypted);
                byte[] aesManagedIV = HexToByteAry(deJsonObj.aesManagedIV);
                try {
                    // Passing false selects PKCS#1 v1.5 padding, matching the formatter used by
                    // both encryption paths.
                    byte[] decryptedKey = rsaPrivateKey.Decrypt(encryptedKey, false);
                    DecryptFileFunc(decryptedKey, aesManagedIV);
                }
                // on Mono a wrong key may give back a key of a wrong size instead of failing
                catch (Exception e) when (e is CryptographicException || e is ArgumentException)
                {
                    // Either failure is reported as one CryptographicException naming the input
                    // file. DecryptFileFunc's own CryptographicException for bad data also lands
                    // here and gets this message.
                    throw new System.Security.Cryptography.CryptographicException("Error: It's not a valid certificate to decrypt the file: " + inFile);
                } 

            }


        }

        // decrypt the file with (Sys, Gillo) pkcs11 algm
        private void DecryptFile_SysGillo()
        {
            //No Cert loaded
            if (Pkcs11Certificates == null || Pkcs11Certificates.Count == 0)
            {
                // Raises an error when HasPkcs11DecKey has not filled the list first.
                throw new System.Security.Cryptography.CryptographicException("Error: Cannot load any cert!");
            }

            if (deJsonObj.chkComplete())
            {
                byte[] encryptedKey = HexToByteAry(deJsonObj.keyEncrypted);

                // The token unwraps the AES key with the first certificate matching DecCertSN; the
                // IV comes from the header, as in the RSA path.
                byte[] decryptedKey = p11.Decrypt(Pkcs11Certificates[0], encryptedKey);
                byte[] aesManagedIV = HexToByteAry(deJsonObj.aesManagedIV);

                DecryptFileFunc(decryptedKey, aesManagedIV);

            }
        }
        //Main decryptifivation function
        private void DecryptFileFunc(byte[] KeyDecrypted, byte[] aesManagedIV)
        {

            using (AesManaged aesManaged = new AesManaged())
            {
                // Key and block sizes come from the header, not fixed values; the caller supplies
                // the already unwrapped key and the IV.
                aesManaged.KeySize = deJsonObj.keySize;
                aesManaged.BlockSize = deJsonObj.BlockSize;
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.Padding = PaddingMode.PKCS7;

                // Decrypt the string    
                using (FileStream fileIn = new FileStream(inFile, FileMode.Open, FileAccess.Read)) 
                {
                    // Passing the key and IV to CreateDecryptor overrides the random ones
                    // AesManaged generated.
                    using (ICryptoTransform decryptor = aesManaged.CreateDecryptor(KeyDecrypted, aesManagedIV)) {
                        try {
                            // The output is created before any data is checked, which is why each
                            // error handler below deletes it through DelFile.
                            using (FileStream fileOut = new FileStream(outFile, FileMode.Create))
                                {
                                    int byte_count = 0;
                                    // 80000 is a multiple of four, so a chunk cut from a longer
                                    // Base64 line still decodes on its own.
                                    int numBlock = 80000;
                                    Char[] memOrg = new Char[numBlock];

                                    char[] delimiters = new char[] { '\r', '\n' };
                                    int sizeOfBlock = aesManaged.BlockSize / 8;
                                    using (CryptoStream csDecrypt = new CryptoStream(fileOut, decryptor, CryptoStreamMode.Write))
                                    {

                                        StreamReader jsonStream = new StreamReader(fileIn);
                                        // These two reads skip the header and label lines that
                                        // readFileHeader has already checked.
                                        jsonStream.ReadLine();
                                        jsonStream.ReadLine();

                                        if (fileIn.Length != 0)
                                        {
                                            System.Text.StringBuilder strBuilder = new System.Text.StringBuilder();
                                            byte[] decryptedMem = new byte[] { };
                                            do
                                            {
                                                byte_count = jsonStream.Read(memOrg, 0, numBlock);
                                                    // Each chunk is put at the front of the builder and
                                                    // removed again after use, so the builder holds only
                                                    // the current chunk.
                                                    strBuilder.Insert(0, memOrg, 0, byte_count);

                                                    // A CR or LF marks the end of the ciphertext line,
                                                    // and only the text before it is decoded. For
                                                    // example, "QUJD==\r\n----Data…" decodes just
                                                    // "QUJD==". An empty piece means the line has
                                                    // already ended, and the loop stops.
                                                    if (strBuilder.ToString().Contains(delimiters[0]) || strBuilder.ToString().Contains(delimiters[1]))
                                                    {
                                                        string strOrg = strBuilder.ToString();

                                                        strOrg = strOrg.Substring(0, strOrg.IndexOfAny(delimiters));
                                                        if (strOrg.Length == 0 || strOrg == "")
                                                        {
                                                            break;
                                                        }
                                                        else
                                                        {
                                                            decryptedMem = System.Convert.FromBase64String(strOrg);
                                                        }

                                                    }
                                                    else
                                                    {
                                                        decryptedMem = System.Convert.FromBase64String(strBuilder.ToString());
                                                    }



                                                    // After the last chunk, Read returns 0, the empty
                                                    // builder decodes to no bytes, and the loop ends.
                                                    csDecrypt.Write(decryptedMem, 0, decryptedMem.Length);
                                                    strBuilder.Remove(0, byte_count);
                                            } while (byte_count > 0);
                                        }
                                        // FlushFinalBlock checks and strips the PKCS#7 padding; a
                                        // wrong key typically fails here with a
                                        // CryptographicException.
                                        csDecrypt.FlushFinalBlock();
                                        csDecrypt.Close();
                                    }
                                    fileOut.Close();
                                }
                            fileIn.Close();
                        }
                        catch (System.IO.IOException)
                        {
                            // An IOException removes the partial output and only prints a message,
                            // so callers see no exception; Decrypt then returns false because dest
                            // is gone.
                            DelFile(outFile);
                            Console.WriteLine("Cannot write the file");
                        }
                        catch (FormatException)
                        {
                            // The partial output is deleted before rethrowing with a fixed
                            // message, so no partial plaintext is left behind.
                            DelFile(outFile);
                            throw new System.FormatException("Error: The input file is not a valid encrypted File");
                        }
                        catch (CryptographicException)
                        {
                            DelFile(outFile);
                            throw new System.Security.Cryptography.CryptographicException("Error: The input file is not a valid encrypted File");
                        }
                    }
                }
            }
        }

        //check to see if certpath has a effective certificate
        private Boolean isCert(string certpath) {
            try {
                // The file is loaded only to test that it parses as a certificate without a
                // password; the object is discarded, and callers load the file again.
                X509Certificate2 cert = new X509Certificate2(certpath);
                return true;
            }
            catch (CryptographicException) {
                Console.WriteLine("Error: This is not a valid certificate or the certificate file does not exist");
                return false;
            }
        }

        //convert a string to a byteArray
        private Byte[] GetBytes(string str) {
            // Copies the string's UTF-16 code units in memory order, two bytes per char, so "AB"
            // becomes 4 bytes; GetString reverses this.
            Byte[] bytes = new Byte[str.Length * sizeof(Char)];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        //convert a byteArray to string
        private String GetString(Byte[] bytes) {
            // Makes one char for every two bytes, so 192 bytes give 96 chars.
            Char[] chars = new Char[bytes.Length / sizeof(Char)];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new String(chars);
        }

        //get the cert SN from the file header
        private String readCertSN(string inFile) {
            try {
                using (FileStream fileObj = new FileStream(inFile, FileMode.Open)) {
                    // 192 bytes read as UTF-16 give 96 Base64 characters, which decode to 72
                    // bytes; read as UTF-16 again, those make 36 characters, which equals
                    // charSize. A match is "SN: " plus a 32-character serial number, returned from
                    // index 4.
                    int memSize = 192;
                    int charSize = 36;
                    byte[] memOrg = new byte[memSize];
                    fileObj.Seek(0, SeekOrigin.Begin);
                    fileObj.Read(memOrg, 0, memSize);
                    fileObj.Close();

                    string str = GetString(memOrg);
                    byte[] decStrBase64 = Convert.FromBase64String(str);
                    str = GetString(decStrBase64);

                    if (str.Contains("SN: ") && str.Length == charSize) {
                        return str.Substring(4);
                    }
                }
                return null;
            } catch (Exception) {
                // Any failure, including a short file or text that is not Base64, gives null.
                return null;
            }
        }

        // read the header of the encrypted file
        private void readFileHeader(string inFile) {
            using (FileStream fileObj = new FileStream(inFile, FileMode.Open, FileAccess.Read))
            {
                using (StreamReader jsonStream = new StreamReader(fileObj))
                {
                    String jsonStrBase64 = null, jsonStr = null;
                    jsonStrBase64 = jsonStream.ReadLine();
                    if (jsonStrBase64 != null && jsonStrBase64 != "")
                    {
                        jsonStr = DecoderBase64(jsonStrBase64);
                    } else {
                        throw new System.NullReferenceException("Error: The input file is not a valid encrypted File");
                    }

                    if (jsonStr != null && jsonStr != "") { 
                        deJsonObj = decodeJson(jsonStr);
                    } else {
                        throw new System.NullReferenceException("Error: The input file is not a valid encrypted File");
                    }

                    String strReadLine = jsonStream.ReadLine();

                    Boolean bTag = false;

                    // The pattern is not anchored, so any line containing Data and 20 digits
                    // passes, and the digits are not compared with the closing label.
                    Match m = Regex.Match(strReadLine, @"Data[0-9]{20}");
                    if (m.Success)
                    {
                        bTag = true;
                    }
                    if (!bTag)
                    {
                        throw new System.Security.Cryptography.CryptographicException("Error: The input file is not a valid encrypted File");
                    }
                }
            }
        }

        // delete a file
        private void DelFile(string filename) {
            // A missing file is ignored. Any failure to delete becomes an IOException naming the
            // file, which replaces the exception DecryptFileFunc was handling.
            if (File.Exists(filename)) {
                try {
                    File.Delete(filename);
                } catch (Exception) {
                    throw new System.IO.IOException("Error: Cannot delete the file: " + filename);
                }
            }
        }

        // to add a random number to the data label
        private static string RandomTwentyDigits(){
            // Creates a new Random on each call; each of the 20 Next(10) calls adds one digit from
            // 0 to 9.
            Random generator = new Random();
            StringBuilder time = new StringBuilder();
            for(int i = 0; i < 20; i++){
                time.Append(generator.Next(10).ToString());
            }
            return time.ToString();
        }

        // check the extension of this file, the extension should not be e7e
        private static bool chkextE7E(string filename){
            bool filterflag = false;
            // The comparison is exact and case-sensitive, so "x.e7e" matches and "x.E7E" does not.
            if(Path.GetExtension(filename).Equals(".e7e")){
                filterflag = true;
            }
            return filterflag;
        }
        
        // encrypt a file with a given cert 
        internal void EncryptFile(string inFile, string outFile, string encrypt_cert_path) {
            // Passes a null certificate, so the private overload loads the file at
            // encrypt_cert_path.
            EncryptFile(inFile, outFile, encrypt_cert_path, null);
        }

        // encrypt a file with a given cert from the store
        internal void EncryptFile(string inFile, string outFile, X509Certificate2 cert) {
            // Passes a null path; the private overload's null-coalescing uses cert directly.
            EncryptFile(inFile, outFile, null, cert);
        }

        // encrypt a file with the cert given, or else the one at encrypt_cert_path
        private void EncryptFile(string inFile, string outFile, string encrypt_cert_path, X509Certificate2 cert) {
              
            //chk the inFile exts is not e7e
            if(chkextE7E(inFile)){
                // Inputs that already end in .e7e are refused with a message, not an exception.
                Console.WriteLine("the file's extension is e7e, the program will not encrypt this kind of extension file");
                return;
            }

            // Without overwriteFile, encryption stops when either the given name or that name plus
            // .e7e exists; with it set, both may be overwritten.
            if((!File.Exists(outFile) && !File.Exists(outFile+".e7e")) || overwriteFile){
                
                //judge the inFile ext is the same as outFile then add ".e7e" at the end.
            
                string inFileExt = Path.GetExtension(inFile);
                string outFileExt = Path.GetExtension(outFile);
                // Only matching extensions add .e7e: input "a.pdf" with output "b.pdf" gives
                // "b.pdf.e7e", while "b.e7e" or "b.txt" is kept as given, and readDecCertSN will
                // later refuse "b.txt".
                if(inFileExt.Equals(outFileExt)){
                    outFile = outFile + ".e7e";
                }
                

                this.inFile = inFile;
                this.outFile = outFile;


                // With a certificate given, the || short-circuits and the path is never opened;
                // otherwise isCert prints its own message when the file is not a certificate.
                if (cert != null || isCert(encrypt_cert_path))
                {
                    X509Certificate2 X509cert = cert ?? new X509Certificate2(encrypt_cert_path);

                    // An invalid certificate prints a message and returns before any output file
                    // is created.
                    if (chkValidCert(X509cert))
                    {
                        EncCert = X509cert;
                        EncCertSN = X509cert.SerialNumber;
                        // EncryptFileFunc reads inFile, outFile, EncCert and EncCertSN from
                        // fields, which is why they are set just above.
                        EncryptFileFunc();

                   } else{
                        Console.WriteLine("Error: It is not a valid zalsaNia Certificate");
                    }
                } 
            }else{
                
                Console.WriteLine("Error: The {0} exists", outFile);
            }
        }

        // decrypt a file smart card 
        internal void DecryptFile(string inFile, string outFile, string SM_PIN) {
            
            // Starts true and is cleared only when the static DecCert already has the header's
            // serial number and a key; in that case the store lookup, the PIN login and the
            // ChooseToken check are all skipped.
            bool newDecCert = true;

            // Reads the header, setting DecCertSN before the comparison below.
            DecryptFileInit(inFile, outFile, SM_PIN);

            if (GetDecCert() != null) {
                X509Certificate2 cert = GetDecCert();
                if (cert.SerialNumber == DecCertSN && rsaPrivateKey != null)
                {
                    newDecCert = false;
                }
            }

            if (newDecCert)
            {
                // Set to null so that a failed search leaves no certificate and control falls to
                // the PKCS#11 path, instead of reusing a certificate for another recipient.
                DecCert = null;
                setValidDecCertFromSN(DecCertSN);
                if (DecCert != null)
                {
                    // A null key from CertUtils.Login makes DecryptFile_RSA return without
                    // decrypting.
                    rsaPrivateKey = CertUtils.Login(DecCert.PrivateKey, Pin, KeyNumber.Exchange);
                }
            }


            X509Certificate2 decCert = GetDecCert();

            if (decCert != null)
            {

                //ChooseToken will check the smart card status
                if (!newDecCert || CspUtils.ChooseToken(decCert) != null)
                {
                    DecryptFile_RSA(rsaPrivateKey);
                }

            }
            else
            {
                // Reached only when no store certificate matched. HasPkcs11DecKey leaves p11 open
                // only when it returns true, so the finally block below has a session to release.
                if (HasPkcs11DecKey())
                {
                    // the card session is released, or pkcs11-helper's threads keep the process alive
                    try {
                        DecryptFile_SysGillo();
                    } finally {
                        p11.Pkcs11Wrapper.Dispose();
                    }
                }else{
                    Console.WriteLine("Error: System cannot find a valid smart card, or the drivers of the smartcard and its reader are not installed");
                }
            }
        }

        // decrypt a file with cert path
        internal void DecryptFile(string inFile, string outFile, string certpath, string SM_PIN) {

            // SM_PIN is checked as non-empty by DecryptFileInit and is also used as the PFX
            // password by setValidDecCert.
            DecryptFileInit(inFile, outFile, SM_PIN);

            setValidDecCert(certpath);

            // This local variable shadows the static field and holds the same certificate.
            X509Certificate2 DecCert = GetDecCert();

            try {
                if(DecCert != null){
                    // The key is cast to RSACryptoServiceProvider. The certificate's serial number
                    // is not compared with the header, so a PFX for another recipient is reported
                    // here only when decryption throws.
                    rsaPrivateKey = (RSACryptoServiceProvider)DecCert.PrivateKey;
                    DecryptFile_RSA(rsaPrivateKey);
                }

            }
            catch (CryptographicException)
            {
                Console.WriteLine("Error: The certificate is not valid");
            }
        }

        // to init 'decrypt a file' function 
        private void DecryptFileInit(string inFile, string outFile, string SM_PIN){
            // The PIN is stored before the header is read but checked after it, so a bad or
            // non-.e7e file is reported before an empty PIN.
            Pin = SM_PIN;

            this.inFile = inFile;
            this.outFile = outFile;

            readDecCertSN(inFile);

            if (Pin == null || Pin.Equals(""))
            {
                throw new System.NullReferenceException("Error: Smart Card PIN must not empty!");
            }
        }

        // check the file is .e7e with a valid header and read the recipient's cert SN
        private void readDecCertSN(string inFile){
            // Refuses any input whose extension is not exactly .e7e, before the file is opened.
            if(!chkextE7E(inFile)){
                throw new CryptographicException("Error: the file's extension is not e7e, the program will not decrypt this kind of extension file");
            }
            
            readFileHeader(inFile);

            // Copies the serial number into the static field that ZalsaNiaDecryptCertFilter and
            // the DecryptFile lookups compare against.
            DecCertSN = deJsonObj.certSN;
            if (DecCertSN == null || DecCertSN.Equals("")) {
                throw new System.NullReferenceException("Error: The encrypted file is not valid!");
            }
        }

        // which DecryptFile fits the file: 1 the store's key, 2 a smart card, 3 a PFX file
        internal int selectDecryptedMethod(string src) {
            // Reads the header to learn the recipient, then stores src in inFile for Decrypt.
            // Store certificates with a private key are checked first, then the PKCS#11 token; 3
            // is returned when neither holds the key.
            readDecCertSN(src);
            inFile = src;
            foreach (X509Certificate2 c in CertUtils.ListX509StoreCertificates(StoreName.My, CertUtils.HasPrivateKeyCertFilter)) {
                if (c.SerialNumber == DecCertSN) {
                    // A matching store certificate gives 2 when
                    // CertUtils.NotMicrosoftCspCertFilter accepts it, and 1 otherwise.
                    return CertUtils.NotMicrosoftCspCertFilter(c) ? 2 : 1;
                }
            }
            if (HasPkcs11DecKey()) {
                // The token was only probed, so its session is released here; DecryptFile with a
                // PIN opens it again.
                p11.Pkcs11Wrapper.Dispose();
                p11 = null;
                return 2;
            }
            return 3;
        }

        // decrypt the file kept by selectDecryptedMethod with the method it gave
        internal bool Decrypt(int type, string dest, string pfx, string PIN) {
            // Success means dest exists and was written during this call, checked by comparing
            // write times, because several DecryptFile paths print errors instead of throwing.
            DateTime before = File.GetLastWriteTimeUtc(dest);
            if (type == 1) {
                // Type 1 uses the fast path, so pfx and PIN are ignored.
                DecryptFile(inFile, dest);
            } else if (type == 2) {
                DecryptFile(inFile, dest, PIN);
            } else {
                DecryptFile(inFile, dest, pfx, PIN);
            }
            return File.Exists(dest) && File.GetLastWriteTimeUtc(dest) != before;
        }

        // dencode the header
        internal static EncryptorObject decodeJson(string json) {
            MemoryStream memStream = new MemoryStream();
            EncryptorObject deJsonObj = new EncryptorObject();
            try {
                // Tabs are removed before parsing; any exception while parsing returns null
                // instead of propagating.
                string editedJson = json.Replace("\t", "");
                memStream = new MemoryStream(Encoding.UTF8.GetBytes(editedJson));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(deJsonObj.GetType());
                deJsonObj = serializer.ReadObject(memStream) as EncryptorObject;
            } catch (System.Exception) {
                deJsonObj = null;
            }
            memStream.Close();
            return deJsonObj;
        }
        
        // encode a header obj to json format
        internal static string encodeJson(EncryptorObject encObj) {
            string returnStr;
            // An incomplete header gives null, and both encryption paths then write no ciphertext.
            if (encObj.chkComplete()) {
                using (MemoryStream memStreamJson = new MemoryStream()) {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(EncryptorObject));
                    serializer.WriteObject(memStreamJson, encObj);
                    memStreamJson.Position = 0;

                    StreamReader swJson = new StreamReader(memStreamJson);
                    // Base64-encoding the JSON keeps line breaks out of the header, so it fits on
                    // the single first line that readFileHeader reads.
                    string encodedDataB64 = EncoderBase64(swJson.ReadToEnd());
                    swJson.Close();
                    memStreamJson.Close();

                    returnStr = encodedDataB64;
                }
            } else {
                return null;
            }
            return returnStr;
        }

        //translate a normal string to an encrypted base 64 string
        private static string EncoderBase64(string msg) {
            Byte[] bytes = Encoding.UTF8.GetBytes(msg);
            String base64EncodedStr = Convert.ToBase64String(bytes);
            return base64EncodedStr;
        }

        //translate an encrypted base 64 string to an normal string
        private static string DecoderBase64(string encodedBase64data) {
            try {
                // Invalid Base64 prints a message and returns null, which readFileHeader turns
                // into an exception.
                Byte[] encodedDataBytes = Convert.FromBase64String(encodedBase64data);
                string normalStr = Encoding.UTF8.GetString(encodedDataBytes);
                return normalStr;
            } catch (Exception) {
                Console.WriteLine("Error: The encrypted file is not valid!");
                return null;
            }
        }

        //convert a byteArray to a Hex string
        internal static string ByteAryToHex(byte[] bs) {
            if (bs != null) {
                // BitConverter gives "0A-1B" for {0x0A, 0x1B}; removing the dashes gives "0A1B". A
                // null array gives null.
                string result = BitConverter.ToString(bs);
                result = result.Replace("-", "");
                return result;
            }
            return null;
        }

        //convert a Hex string to a byteArray
        internal static byte[] HexToByteAry(string hexString) {
            // Reads two hex digits per byte, upper or lower case, so "0A1B" gives {0x0A, 0x1B}; an
            // odd final digit makes Substring throw.
            byte[] ret = new byte[hexString.Length / 2];
            for (int i = 0; i < hexString.Length; i += 2) {
                ret[i / 2] = Convert.ToByte(hexString.Substring(i, 2), 16);
            }
            return ret;
        }

        // To encrypt a byteArray data and then reture the result byteArray
        internal Byte[] EncryptData(Byte[] data, String encrypt_cert_path) {
            // Applies the same certificate checks as EncryptFile; any failure prints a message and
            // the method returns null.
            bool flag = false;
            if (isCert(encrypt_cert_path)) {
                X509Certificate2 X509cert = new X509Certificate2(encrypt_cert_path);
                if (chkValidCert(X509cert)) {
                    EncCert = X509cert;
                    EncCertSN = X509cert.SerialNumber;
                    flag = true;
                } else {
                    Console.WriteLine("Error: It is not a valid zalsaNia Certificate");
                }
            }

            if (flag) {
                // Create Aes that generates a new key and initialization vector (IV).    
                // Same key must be used in encryption and decryption    
                using (AesManaged aesManaged = new AesManaged()) {
                    aesManaged.KeySize = 256;
                    aesManaged.BlockSize = 128;
                    aesManaged.Mode = CipherMode.CBC;
                    aesManaged.Padding = PaddingMode.PKCS7;

                    // Encrypt string    
                    using (ICryptoTransform encryptor = aesManaged.CreateEncryptor()) {

                        // Get the key
                        RSAPKCS1KeyExchangeFormatter rsaFormatter =
                            new RSAPKCS1KeyExchangeFormatter(EncCert.PublicKey.Key);
                        byte[] encryptedKey = rsaFormatter.CreateKeyExchange(aesManaged.Key, aesManaged.GetType());

                        EncryptorObject encObj = new EncryptorObject();
                        encObj.version = version;
                        encObj.aesManagedIV = ByteAryToHex(aesManaged.IV);
                        encObj.certSN = EncCertSN;
                        encObj.keyEncrypted = ByteAryToHex(encryptedKey);
                        encObj.keySize = aesManaged.KeySize;
                        encObj.BlockSize = aesManaged.BlockSize;

                        string encryptStr = null;

                        // Uses the same header and label as the file format, joined with
                        // Environment.NewLine: header, label, ciphertext and label with no
                        // trailing newline, which readData splits back into four parts.
                        String dataLabel = "--------------------Data";
                        dataLabel += RandomTwentyDigits() + "--------------------";
                        String jsonStr = encodeJson(encObj);
                        if (jsonStr != null)
                        {
                            encryptStr = jsonStr;
                            encryptStr += Environment.NewLine;
                            encryptStr += dataLabel + Environment.NewLine;

                            // Encrypt the data.
                            MemoryStream memStreamEncrypt = new MemoryStream();
                            using (CryptoStream csEncrypt = new CryptoStream(memStreamEncrypt, encryptor, CryptoStreamMode.Write)) {
                                { //Write all data to the stream.
                                    // The whole input is encrypted in one write, so memory use
                                    // grows with the data size.
                                    csEncrypt.Write(data, 0, data.Length);
                                    csEncrypt.FlushFinalBlock();

                                    memStreamEncrypt.Position = 0;
                                    string encryptedStr = System.Convert.ToBase64String(memStreamEncrypt.ToArray(),
                                    0, memStreamEncrypt.ToArray().Length);

                                    csEncrypt.Close();

                                    encryptStr += encryptedStr + Environment.NewLine;
                                    encryptStr += dataLabel;

                                    // The text is returned as raw UTF-16 bytes through GetBytes,
                                    // not UTF-8, and readData expects that encoding.
                                    return GetBytes(encryptStr);

                                    

                                }
                            }
                        }
                    }
                }
            }
            return null;
        }

        // decrypt a data by using the AESManager algrithm
        private byte[] DecryptDataFunc(byte[] encData, byte[] KeyDecrypted, byte[] aesManagedIV)
        {

            using (AesManaged aesManaged = new AesManaged())
            {
                // Sizes are fixed at 256 and 128 here rather than read from the header;
                // EncryptData writes those same sizes.
                aesManaged.KeySize = 256;
                aesManaged.BlockSize = 128;
                aesManaged.Mode = CipherMode.CBC;
                aesManaged.Padding = PaddingMode.PKCS7;

                // Decrypt the string    
                using (ICryptoTransform decryptor = aesManaged.CreateDecryptor(KeyDecrypted, aesManagedIV))
                {
                    using (MemoryStream memStreamDecrypt = new MemoryStream())
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(memStreamDecrypt, decryptor, CryptoStreamMode.Write))
                        {
                            csDecrypt.Write(encData, 0, encData.Length);
                            // Padding is checked here, so a wrong key or damaged data normally
                            // throws a CryptographicException.
                            csDecrypt.FlushFinalBlock();

                            csDecrypt.Close();

                            return memStreamDecrypt.ToArray();
                        }
                    }
                }
            }


        }

        //decrypt the data with default cert
        internal byte[] DecryptData(byte[] encodedData, string PIN)
        {

            // Null data or a null PIN throws at once; otherwise the blob is parsed before any key
            // lookup, so a malformed blob fails first.
            if (encodedData != null && PIN != null)
            {
                EncryptorData encObj = readData(encodedData);

                byte[] KeyEncrypted = encObj.keyEncrypted;
                byte[] aesManagedIV = encObj.aesManagedIV;
                byte[] encData = encObj.encData;

                byte[] decryptedData = null;
                byte[] decryptedKey = null;

                Pin = PIN;

                // Looks up the blob's serial number among the store certificates; no match throws
                // below.
                setValidDecCertFromSN(encObj.certSN);

                if (DecCert != null)
                {
                    rsaPrivateKey = CertUtils.Login(DecCert.PrivateKey, PIN, KeyNumber.Exchange);
                }
                else
                {
                    throw new System.NullReferenceException("Error: System cannot find a valid smart card, or the drivers of the smartcard and its reader are not installed");
                }

                X509Certificate2 decCert = GetDecCert();

                if (decCert != null)
                {
                    //ChooseToken will check the smart card status
                    if (CspUtils.ChooseToken(decCert) != null && rsaPrivateKey != null)
                    {
                        try
                        {
                            decryptedKey = rsaPrivateKey.Decrypt(KeyEncrypted, false);
                            decryptedData = DecryptDataFunc(encData, decryptedKey, aesManagedIV);
                        }
                        catch (CryptographicException)
                        {
                            throw new System.Security.Cryptography.CryptographicException("Error: It's not a valid certificate to decrypt the data");
                        }

                    }


                }
                else
                {

                    if (HasPkcs11DecKey())
                    {
                        decryptedKey = p11.Decrypt(Pkcs11Certificates[0], KeyEncrypted);
                        decryptedData = DecryptDataFunc(encData, decryptedKey, aesManagedIV);
                    }
                    else
                    {
                        Console.WriteLine("Error: System cannot find a valid smart card, or the drivers of the smartcard and its reader are not installed");
                    }
                }

                return decryptedData;
            }else
            {
                throw new System.NullReferenceException("Error: The encodedData and the certificate's PIN should not be empty");
            }
        }

        // decrypt the data with certificate path
        internal byte[] DecryptData(byte[] encodedData, string certpath, string PIN) 
        {
            if (encodedData != null && PIN != null)
            {
                EncryptorData encObj = readData(encodedData);

                byte[] encryptedKey = encObj.keyEncrypted;
                byte[] aesManagedIV = encObj.aesManagedIV;
                byte[] encData = encObj.encData;

                Pin = PIN;

                // The PFX is loaded with PIN as its password.
                setValidDecCert(certpath);

                X509Certificate2 DecCert = GetDecCert();

                // A loaded certificate's serial number must appear within the header's certSN, or
                // an exception is raised before any key is used. With no certificate the check
                // passes, nothing is decrypted and null is returned at the end.
                if (DecCert == null || encObj.certSN.Contains(DecCert.SerialNumber))
                {
                    try
                    {

                        if (DecCert != null)
                        {
                            rsaPrivateKey = (RSACryptoServiceProvider)DecCert.PrivateKey;
                            byte[] decryptedKey = rsaPrivateKey.Decrypt(encryptedKey, false);
                            return DecryptDataFunc(encData, decryptedKey, aesManagedIV);
                        }
                    }
                    catch (CryptographicException)
                    {
                        throw new CryptographicException("Error: The certificate is not valid");
                    }
                }else{
                    throw new System.NullReferenceException("Error: The encrypted Data is not valid!");
                }
            }else
            {
                throw new System.NullReferenceException("Error: The encodedData and the certificate's PIN should not be empty");
            }

            return null;
        }

        // to read data from a byte[] encodedata
        private EncryptorData readData(byte[] encodedData)
        {
            // The bytes are read back as UTF-16 and split on Environment.NewLine, so a blob whose
            // newlines differ from the current platform's does not split into four parts and is
            // rejected.
            String jsonStr = GetString(encodedData);

            String[] token = jsonStr.Split(new string[] {Environment.NewLine}, StringSplitOptions.None);
            if (token != null)
            {

                // Exactly four parts are required: header, opening label, ciphertext and closing
                // label.
                if (token.Length == 4)
                {
                    String jsonStrBase64 = null, jsonStr1 = null; 
                    jsonStrBase64 = token[0];
                    jsonStr1 = DecoderBase64(jsonStrBase64);
                    EncryptorObject deJsonObj = decodeJson(jsonStr1);
                    String dataStr1 = token[1];
                    String dataStr2 = token[2];
                    String strToEncode = token[3];

                    if (deJsonObj != null && deJsonObj.chkComplete() && dataStr1 != null && dataStr2 != null)
                    {

                        // The opening label must contain the closing one, which ties the two
                        // random labels together.
                        if (!dataStr1.Contains(strToEncode))
                        {
                            throw new System.NullReferenceException("Error: The encrypted Data is not valid!");
                        }
                        else
                        {
                            // The hex fields become the wrapped key and IV, and the ciphertext
                            // line is decoded from Base64.
                            byte[] KeyEncrypted = HexToByteAry(deJsonObj.keyEncrypted);
                            byte[] aesManagedIV = HexToByteAry(deJsonObj.aesManagedIV);
                            byte[] encData = System.Convert.FromBase64String(dataStr2);

                            return new EncryptorData { aesManagedIV = aesManagedIV, encData = encData, certSN = deJsonObj.certSN, keyEncrypted = KeyEncrypted };
                        }
                    }
                    else
                    {
                        throw new System.NullReferenceException("Error: The encrypted Data is not valid!");
                    }
                }
                else
                {
                    throw new System.NullReferenceException("Error: The encrypted Data is not valid!");
                }
            }
            else
            {
                throw new System.NullReferenceException("Error: The encrypted Data is not valid!");
            }
        }

        
        // decrypt a file with fast mode

        internal void DecryptFile(string inFile, string outFile) {

            // openStore fills the static certificate list once; later calls reuse it until
            // closeStore.
            openStore();
            bool newDecCert = true;

            // A fixed PIN is passed only to satisfy DecryptFileInit's non-empty check; this path
            // never logs in with it.
            DecryptFileInit(inFile, outFile, "11111111");
                


            if (GetDecCert() != null)
            {
                X509Certificate2 cert = GetDecCert();
                // Follows the same reuse rule as the smart-card overload: a cached certificate
                // with the header's serial number and a key skips the search.
                if (cert.SerialNumber == DecCertSN && rsaPrivateKey != null)
                {
                    newDecCert = false;
                }
            }

            if (newDecCert)
            {
                DecCert = null;
                if (Certs != null)
                {
                    // Only the snapshot taken by openStore is searched, so certificates added to
                    // the store later are not found until closeStore runs.
                    foreach (X509Certificate2 c in Certs)
                    {
                        if (c.SerialNumber.Equals(DecCertSN))
                        {
                            DecCert = c;
                            break;
                        }
                    }
                }

                if (DecCert != null)
                {
                    // The certificate's own private key is used without any PIN login; a null key
                    // leads to the exception below.
                    rsaPrivateKey = (RSACryptoServiceProvider)DecCert.PrivateKey;
                }
                else
                {
                    throw new System.NullReferenceException("Error: System cannot find a valid smart card or the eCrypto tools does not support your smart card, or the drivers of the smartcard and its reader are not installed.");
                }
            }
            
            if (rsaPrivateKey != null)
            {
                DecryptFile_RSA(rsaPrivateKey);
            }
            else
            {
                throw new System.NullReferenceException("Error: System cannot find a valid smart card or the eCrypto tools does not support your smart card, or the drivers of the smartcard and its reader are not installed.");
            }
        }

        //open the smartcard store
        private static void openStore(){
            // Runs only while Certs is null. X509Store(StoreName.My) is the current user's
            // personal store; it is opened read-only and its certificates are copied into Certs.
            if (Certs == null) {

                Certs = new List<X509Certificate2>();

                store = new X509Store(StoreName.My);
                store.Open(OpenFlags.ReadOnly);
                if(store.Certificates != null)
                {
                    foreach(X509Certificate2 c in store.Certificates)
                    {
                        Certs.Add(c);
                    }
                }
            }
        }

        // close the smartcard store
        internal static void closeStore(){
            // Closes the store if one was opened and sets Certs to null, so the next openStore
            // takes a fresh snapshot.
            if(store != null){
                store.Close();
            }
            if(Certs != null){
                Certs = null;
            }

        }

        // overwrite file or not
        internal static void setOverwriteFile(Boolean overwriteFile){
            // The field is static, so the setting applies to later EncryptFile calls on any
            // instance.
            eEncryptorAPI.overwriteFile = overwriteFile;
        }
    }
}
