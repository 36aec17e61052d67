/*
 * Wraps a native PKCS#11 helper library, reached through the pkcs11h_* calls on the Pkcs11 interop
 * class, so .NET code can list tokens and certificates, log in, and sign or decrypt with a key
 * held on a token. Init must run first. It starts the library, registers managed delegates as the
 * log, token-prompt, PIN-prompt and slot-event hooks, and adds the provider; Terminate and Dispose
 * undo it. Token and certificate id lists are native pointers held in fields, replaced on each
 * load and loaded lazily while still zero. Sign and Decry find a certificate through a cache of
 * serialized id strings keyed by serial number, or by matching serial numbers in the loaded list.
 * They then run a two-pass native call that first asks for the size and then fills the buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Mo.Gov.LanviZo.Pkcs11 {
	/// <summary>
	/// Owns native lists and library state, so it must be disposed. Dispose frees the certificate
	/// lists and terminates the library, and the finalizer runs the same cleanup when Dispose was
	/// never called.
	/// </summary>
	public class Pkcs11Wrapper : IDisposable {
		/// <summary>
		/// These are the standard PKCS#11 mechanism identifiers used as SignMethod and DecryMethod.
		/// CKM_RSA_PKCS applies PKCS#1 v1.5 padding without hashing, so data signed with it must
		/// already be the prepared digest. The three hash variants hash the data inside the token.
		/// </summary>
		public const uint CKM_RSA_PKCS = 1u;
		public const uint CKM_MD2_RSA_PKCS = 4u;
		public const uint CKM_MD5_RSA_PKCS = 5u;
		public const uint CKM_SHA1_RSA_PKCS = 6u;

		/// <summary>
		/// Issuer and certificate id lists are filled together by LoadCertificates and released
		/// together by FreeCertificates.
		/// </summary>
		private nint _issuers = IntPtr.Zero; // pkcs11h_certificate_id_list_t
        private nint _certs = IntPtr.Zero;		// pkcs11h_certificate_id_list_t
		/// <summary>
		/// Token id list filled by LoadTokens and released by FreeTokens.
		/// </summary>
		private nint _tokens = IntPtr.Zero;	// pkcs11h_token_id_list_t
		/// <summary>
		/// Stored here so a level set before Init can be applied by Init.
		/// </summary>
		private uint _logLevel = Pkcs11.PKCS11H_LOG_INFO;
		/// <summary>
		/// Set only after every Init step, including addProvider, has succeeded. It gates
		/// Terminate, FreeCertificates and the forwarding in the LogLevel setter.
		/// </summary>
		private bool initialized;
        /// <summary>
        /// Backing delegate that the internal PIN callback and Login call directly, bypassing the
        /// event accessors.
        /// </summary>
        private PinRequestCallbackHandler pinRequestHandler;

        public event PinRequestCallbackHandler PinRequest
        {
            // Synchronized locks on the instance, so two threads subscribing at once cannot lose a
            // handler in the read-combine-write sequence.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.pinRequestHandler = (PinRequestCallbackHandler)Delegate.Combine(this.pinRequestHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.pinRequestHandler = (PinRequestCallbackHandler)Delegate.Remove(this.pinRequestHandler, value);
            }
        }

        private TokenRequestCallbackHandler tokenRequestHandler;

        public event TokenRequestCallbackHandler TokenRequest
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.tokenRequestHandler = (TokenRequestCallbackHandler)Delegate.Combine(this.tokenRequestHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.tokenRequestHandler = (TokenRequestCallbackHandler)Delegate.Remove(this.tokenRequestHandler, value);
            }
        }

        private SlotEventCallbackHandler slotEventHandler;

        public event SlotEventCallbackHandler SlotEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.slotEventHandler = (SlotEventCallbackHandler)Delegate.Combine(this.slotEventHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.slotEventHandler = (SlotEventCallbackHandler)Delegate.Remove(this.slotEventHandler, value);
            }
        }

        private LogCallbackHandler logHandler;

        public event LogCallbackHandler LogEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.logHandler = (LogCallbackHandler)Delegate.Combine(this.logHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.logHandler = (LogCallbackHandler)Delegate.Remove(this.logHandler, value);
            }
        }

        /// <summary>
        /// The delegates handed to the native hooks are kept in fields so the garbage collector
        /// does not collect them while native code still holds their function pointers. A collected
        /// delegate would crash the next callback.
        /// </summary>
        private Pkcs11.pkcs11h_hook_log_t _logcallback;
		private Pkcs11.pkcs11h_hook_token_prompt_t _tokencallback;
		private Pkcs11.pkcs11h_hook_pin_prompt_t _pincallback;
		private Pkcs11.pkcs11h_hook_slotevent_t _slotevent;
		/// <summary>
		/// Read at call time by the instance Sign overloads and passed to the static worker, so
		/// changing SignMethod affects later calls only.
		/// </summary>
		private uint signMethod = CKM_RSA_PKCS;
		private uint decryMethod = CKM_RSA_PKCS;
		/// <summary>
		/// No check is made here. A mechanism the token does not support shows up only as a non-OK
		/// code in the exception thrown by Sign.
		/// </summary>
		public uint SignMethod {
			get { return signMethod; }
			set {
				signMethod = value;
			}
		}
		public uint DecryMethod {
			get { return decryMethod; }
			set {
				decryMethod = value;
			}
		}
		/// <summary>
		/// The setter forwards the level to the native library immediately once it is
		/// initialized; pkcs11-helper 1.29 aborts on a level set before that, and Init applies it.
		/// </summary>
		public uint LogLevel {
			get { return _logLevel; }
			set {
				_logLevel = value;
				if (initialized)
					Pkcs11.pkcs11h_setLogLevel (value);
			}
		}

		/// <summary>
		/// handlerProcessed starts false, and a handler must set it to true to report success. The
		/// pin value is used only when handlerProcessed is true.
		/// </summary>
		public delegate void PinRequestCallbackHandler(Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handlerProcessed, out string pin);
		public delegate void TokenRequestCallbackHandler(Pkcs11Wrapper sender, Pkcs11TokenInfo token, int retry, ref bool handlerProcessed);
		public delegate void SlotEventCallbackHandler(Pkcs11Wrapper sender, bool tokenInserted);
		public delegate void LogCallbackHandler(Pkcs11Wrapper sender, uint flags, string message);

		//  Token Info
		private Pkcs11TokenInfo GetTokenInfo(pkcs11h_token_id_s token) {
			// Gives the token struct received from a native prompt a managed description that
			// handlers and dialogs can show.
			return new Pkcs11TokenInfo(token, IntPtr.Zero);
		}

		/// <summary>
		/// Default implementation of token request callback
		/// to be used when no callback defined
		/// </summary>
		/// <param name="token">token information</param>
		/// <param name="retry"></param>
		/// <param name="handlerProcessed"></param>
		internal void DefaultTokenRequest(Pkcs11TokenInfo token, int retry, ref bool handlerProcessed) {
			// Shows a modal dialog naming the token. The form is subscribed to SlotEvent while
			// open so it can react to tokens being inserted or removed. Removing a new delegate
			// instance works because delegates compare equal by target and method.
			TokenRequestForm f = new TokenRequestForm();
			f.TokenName = token.Display;
			this.SlotEvent += new SlotEventCallbackHandler (f.SlotEvent);

			// Any result other than OK leaves handlerProcessed false, so the native token prompt
			// receives FALSE.
			if (f.ShowDialog () == DialogResult.OK) {
				handlerProcessed = true;
			}
			this.SlotEvent -= new SlotEventCallbackHandler (f.SlotEvent);
			f.Dispose ();
		}

		/// <summary>
		/// Default Pin Request Handler
		/// </summary>
		/// <param name="token"></param>
		/// <param name="retry"></param>
		/// <param name="handlerProcessed"></param>
		/// <param name="pin"></param>
		internal void DefaultPinRequest(Pkcs11TokenInfo token, int retry, ref bool handlerProcessed, out string pin) {
            // Follows the same dialog pattern as DefaultTokenRequest, but also hands back the
            // typed password. pin is null whenever the dialog is not confirmed with OK.
            PinRequestForm f = new PinRequestForm();
            f.TokenName = token.Display;
            this.SlotEvent += new SlotEventCallbackHandler(f.SlotEvent);

			if (f.ShowDialog () == DialogResult.OK) {
				pin = f.Password;
				handlerProcessed = true;
			} else {
				pin = null;
			}
			this.SlotEvent -= new SlotEventCallbackHandler (f.SlotEvent);
			f.Dispose ();
		}

		/// <summary>
		/// Log handler
		/// </summary>
		/// <param name="global_data"></param>
		/// <param name="flags"></param>
		/// <param name="message"></param>
		public void InternalLogCallback(nint global_data, uint flags, String message)
		{
			// Log messages are dropped when no LogEvent subscriber exists.
			if (this.logHandler != null) {
				logHandler (this, flags, message);
			}
		}

		/// <summary>
		/// Native token-prompt hook, registered in Init. An attached TokenRequest handler replaces
		/// the default dialog entirely. The native retry count is cast to int, and the result
		/// becomes Pkcs11.TRUE only when the handler set handlerProcessed.
		/// </summary>
		protected int InternalTokenRequestCallback (nint global_data, nint user_data, ref pkcs11h_token_id_s token, uint retry) {
			bool handlerProcessed = false;
			
			if (tokenRequestHandler != null) {
				tokenRequestHandler (this, GetTokenInfo (token), (int) retry, ref handlerProcessed);
			} else {
				DefaultTokenRequest(GetTokenInfo (token), (int)retry, ref handlerProcessed);
			}
			
			return handlerProcessed ? Pkcs11.TRUE : Pkcs11.FALSE;
		}

		/// <summary>
		/// Pin Request Handler
		/// </summary>
		/// <param name="global_data"></param>
		/// <param name="user_data"></param>
		/// <param name="token"></param>
		/// <param name="retry"></param>
		/// <param name="pinBuf"></param>
		/// <param name="pin_max"></param>
		/// <returns></returns>
		protected int InternalPinRequestCallback(nint global_data, nint user_data, ref pkcs11h_token_id_s token, uint retry, nint pinBuf, int pin_max)
		{
			// Native PIN-prompt hook. On success the PIN is copied by CopyPin into the native
			// buffer pinBuf, whose capacity is pin_max.
			bool handlerProcessed = false;
			string pin;

			if (pinRequestHandler != null) {
				pinRequestHandler (this, GetTokenInfo (token), (int) retry, ref handlerProcessed, out pin);
			} else {
				DefaultPinRequest (GetTokenInfo (token), (int)retry, ref handlerProcessed, out pin);
			}
			// Only a processed request writes into the native buffer. Otherwise FALSE tells the
			// library that no PIN was supplied.
			if (handlerProcessed == true) {
				Pkcs11.CopyPin (pin, pinBuf, pin_max);
				return Pkcs11.TRUE;
			} else {
				return Pkcs11.FALSE;
			}
		}

		/// <summary>
		/// Slot Event Handler
		/// </summary>
		/// <param name="global_data"></param>
		protected void InternalSlotEventCallback(nint global_data)
		{
			// Token enumeration runs only when someone listens. It reloads with reload=true, which
			// also replaces the _tokens list held by this instance.
			if (slotEventHandler != null) {
				// True whenever enumeration leaves a non-zero list pointer. A failed enumeration
				// throws from LoadTokens inside this callback instead of yielding false.
				Boolean hasInsertedToken = (GetTokens (true) != null);
				slotEventHandler (this, hasInsertedToken);
			}

			return;
		}

		/// <summary>
		/// Resetting to zero makes repeated calls harmless and prevents freeing the same list
		/// twice.
		/// </summary>
		public void FreeTokens()
		{
			if (_tokens != IntPtr.Zero) {
				Pkcs11.pkcs11h_token_freeTokenIdList (_tokens);
				_tokens = IntPtr.Zero;
			}
		}

		/// <summary>
		/// The previous list is always freed first. reload selects the library's RELOAD method to
		/// re-query slots; otherwise the CACHE method is used.
		/// </summary>
		public void LoadTokens(bool reload)
		{
			FreeTokens ();
			if (Pkcs11.pkcs11h_token_enumTokenIds (
				reload ? Pkcs11.PKCS11H_ENUM_METHOD_RELOAD : Pkcs11.PKCS11H_ENUM_METHOD_CACHE,
				out _tokens
				) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception ("pkcs11h_token_enumTokenIds failed");
			}
		}
		public Pkcs11TokenInfo[] GetTokens () {
			return this.GetTokens (false);
		}
		/// <summary>
		/// Every call enumerates again. The result is null only when enumeration leaves _tokens at
		/// zero.
		/// </summary>
		public Pkcs11TokenInfo[] GetTokens(bool reload) {
			LoadTokens (reload);
			if (_tokens != IntPtr.Zero) {
				Pkcs11TokenList l = new Pkcs11TokenList (_tokens);
				
				return l.Items.ToArray();
			}
			return null;
		}

		/// <summary>
		/// Uses cache mode through GetCertificates(bool, nint), which loads only while _certs is
		/// zero. A list already held, from this token, another one or all tokens, is returned
		/// unchanged; call LoadCertificates first to switch tokens.
		/// </summary>
		public X509Certificate2[] GetCertificates(Pkcs11TokenInfo token) {
			return this.GetCertificates (false, token.TokenId);
		}
        // Serialized certificate id strings keyed by serial number
        Dictionary<string, string> cachedCertificateStrings = new Dictionary<string, string>();


        /// <summary>
        /// Matches by serial-number string against the held list, loading this token's certificates
        /// if none are held. Returns null when no list exists or no serial matches.
        /// </summary>
        public string GetCertificateString(X509Certificate2 cert, Pkcs11TokenInfo token) {
            if (_certs == IntPtr.Zero) {
                LoadCertificates (token.TokenId);
            }

            if (_certs == IntPtr.Zero)
                return null;
            
            Pkcs11CertificateList list = new Pkcs11CertificateList(_certs);
            
            foreach (Pkcs11CertificateId cid in list.Items) {
                if (cid.Certificate.GetSerialNumberString() == cert.GetSerialNumberString()) {
                    return GetCertificateIDString (cid.Ptr);
                }
            }

            return null;
        }

        /// <summary>
        /// Parses the format written by GetCachedCertificateStrings: entries separated by ",,,,"
        /// and each shaped "serial=serializedId". For example, "01AB=x=y,,,," yields key "01AB"
        /// with value "x=y" because only the first '=' splits. Entries without '=' are skipped, a
        /// repeated serial overwrites the earlier one, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public void LoadCachedCertificateStrings(string cachedString) {
            cachedCertificateStrings.Clear();
            string[] cerStrs = cachedString.Split(new string[] { ",,,," } , StringSplitOptions.RemoveEmptyEntries);
            foreach (string certStr in cerStrs) {
                int pos = certStr.IndexOf("=");
                if (pos == -1) { continue; }

                string serialNumber =  certStr.Substring(0,pos);
                string cert = certStr.Substring(pos+1);
                cachedCertificateStrings[serialNumber] = cert;

            }
        }

        /// <summary>
        /// Keys are the strings GetSerialNumberString returns, the same form used by Sign and Decry
        /// lookups.
        /// </summary>
        public bool IsSerialNumberCached(string serialNumber) {
            return cachedCertificateStrings.ContainsKey(serialNumber);
        }

        /// <summary>
        /// Loads the list across all tokens if none is held, and writes every entry followed by
        /// ",,,,". The empty piece after the last separator is removed when
        /// LoadCachedCertificateStrings splits with RemoveEmptyEntries. This method does not fill
        /// the in-memory cache itself.
        /// </summary>
        public string GetCachedCertificateStrings() {
            if (_certs == IntPtr.Zero)
            {
                LoadCertificates (IntPtr.Zero);
            }
            if (_certs == IntPtr.Zero)
                return null;

            Pkcs11CertificateList list = new Pkcs11CertificateList(_certs);
            StringBuilder sb = new StringBuilder();

            foreach (Pkcs11CertificateId cid in list.Items) {
                sb.Append(cid.Certificate.SerialNumber);
                sb.Append("=");
                sb.Append(GetCertificateIDString(cid.Ptr));
                sb.Append(",,,,");
                 
            }

            return sb.ToString();

        }
		/// <summary>
		/// Returns the certificates in list order, or null when no list could be held.
		/// </summary>
		public X509Certificate2[] GetCertificates(bool reload, nint tokenId) {
			if (_certs == IntPtr.Zero) {
				LoadCertificates (tokenId);
			}
			if (_certs != IntPtr.Zero) {
				
               
                Pkcs11CertificateList list = new Pkcs11CertificateList(_certs);
                
                List<X509Certificate2> l = new List<X509Certificate2> ();
                
                foreach (Pkcs11CertificateId cid in list.Items) {
                    l.Add(cid.Certificate);
                    
                }
                
				return l.ToArray();
			}
			return null;
		}

		public void LoadCertificates(nint tokenId) {
			LoadCertificates(false, tokenId);
		}

		/// <summary>
		/// The ASCII bytes are pinned so the native deserializer reads from a fixed address, and
		/// the handle is freed on both paths. Returns IntPtr.Zero on failure; on success the caller
		/// owns the id and must free it with pkcs11h_certificate_freeCertificateId.
		/// </summary>
		private nint GetCertificateIdFromString(string certStr)
		{
			byte[] certBytes = Encoding.ASCII.GetBytes (certStr);
			GCHandle gch = GCHandle.Alloc(certBytes, GCHandleType.Pinned);
			IntPtr certPtr = Marshal.UnsafeAddrOfPinnedArrayElement (certBytes, 0);
			IntPtr certId;
			if (Pkcs11.pkcs11h_certificate_deserializeCertificateId (out certId, certPtr) != Pkcs11.CKR_OK) {
                Console.WriteLine("pkcs11h_certificate_deserializeCertificateId failed");
				gch.Free();
				return IntPtr.Zero;
			}

			gch.Free();

			return certId;
		}

		/// <summary>
		/// First call with a null buffer only reports the needed size in size, and the second call
		/// fills a buffer of that size. Returns null if either call fails.
		/// </summary>
		private string GetCertificateIDString(nint certIdPtr)
		{
			int size = 0;

			if (Pkcs11.pkcs11h_certificate_serializeCertificateId (IntPtr.Zero, ref size, certIdPtr) != Pkcs11.CKR_OK) {
                Console.WriteLine("pkcs11h_certificate_serializeCertificateId failed - get size");
				return null;
			}

			IntPtr serializedCertPtr = Marshal.AllocCoTaskMem (size);
			if (Pkcs11.pkcs11h_certificate_serializeCertificateId (serializedCertPtr, ref size, certIdPtr) != Pkcs11.CKR_OK) {
                Console.WriteLine("pkcs11h_certificate_serializeCertificateId failed");
				return null;
			}

			String serializedCert = Marshal.PtrToStringAnsi (serializedCertPtr, size);
			Marshal.FreeCoTaskMem (serializedCertPtr);

			return serializedCert;
		}
		/// <summary>
		/// A zero tokenId enumerates certificates across all tokens; otherwise only the given token
		/// is searched. PROMPT_MASK_ALLOW_ALL lets the library call the token and PIN hooks during
		/// enumeration. Existing lists are freed before either call.
		/// </summary>
		public void LoadCertificates(bool reload, nint tokenId) {
			FreeCertificates ();
			if (tokenId != IntPtr.Zero) {
				if (Pkcs11.pkcs11h_certificate_enumTokenCertificateIds (
					tokenId,
					reload ? Pkcs11.PKCS11H_ENUM_METHOD_RELOAD : Pkcs11.PKCS11H_ENUM_METHOD_CACHE,
					IntPtr.Zero,
					Pkcs11.PKCS11H_PROMPT_MASK_ALLOW_ALL,
					out _issuers,
					out _certs
					) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception ("pkcs11h_certificate_enumCertificateIds failed");
				}
			}

			else if (Pkcs11.pkcs11h_certificate_enumCertificateIds (
					reload ? Pkcs11.PKCS11H_ENUM_METHOD_RELOAD : Pkcs11.PKCS11H_ENUM_METHOD_CACHE,
					IntPtr.Zero,
					Pkcs11.PKCS11H_PROMPT_MASK_ALLOW_ALL,
					out _issuers,
					out _certs) != Pkcs11.CKR_OK
				) {
				throw new Pkcs11Exception ("pkcs11h_certificate_enumCertificateIds failed");
			}
		}

		/// <summary>
		/// Needs a string from GetCertificateString or GetCachedCertificateStrings and a completed
		/// Init. The deserialized id is freed in finally, so it is released even when signing
		/// throws.
		/// </summary>
		public byte[] Sign (string certificateString, byte[] data) {
			nint certPtr = GetCertificateIdFromString (certificateString);
			if (certPtr == IntPtr.Zero) {
				throw new Pkcs11Exception("Invalid certificate string");
			}

			Pkcs11CertificateId cid = new Pkcs11CertificateId (certPtr);

			try {
				return Sign (data, cid, signMethod);
			} finally {
				Pkcs11.pkcs11h_certificate_freeCertificateId (certPtr);
			}
		}

		/// <summary>
		/// The cache is checked first. Otherwise the held list is used, loading all tokens'
		/// certificates if none is held. Throws when the list is empty or no serial number matches.
		/// </summary>
		public byte[] Sign (X509Certificate2 cert, byte[] data) {
            string retrivedCertString;
            if (cachedCertificateStrings.ContainsKey(cert.GetSerialNumberString()))
            {
                retrivedCertString = cachedCertificateStrings[cert.GetSerialNumberString()];
                return Sign(retrivedCertString, data);
            }

			if (_certs == IntPtr.Zero) {
				LoadCertificates (IntPtr.Zero);
			}
			if (_certs == IntPtr.Zero) {
				throw new Pkcs11Exception("Cannot sign with empty certificate list");
			}
			Pkcs11CertificateList list = new Pkcs11CertificateList(_certs);

			foreach (Pkcs11CertificateId cid in list.Items) {
				if (cid.Certificate.GetSerialNumberString() == cert.GetSerialNumberString ())
                {
					return Sign (data, cid, signMethod);
				}
			}
			throw new Pkcs11Exception("Cannot find any signing certificate");
		}
		/// <summary>
		/// PIN_CACHE_INFINITE asks the library to keep the entered PIN cached without a time limit,
		/// so later operations need not prompt again. Every failure path frees the native
		/// certificate before throwing, and CKR_CANCEL becomes a user-cancel message.
		/// </summary>
		private static byte[] Sign(byte[] data, Pkcs11CertificateId id, uint signMethod)
		{
			IntPtr pkcs11Cert;
			if (Pkcs11.pkcs11h_certificate_create (
				id.Ptr,
				IntPtr.Zero,
				Pkcs11.PKCS11H_PROMPT_MASK_ALLOW_ALL,
				Pkcs11.PKCS11H_PIN_CACHE_INFINITE,
				out pkcs11Cert
				) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception("pkcs11h_certificate_create failed");
			}

			int sigMax = 0;
			uint rv;

			// Pass one writes nothing and only sets sigMax to the required size, for example 256
			// bytes for a 2048-bit RSA key.
			if ((rv = Pkcs11.pkcs11h_certificate_signAny (
				pkcs11Cert,
				signMethod,
				data,
				data.Length,
				IntPtr.Zero,
				ref sigMax
				)) != Pkcs11.CKR_OK) {
				Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert);
				if (rv == Pkcs11.CKR_CANCEL) {
					throw new Pkcs11Exception("Cancelled by the user");
				} else {
					throw new Pkcs11Exception("Failed to get signature blob size. Error code=" + rv);
				}
			}

			IntPtr sigPtr = Marshal.AllocCoTaskMem(sigMax);

			if ((rv = Pkcs11.pkcs11h_certificate_signAny (
				pkcs11Cert,
				signMethod,
				data,
				data.Length,
				sigPtr,
				ref sigMax
				)) != Pkcs11.CKR_OK) {
				Marshal.FreeCoTaskMem(sigPtr);
				Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert);
				if (rv == Pkcs11.CKR_CANCEL) {
					throw new Pkcs11Exception("Cancelled by the user");
				} else {
					throw new Pkcs11Exception("Failed to sign the data. Error code=" + rv);
				}
			}


			// After the second call, sigMax holds the actual signature length, so only those bytes
			// are copied.
			byte[] sigBlob = new byte[sigMax];
			Marshal.Copy(sigPtr, sigBlob, 0, sigMax);
			Marshal.FreeCoTaskMem(sigPtr);

			// A failure to free throws, and the signature already produced is discarded.
			if (Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception("pkcs11h_certificate_freeCertificate failed");
			}

			return sigBlob;
		}
		/// <summary>
		/// Decryption counterpart of Sign(string, byte[]): the same deserialize, use and
		/// free-in-finally sequence, using decryMethod.
		/// </summary>
		public byte[] Decry (string certificateString, byte[] data) {
			nint certPtr = GetCertificateIdFromString (certificateString);
			if (certPtr == IntPtr.Zero) {
				throw new Pkcs11Exception("Invalid certificate string");
			}
		
			Pkcs11CertificateId cid = new Pkcs11CertificateId (certPtr);

			try {
				return Decry (data, cid, decryMethod);
			} finally {
				Pkcs11.pkcs11h_certificate_freeCertificateId (certPtr);
			}
		}
		/// <summary>
		/// Uses the same cache-then-list lookup by serial number as Sign(X509Certificate2, byte[]).
		/// </summary>
		public byte[] Decry (X509Certificate2 cert, byte[] data) {
            string retrivedCertString;
            if (cachedCertificateStrings.ContainsKey(cert.GetSerialNumberString()))
            {
                retrivedCertString = cachedCertificateStrings[cert.GetSerialNumberString()];
                return Decry(retrivedCertString, data);
            }

			if (_certs == IntPtr.Zero) {
				LoadCertificates (IntPtr.Zero);
			}

			if (_certs == IntPtr.Zero) {
				throw new Pkcs11Exception("Cannot sign with empty certificate list");
			}

			Pkcs11CertificateList list = new Pkcs11CertificateList(_certs);

			foreach (Pkcs11CertificateId cid in list.Items) {
				if (cid.Certificate.GetSerialNumberString() == cert.GetSerialNumberString ()) {
					return Decry (data, cid, decryMethod);
				}
			}
			throw new Pkcs11Exception("Cannot find any signing certificate");
		}
		/// <summary>
		/// Uses the same create, size query, fill and free sequence as the signing worker. plainMax
		/// from the first pass is an upper bound; the second pass sets the real length, so a
		/// 256-byte RSA ciphertext may yield a 32-byte result.
		/// </summary>
		private static byte[] Decry(byte[] data, Pkcs11CertificateId id, uint decryMethod) {
			nint pkcs11Cert;
			if (Pkcs11.pkcs11h_certificate_create (
				id.Ptr,
				IntPtr.Zero,
				Pkcs11.PKCS11H_PROMPT_MASK_ALLOW_ALL,
				Pkcs11.PKCS11H_PIN_CACHE_INFINITE,
				out pkcs11Cert
				) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception("pkcs11h_certificate_create failed");
			}

			int plainMax = 0;
			uint rv;

			if ((rv = Pkcs11.pkcs11h_certificate_decryptAny (
				pkcs11Cert,
				decryMethod,
				data,
				data.Length,
				IntPtr.Zero,
				ref plainMax
				)) != Pkcs11.CKR_OK) {
				Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert);
				if (rv == Pkcs11.CKR_CANCEL) {
					throw new Pkcs11Exception("Cancelled by the user");
				} else {
					throw new Pkcs11Exception("Failed to get signature blob size. Error code=" + rv);
				}
			}

			IntPtr plainPtr = Marshal.AllocCoTaskMem(plainMax);

			if ((rv = Pkcs11.pkcs11h_certificate_decryptAny (
				pkcs11Cert,
				decryMethod,
				data,
				data.Length,
				plainPtr,
				ref plainMax
				)) != Pkcs11.CKR_OK) {
				Marshal.FreeCoTaskMem(plainPtr);
				Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert);
				if (rv == Pkcs11.CKR_CANCEL) {
					throw new Pkcs11Exception("Cancelled by the user");
				} else {
					throw new Pkcs11Exception("Failed to sign the data. Error code=" + rv);
				}
			}


			byte[] encryBlob = new byte[plainMax];
			Marshal.Copy(plainPtr, encryBlob, 0, plainMax);
			Marshal.FreeCoTaskMem(plainPtr);

			if (Pkcs11.pkcs11h_certificate_freeCertificate (pkcs11Cert) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception("pkcs11h_certificate_freeCertificate failed");
			}

			return encryBlob;
		}

		/// <summary>
        /// Initialize library
        /// </summary>
        /// <param name="providerName"></param>
        /// <param name="providerLocation"></param>
		public void Init(string providerName, string providerLocation) {
			// Once initialized, further calls do nothing. If any step throws, initialized stays
			// false, so a later call starts again from pkcs11h_initialize.
			if (!initialized) {
				uint rv;

				if ((rv = Pkcs11.pkcs11h_initialize()) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception("Error initializing Pkcs11 Library. Err=" + rv);
				}

				_logcallback = new Pkcs11.pkcs11h_hook_log_t(InternalLogCallback);

				// A failed log hook is only written to the console, while failures of the other
				// three hooks abort Init.
				if (Pkcs11.pkcs11h_setLogHook(_logcallback, IntPtr.Zero) != Pkcs11.CKR_OK) {
					Console.WriteLine("Error Setting Log Hook");
				}
				// Applies any level stored through LogLevel before Init.
				Pkcs11.pkcs11h_setLogLevel(_logLevel);

                _tokencallback = new Pkcs11.pkcs11h_hook_token_prompt_t(InternalTokenRequestCallback);
				if (Pkcs11.pkcs11h_setTokenPromptHook(_tokencallback, IntPtr.Zero) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception("Error Setting Token Prompt Hook");
				}

                _pincallback = new Pkcs11.pkcs11h_hook_pin_prompt_t(InternalPinRequestCallback);
				if (Pkcs11.pkcs11h_setPINPromptHook(_pincallback, IntPtr.Zero) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception("Error Setting Pin Prompt Hook");
				}

                _slotevent = new Pkcs11.pkcs11h_hook_slotevent_t(InternalSlotEventCallback);
				if (Pkcs11.pkcs11h_setSlotEventHook(_slotevent, IntPtr.Zero) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception("Error Setting Slot Event Hook");
				}

				// The flags passed are FALSE, PRIVATEMODE_MASK_AUTO, SLOTEVENT_METHOD_AUTO, a poll
				// interval of 0, and FALSE. The automatic slot-event method is what lets the
				// slot-event hook fire.
				if ((rv = Pkcs11.pkcs11h_addProvider (
					providerName,
					providerLocation,
					Pkcs11.FALSE,
					Pkcs11.PKCS11H_PRIVATEMODE_MASK_AUTO,
					Pkcs11.PKCS11H_SLOTEVENT_METHOD_AUTO,
					0,
					Pkcs11.FALSE
				)) != Pkcs11.CKR_OK) {
					throw new Pkcs11Exception("Error Loading Provider. Err=" + rv);
				}
				// Set last, so a partially failed Init leaves the instance uninitialized.
				initialized = true;
			}
		}
		/// <summary>
		/// With a null pin, the user is prompted once with retry 0 through the PinRequest handler
		/// or the default dialog. A prompt that is not processed throws. A non-null pin, even an
		/// empty one, is passed straight to login. The PIN actually used is returned so the caller
		/// can reuse it.
		/// </summary>
		public string Login(Pkcs11TokenInfo token, bool readOnly, string pin) {
			if (pin == null) {
				int retry = 0;
				bool handlerProcessed = false;
				if (pinRequestHandler != null) {
					pinRequestHandler (this, token, retry, ref handlerProcessed, out pin);
				} else {
					DefaultPinRequest (token, retry, ref handlerProcessed, out pin);
				}
				if (!handlerProcessed) {
					throw new Pkcs11Exception("No pin input");
				}
			}
			if (Pkcs11.pkcs11h_token_login (
				token.TokenId,
				readOnly ? Pkcs11.TRUE : Pkcs11.FALSE,
				pin) != Pkcs11.CKR_OK)
			{
				throw new Pkcs11Exception("Token login failed");
			}

			return pin;
		}
		/// <summary>
		/// Throws on any non-OK result.
		/// </summary>
		public void Logout(Pkcs11TokenInfo token) {
			if (Pkcs11.pkcs11h_token_logout (token.TokenId) != Pkcs11.CKR_OK) {
				throw new Pkcs11Exception("Token logout failed");
			}
		}
		/// <summary>
		/// On failure this throws and initialized stays true, so a later call tries to terminate
		/// again.
		/// </summary>
		public void Terminate() {
			if (initialized) {
				if (Pkcs11.pkcs11h_terminate() != Pkcs11.CKR_OK) 
				{
					throw new Pkcs11Exception("pkcs11h_terminate failed");
				}
				initialized = false;
			}
		}

		/// <summary>
		/// Set on the first Dispose call so the cleanup body runs at most once, whether reached
		/// from Dispose or the finalizer.
		/// </summary>
		private bool freeing = false;

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposing flag is not inspected, so both paths do the same native cleanup.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (!freeing) {
				freeing = true;
				// Must run before Terminate, because FreeCertificates acts only while initialized;
				// after Terminate the lists would stay allocated.
				FreeCertificates();
				Terminate ();
			}
		}

		~Pkcs11Wrapper() {
			Dispose(false);
		}
		/// <summary>
		/// Frees both lists and zeroes the fields, making repeated calls harmless. It does nothing
		/// once the library is uninitialized.
		/// </summary>
		private void FreeCertificates() {
			if (initialized) {
				if (_certs != IntPtr.Zero) {
					Pkcs11.pkcs11h_certificate_freeCertificateIdList (_certs);
					_certs = IntPtr.Zero;
				}
				if (_issuers != IntPtr.Zero) {
					Pkcs11.pkcs11h_certificate_freeCertificateIdList (_issuers);
					_issuers = IntPtr.Zero;
				}
			}
		}

		#endregion
	}
}
