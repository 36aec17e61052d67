using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalsaNia.ESignPdf.Utils
{   
	/**
	 * Filter criteria for filtering X.509 certificates
	 */
	public delegate bool CertFilter(X509Certificate2 certificate);
	
	/**
	 * Certificate utilities used to manage X.509 certificates, 
	 * e.g. load X.509 certificates from file system or Winsows cert store, 
	 *      encrypt data with specified certificate, 
	 *      convert certificate to base64 encoded string, and etc.
	 */
	public class CertUtils
	{	
		internal const String ETOKEN_CSP = "eToken Base Cryptographic Provider";
				
		/**
		 * list X.509 certificates filtered by the specified
		 * certificate filter
		 * 
		 * @param storeName    Windows certificate store name
		 * @param certFilter   Certificate filter
		 * 
		 * @return a list of X.509 certificates
		 */		
		internal static List<X509Certificate2> ListX509StoreCertificates(StoreName storeName, CertFilter certFilter) 
		{
			// The storeName argument is not used. The current user's "My" store is always read.
			List<X509Certificate2> certs = new List<X509Certificate2>();

			X509Store store = null;
			try {
				// This section is to fix the issue of the eToken PKI Client,
				// which is a Windows Vista compatible, the class of X509Store
				// can not find the card certificate with the store name "My".
				// Hence, we have to open the store with the store name "My",
				// then we can find the card certificates within the class of X509Store
				store = new X509Store(StoreName.My);
				store.Open(OpenFlags.ReadOnly);

				if (store.Certificates != null) {
					foreach (X509Certificate2 cert in store.Certificates) {
						// A certificate whose filter throws is left out instead of failing the
						// whole listing.
						try {
							if (certFilter == null) 
							{
								certs.Add(cert);
							} else if (certFilter(cert)) 
							{
								certs.Add(cert);
							}								
						} catch {}
					}	
				}
			} catch {} finally {
				if (store != null) {
					store.Close();
				}
			}
			return certs;
		}

		/**
		 * filter a list of X.509 certificates by the specified
		 * certificate filter
		 * 
		 * @param certificates X.509 certificates
		 * @param certFilter   Certificate filter
		 * 
		 * @return a list of filtered X.509 certificates
		 */	
		internal static List<X509Certificate2> Filter(List<X509Certificate2> certificates, CertFilter certFilter) 
		{
			// Returns a new list; the input is not changed. A null input or a filter that throws
			// yields fewer or no entries.
			List<X509Certificate2> certs = new List<X509Certificate2>();

			try {
				if (certificates != null) {
					foreach (X509Certificate2 cert in certificates) {
						try {
							if (certFilter == null) 
							{
								certs.Add(cert);
							} else if (certFilter(cert)) 
							{
								certs.Add(cert);
							}								
						} catch {}
					}
				}
			} catch {}
			return certs;
		}
		
		/**
		 * This function is for logging into eToken smartcard or USBToken
		 * @param privateKey   It is the return value of X509Certificate2.PrivateKey
		 * @param pin          The pin code of the eToken, it is basically the eToken bin file's file name
		 * 
		 * If the privateKey does not belong to them, or it is null or invalid, or the pin is incorrect,
		 * it will return null value.
		 * 
		 * If it is successful, the value you take has type RSACryptoServiceProvider.
		 */
		internal static RSACryptoServiceProvider Login(AsymmetricAlgorithm privateKey, string pin, KeyNumber signatureOrExchangeKey)
		{
			// Returns null for a null key, a null pin, or a wrong PIN. The cast below throws
			// InvalidCastException for keys that are not RSACryptoServiceProvider, and that
			// exception is not caught here.
			RSACryptoServiceProvider cryptoSP = null;
			try
			{
				if (privateKey != null && pin != null)
				{
					SecureString sPin = new SecureString();
					foreach (char c in pin)
						sPin.AppendChar(c);
					// Gets the certificate's cipher provider
					RSACryptoServiceProvider privateKeyCert = (RSACryptoServiceProvider)privateKey;

					// Gets the properties of the cryptograph provider content container
					CspKeyContainerInfo cspInfo = privateKeyCert.CspKeyContainerInfo;

					// Initializes the cryptograph provider parameter
					CspParameters cspParam = new CspParameters();

					// Sets the password and the active mode in CSP as User mode
					cspParam.KeyPassword = sPin;

					// For some types of smart cards, in fact the decrypted content is stored in RSA-Key1, that is, the decrypted content is stored in the public-and-private key pair.
					if (ETOKEN_CSP.Equals(cspInfo.ProviderName))
					{
						// The eToken provider is always opened with the Exchange key, whatever the
						// caller asked for.
						cspParam.KeyNumber = (int)KeyNumber.Exchange;
					} else {
						cspParam.KeyNumber = (int)signatureOrExchangeKey;
					}				

					// Opens the same hardware container by its name, provider and type, using the
					// PIN from KeyPassword instead of a prompt.
					cspParam.Flags = CspProviderFlags.UseUserProtectedKey;

					cspParam.KeyContainerName = cspInfo.KeyContainerName;

					cspParam.ProviderName = cspInfo.ProviderName;

					cspParam.ProviderType = cspInfo.ProviderType;

					// Gets the encoded information
					cryptoSP = new RSACryptoServiceProvider(cspParam);
				}
			}
			catch (System.Security.Cryptography.CryptographicException)
			{
				System.Console.WriteLine("Error: Cannot access the certificate, you may input the wrong smartcard's pincode");
			}
			return cryptoSP;
		}

		internal static String GetCspProviderName(AsymmetricAlgorithm privateKey) {
			if (privateKey != null) {
				RSACryptoServiceProvider cryptoSP = (RSACryptoServiceProvider) privateKey;
				CspKeyContainerInfo cspInfo = cryptoSP.CspKeyContainerInfo;

				String cspName = cspInfo.ProviderName;

				return cspName;
			}
			return null;
		}
		
		internal static Boolean HasPrivateKeyCertFilter(X509Certificate2 certificate) {
			if (certificate != null) {
				return certificate.HasPrivateKey;
			}
			return false;
		}
		
		internal static Boolean NotMicrosoftCspCertFilter(X509Certificate2 certificate) {
			Boolean flag = false;
			// Whether the certificate is bean smart card's PIN file or it is USES KEY
			if (HasPrivateKeyCertFilter(certificate))
			{
				// The key is the certificate's own cached one, so it is not disposed here: a later
				// login or decryption with the same certificate still uses it.
				RSACryptoServiceProvider privateKeyProvider = (RSACryptoServiceProvider)certificate.PrivateKey;
				CspKeyContainerInfo cspInfo = privateKeyProvider.CspKeyContainerInfo;
				String provider = cspInfo.ProviderName;
				
				// The comparison ignores case, so any provider whose name starts with
				// "microsoft" is excluded.
				flag = (provider != null) && !(provider.ToLower().StartsWith("microsoft"));
			}
			return flag;
		}
		
		internal static Boolean SignatureCertFilter(X509Certificate2 certificate) {
			Boolean flag = false;
			if (certificate != null)
			{
				// Gets the extensions of the certificate
				foreach (X509Extension extension in certificate.Extensions)
				{
					// Only the first KeyUsage extension is read. A certificate with no such
					// extension never passes.
					if (extension is X509KeyUsageExtension)
					{
						// Gets the using mode
						X509KeyUsageFlags useFlag = ((X509KeyUsageExtension)extension).KeyUsages;
						// Whether the certificate is for the signing
						flag = ((useFlag & X509KeyUsageFlags.DigitalSignature) != 0);
						break;
					}
				}
			}
			return flag;
		}
		
		internal static Boolean EnciphermentCertFilter(X509Certificate2 certificate) {
			Boolean flag = false;
			if (certificate != null)
			{
				// Gets the extensions of the certificate
				foreach (X509Extension extension in certificate.Extensions)
				{
					if (extension is X509KeyUsageExtension)
					{
						// Gets the certificates' using mode
						X509KeyUsageFlags useFlag = ((X509KeyUsageExtension)extension).KeyUsages;
						// Whether the certificate is for encrypting
						flag = (useFlag & X509KeyUsageFlags.KeyEncipherment) != 0 || (useFlag & X509KeyUsageFlags.DataEncipherment) != 0;
						break;
					}
				}
			}
			return flag; 
		}
		
		internal static Boolean NotExpiredCertFilter(X509Certificate2 cert) {
			if (cert == null) {
				return false;
			}
			// NotAfter is compared with midnight today. A certificate ending today at 15:00 still
			// passes for the whole day.
			DateTime serverTime = cert.NotAfter;
			DateTime clientTime = DateTime.Today;
			// 0: today is the expiry date, 
			// less than 0: today is before the expiry date, 
			// greater than 0: today is after the expiry date
			return DateTime.Compare(clientTime, serverTime) <= 0; // not expired
		}
		
		internal static X509Certificate2 Newer(X509Certificate2 cert1, X509Certificate2 cert2) {
			X509Certificate2 newCert = null;
			if (cert1 != null) {
				newCert = cert1;
			}
			
			if (newCert == null) {
				newCert = cert2;
			} else {
				if (cert2 != null) {
					// On equal NotAfter the first certificate is kept, so Newest returns the
					// earliest of the tied entries in list order.
					if (newCert.NotAfter < cert2.NotAfter) {
						newCert = cert2;
					}
				}
			}			
			return newCert;
		}
		
		internal static X509Certificate2 Newest(List<X509Certificate2> certs) {
			X509Certificate2 newCert = null;
			
			if (certs != null) {
				foreach (X509Certificate2 cert in certs) {
					newCert = Newer(newCert, cert);
				}
			}
			
			return newCert;
		}
		
		/// <summary>
		/// Returns a sorted copy. Ascending order puts the earliest NotAfter first. On equal dates,
		/// a certificate without a signature usage comes before one with it, and after that the
		/// order is by Subject. Setting asc to false reverses every step.
		/// </summary>
		internal static List<X509Certificate2> SortNotAfter(List<X509Certificate2> unsort, Boolean asc) {
			List<X509Certificate2> sorted = new List<X509Certificate2>();
			if ((unsort != null) && (unsort.Count > 0)) {
				sorted.AddRange(unsort);
				sorted.Sort(delegate(X509Certificate2 cert1, X509Certificate2 cert2) {
						int result = cert1.NotAfter.CompareTo(cert2.NotAfter);
						if (result == 0) 
						{
							int cert1Signature = (SignatureCertFilter(cert1)? 1 : 0);
							int cert2Signature = (SignatureCertFilter(cert2)? 1 : 0);
							if (cert1Signature == cert2Signature) {
								result = cert1.Subject.CompareTo(cert2.Subject);
								if (!asc) {
									return -result;
								}
								return result;
							}
							else {
								if (!asc) {
									return (cert2Signature - cert1Signature);
								}
								return (cert1Signature - cert2Signature);
							}
						}
						else {
							if (!asc) {
								return -result;
							}
						}
						return result;
					});
			}
			return sorted;
		}
		
		internal static Boolean Verify(X509Certificate2 certificate, Byte[] data, Byte[] signature, HashAlgorithm hashAlgorithm) {
			// Initializes the encoding provider
			RSACryptoServiceProvider cryptoSP = (RSACryptoServiceProvider)certificate.PublicKey.Key;
			Boolean result = cryptoSP.VerifyData(data, hashAlgorithm, signature);
			return result;
		}
		
		/// <summary>
		/// Encrypts the data as separate RSA blocks of at most chunkSize bytes each. For example,
		/// 120 bytes with a chunk size of 50 gives two full blocks plus a 20-byte block. chunkSize
		/// must fit the key and padding: for a 2048-bit key that is at most 245 bytes with PKCS#1
		/// v1.5, or 214 with OAEP. A chunkSize of zero throws DivideByZeroException.
		/// </summary>
		internal static Byte[] Encrypt(X509Certificate2 certificate, Byte[] data, Int32 chunkSize, Boolean fOAEP) {
			// Specific the amount of data to encrypt every time
			Int32 chunk = chunkSize;
			Byte[] temp = new Byte[chunk];
			List<Byte> list = new List<Byte>();
			// Get the certificate's cipher provider
			RSACryptoServiceProvider cryptoSP = (RSACryptoServiceProvider)certificate.PublicKey.Key;
		
			// Calculate the amount of chunks to encrypt the data
			Int32 count = data.Length / chunk;
			for (Int32 i = 0; i < count; i++)
			{
				// Specific the content to encrypt
				Buffer.BlockCopy(data, chunk * i, temp, 0, chunk);
				// Encrypts the chunk
				list.AddRange(cryptoSP.Encrypt(temp, fOAEP));
			}
			// Specific the content to encrypt
			if (data.Length % chunk != 0)
			{
				// Empty data produces no blocks and returns an empty array.
				temp = new Byte[data.Length % chunk];
				Buffer.BlockCopy(data, chunk * count, temp, 0, data.Length % chunk);
				// Encrypts the remaining data
				list.AddRange(cryptoSP.Encrypt(temp, fOAEP));
			}
			// Each block's ciphertext is as long as the key modulus, for example 256 bytes for
			// 2048 bits. Blocks are written back to back with no length markers.
			return list.ToArray();
		}
	}
}
