using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security;
using System.Security.Permissions;
using System.Text;

namespace Mo.Gov.LanviZo.Pkcs11
{
	/// <summary>
	/// Summary description for PKCS11.
	/// </summary>
	public class Pkcs11
	{
		/// <summary>
		/// Return code for success.
		/// </summary>
		public const int CKR_OK = 0;
		/// <summary>
		/// Return code for a cancelled operation.
		/// </summary>
		public const int CKR_CANCEL = 1;

		/// <summary>
		/// PKCS11H_BOOL true.
		/// </summary>
		public const int TRUE = 1;
		/// <summary>
		/// PKCS11H_BOOL false.
		/// </summary>
		public const int FALSE = 0;

		/// <summary>
		/// Automatic private mode mask.
		/// </summary>
		public const int PKCS11H_PRIVATEMODE_MASK_AUTO = 0;
		/// <summary>
		/// Automatic slot event method.
		/// </summary>
		public const int PKCS11H_SLOTEVENT_METHOD_AUTO = 0;

		/// <summary>
		/// Enumerate using the cache.
		/// </summary>
		public const uint PKCS11H_ENUM_METHOD_CACHE = 0u;
		/// <summary>
		/// Enumerate only tokens already in the cache.
		/// </summary>
		public const uint PKCS11H_ENUM_METHOD_CACHE_EXIST = 1u;
		/// <summary>
		/// Always re-enumerate.
		/// </summary>
		public const uint PKCS11H_ENUM_METHOD_RELOAD = 2u;

		/// <summary>
		/// Allow the PIN prompt.
		/// </summary>
		public const int PKCS11H_PROMPT_MASK_ALLOW_PIN_PROMPT = 1;
		/// <summary>
		/// Allow the token prompt.
		/// </summary>
		public const int PKCS11H_PROMPT_MASK_ALLOW_TOKEN_PROMPT = 2;
		/// <summary>
		/// Allow all prompts.
		/// </summary>
		public const int PKCS11H_PROMPT_MASK_ALLOW_ALL = 3;

		/// <summary>
		/// Keep the PIN cached forever.
		/// </summary>
		public const int PKCS11H_PIN_CACHE_INFINITE = -1;

		/// <summary>
		/// Raw RSA PKCS#1 mechanism.
		/// </summary>
		public const uint CKM_RSA_PKCS = 1u;
		/// <summary>
		/// MD2 with RSA mechanism.
		/// </summary>
		public const uint CKM_MD2_RSA_PKCS = 4u;
		/// <summary>
		/// MD5 with RSA mechanism.
		/// </summary>
		public const uint CKM_MD5_RSA_PKCS = 5u;
		/// <summary>
		/// SHA-1 with RSA mechanism.
		/// </summary>
		public const uint CKM_SHA1_RSA_PKCS = 6u;

		/// <summary>
		/// Log level: debug 2.
		/// </summary>
		public const uint PKCS11H_LOG_DEBUG2 = 5u;
		/// <summary>
		/// Log level: debug 1.
		/// </summary>
		public const uint PKCS11H_LOG_DEBUG1 = 4u;
		/// <summary>
		/// Log level: info.
		/// </summary>
		public const uint PKCS11H_LOG_INFO = 3u;
		/// <summary>
		/// Log level: warning.
		/// </summary>
		public const uint PKCS11H_LOG_WARN = 2u;
		/// <summary>
		/// Log level: error.
		/// </summary>
		public const uint PKCS11H_LOG_ERROR = 1u;
		/// <summary>
		/// Log level: quiet.
		/// </summary>
		public const uint PKCS11H_LOG_QUIET = 0u;

		/// <summary>
		/// Hook prototype called for log messages.
		/// </summary>
		/// <param name="global_data">Global data.</param>
		/// <param name="flags">Log message flags as defined in the PKCS#11 Helper Library.</param>
		/// <param name="message">Log message.</param>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void pkcs11h_hook_log_t(
		  [In] IntPtr global_data,
		  [In] uint flags,
		  [In] [MarshalAs(UnmanagedType.LPStr)] string message);

		/// <summary>
		/// Hook prototype called when token needs a pin
		/// </summary>
		/// <param name="global_data">Global Data.</param>
		/// <param name="user_data">User Data.</param>
		/// <param name="token">Token.</param>
		/// <param name="retry">Retry.</param>
		/// <param name="pin">The PIN.</param>
		/// <param name="pin_max">PIN max.</param>
		/// <returns></returns>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int pkcs11h_hook_pin_prompt_t(
		  IntPtr global_data,
		  IntPtr user_data,
		  ref pkcs11h_token_id_s token,
		  uint retry,
		  IntPtr pin,
		  int pin_max);

		/// <summary>
		/// Hook prototype called when slot event is triggered
		/// </summary>
		/// <remarks>The slot event method is configurable for this library and there are two types
		/// The polling of the slots or the actual call back if one is supported otherwise this 
		/// call back is useless (as defined by configuration file)</remarks>
		/// <param name="global_data">Global Data.</param>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate void pkcs11h_hook_slotevent_t(
		  IntPtr global_data);

		/// <summary>
		/// Hook prototype when token needs to be asked.
		/// </summary>
		/// <param name="global_data">Global Data.</param>
		/// <param name="user_data">User Data.</param>
		/// <param name="token">Token.</param>
		/// <param name="retry">Retry.</param>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		public delegate int pkcs11h_hook_token_prompt_t(
		  IntPtr global_data,
		  IntPtr user_data,
		  ref pkcs11h_token_id_s token,
		  uint retry);

		/// <summary>
		/// The path the library.
		/// </summary>
		private const string PkcsLib = "libpkcs11-helper-1.dll";

		/// <summary>
		/// Initializes the PKCS#11 Helper Library
		/// </summary>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_initialize();

		/// <summary>
		/// Cleans up the pkcs11 library (garbage collection).
		/// </summary>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_terminate();

		/// <summary>
		/// Sets the token prompt hook. This function is defined as below
		/// typedef
		/// int
		/// (__cdecl *_pkcs11h_hook_token_prompt_t)(
		///	  void * const global_data,
		///	  void * const user_data,
		///	  const pkcs11h_token_id_t token,
		///	  const unsigned retry
		///  );
		/// </summary>
		/// <remarks> 
		/// This hook is called by the PKCS#11 helper library when your
		/// application needs to ask the user for the token. This is provided
		/// so that you can give your user the chance to insert the token before
		/// accessing it (e.g. If there's no token in the slot when you call
		/// <see cref="pkcs11h_certificate_create"/>
		/// then application will not fail but will call this hook to ask for the 
		/// token (if you insert a token you break out of the hook with a 0 return 
		/// value to indicate to the library that you wish to continue).
		/// </remarks>
		/// <param name="hook">The hook to set.</param>
		/// <param name="globalData">Application private global data. This is passed 
		/// back and forth, across all interfaces but not actually used by <see cref="pkcs11h-core"/>.
		/// </param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_setTokenPromptHook(
		  [In] pkcs11h_hook_token_prompt_t hook,
		  [In] IntPtr globalData);

		/// <summary>
		/// Sets the PIN prompt hook. Signature is defined as
		/// typedef
		/// int
		/// (__cdecl *_pkcs11h_hook_pin_prompt_t)(
		///	  void * const global_data,
		///	  void * const user_data,
		///	  const pkcs11h_token_id_t token,
		///	  const unsigned retry,
		///	  char * const pin,
		///	  const size_t pin_max
		///  );
		/// </summary>
		/// <remarks>On a login failure (incorrect PIN) the PKCS#11 helper library calls 
		/// this hook to ask the user for the PIN.
		/// </remarks>
		/// <param name="hook">The hook to set.</param>
		/// <param name="globalData">Application private global data. This is passed 
		/// back and forth, across all interfaces but not actually used by <see cref="pkcs11h-core"/>.
		/// </param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_setPINPromptHook(
		  [In] pkcs11h_hook_pin_prompt_t hook,
		  [In] IntPtr globalData);

		/// <summary>
		/// Sets the log hook. Signature is 
		/// typedef
		/// void
		/// (__cdecl *_pkcs11h_log_t)(
		///	  void * const global_data,
		///	  const unsigned flags,
		///	  const char *format,
		///	  va_list args
		///	);
		///  </summary>
		/// <remarks> This hook is called by the PKCS#11 helper library to emit log message. 
		/// You can configure the level of messages this function will receive by using 
		/// <see cref="pkcs11h_setLogLevel"/>
		/// </remarks>
		/// <param name="hook">The hook to set.</param>
		/// <param name="globalData">Application private global data. This is passed 
		/// back and forth, across all interfaces but not actually used by <see cref="pkcs11h-core"/>.
		/// </param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_setLogHook(
		  [In] pkcs11h_hook_log_t hook,
		  IntPtr globalData);

		/// <summary>
		/// Sets the slot event hook. Signature is defined as follows
		/// typedef
		/// void
		/// (__cdecl *_pkcs11h_hook_slotevent_t)(
		///	  void * const global_data
		///	);
		/// </summary>
		/// <remarks> This hook is called by the PKCS#11 helper library when slot event occurs, 
		/// using the mechanism specified.
		/// </remarks>
		/// <param name="hook">The hook to set.</param>
		/// <param name="globalData">Application private global data. This is passed 
		/// back and forth, across all interfaces but not actually used by <see cref="pkcs11h-core"/>.
		/// </param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_setSlotEventHook(
		  [In] pkcs11h_hook_slotevent_t hook,
		  [In] IntPtr global_data);

		/// <summary>
		/// Adds a provider to the PKCS#11 helper library.
		/// </summary>
		/// <remarks> Providers are PKCS#11 modules that your application will inter-operate 
		/// with, such as reader drivers, card drivers, middleware, etc.
		/// providerLocation azcards.dll 
		/// pkcs11h_addProvider(
		///     "Provider_Name",
		///     "azcards.dll",
		///     1,
		///     PKCS11H_PRIVATEMODE_MASK_AUTO,
		///     PKCS11H_SLOTEVENT_METHOD_AUTO,
		///     0,
		///     0
		///  );
		/// </remarks>
		/// <param name="reference">A reference of this driver. This reference can be any UTF-8 string, 
		/// that allows a person or an application to identify this provider.</param>
		/// <param name="provider_location">The location of the provider DLL.</param>
		/// <param name="allow_protected_auth">Set to non-zero to allow keypad operations
		/// (only needed for smart cards with keypad entries).</param>
		/// <param name="mask_private_mode">The private mode mask to use when this provider 
		/// is queried for certificates. <see cref="pkcs11h-certificate.h"/> for more information.</param>
		/// <param name="slot_event_method">The slot event method to use (use PKCS11H_SLOTEVENT_METHOD_AUTO).</param>
		/// <param name="slot_poll_interval">The slot poll interval in seconds. This is only used if the
		/// slot_event_method is PKCS11H_SLOTEVENT_METHOD_POLL, otherwise it is ignored 
		/// but must still be passed.</param>
		/// <param name="cert_is_private">If the certificate is private.</param>
		/// <returns></returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_addProvider(
		  [In] [MarshalAs(UnmanagedType.LPStr)] string reference,
		  [In] [MarshalAs(UnmanagedType.LPStr)] string provider_location,
		  int allow_protected_auth,
		  uint mask_private_mode,
		  uint slot_event_method,
		  uint slot_poll_interval,
		  int cert_is_private);

		/// <summary>
		/// Enumerates the certificates in a token.
		/// </summary>
		/// <param name="token_id">The token.</param>
		/// <param name="method">The enumeration method.</param>
		/// <param name="user_data">The user data.
		///
		/// This is passed to
		/// several functions related to PIN. Please see <see cref="pkcs11h-certificate.h">
		/// pkcs11h-certificate.h
		/// </see> for more info.
		/// </param>
		/// <param name="mask_prompt">The mask prompt.
		/// 
		/// Pass a mask of
		/// operations the pkcs11h are allowed to do in case they are needed to complete the opertion.
		/// Details are defined <see cref="pkcs11h-certificate.h">in pkcs11h-certificate.h</see>.
		/// </param>
		/// <param name="p_cert_id_issuers_list">A linked list of issuers.
		///</param>
		/// <param name="p_cert_id_end_list">A linked list of end certificates. An end certificate
		/// is one that does not have another certificate in front of it, but may be a chain to the end certificate.
		/// </param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_enumTokenCertificateIds(
		  IntPtr token_id,
		  uint method,
		  IntPtr user_data,
		  uint mask_prompt,
		  out IntPtr p_cert_id_issuers_list,
		  out IntPtr p_cert_id_end_list);

		/// <summary>
		/// Enumerates the tokens and then the tokens again to enumerate all of the 
		/// certificates in each token.
		/// </summary>
		/// <remarks>In this example, you pass PKCS11H_ENUM_METHOD_CACHE_EXIST for any finite method 
		/// so that only enumerate smart cards which are already enumerated again. You get a list of  
		/// all certificates that were enumerated on all tokens.
		/// </remarks>
		/// <seealso cref="pkcs11h_certificate_enumTokenCertificateIds"/>
		/// <param name="method">The enumeration method to use. 
		/// The possible values are
		///
		/// 
		/// 
		/// Always enumerate all tokens for certificates (default method). 
		/// 
		/// 
		/// This is the same as PKCS11H_ENUM_METHOD_CACHE except that if the token
		/// was enumerated before, it will not be re-enumerated again. 
		/// 
		/// 
		/// Always re-enumerate all tokens. This will call your enumeration hooks (if
		/// you set one). 
		/// 
		/// </param>
		/// <param name="user_data">The user data. 
		/// 
		/// This is passed to
		/// your enumeration and PIN hooks. Please see <see cref="pkcs11h-certificate.h">
		/// pkcs11h-certificate.h
		/// </see> for more info.
		/// </param>
		/// <param name="mask_prompt">The mask prompt.
		/// </param>
		/// <param name="p_cert_id_issuers_list">List of issuers.</param>
		/// <param name="p_cert_id_end_list">List of end certificates. An end certificate
		/// is a single certificate and possibly the chain leading to the end certificate.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_enumCertificateIds(
		  uint method,
		  IntPtr user_data,
		  uint mask_prompt,
		  out IntPtr p_cert_id_issuers_list,
		  out IntPtr p_cert_id_end_list);

		/// <summary>
		/// Frees all resources that is customer after enumerating certificates.
		/// </summary>
		/// <param name="list">The list to free.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_freeCertificateIdList(
		  IntPtr list);

		/// <summary>
		/// Create a certificate object based on you knowledge of the certificate,
		/// you carry a serialize version of the certificate in a database and create
		/// an equivalent structure for API purposes.
		/// </summary>
		/// <remarks> This function always succeeds. If the actual certificate for the
		/// token fails to find, it will be pkcs11h's responsibility to call the hooks.
		/// This is good for scenario where you wish to be flexible. First create a 
		/// C# object for certificate serializable and later fill it with the content. 
		/// This allows your application to completely ignore PKCS#11 hooks and 
		/// complications while letting pkcs library to take care of this. Later, when 
		/// you are ready to use the certificate object, call pkcs library back to fill
		/// it up. The same certificate ID is guaranteed to be created across enumerations.
		/// </remarks>
		/// <param name="certificate_id">Certificate ID.</param>
		/// <param name="user_data">User Data. Passed to other calls.</param>
		/// <param name="mask_prompt">Mask Prompt.</param>
		/// <param name="pin_cache_period">PIN Cache period. The number of seconds to 
		/// maintain PIN cache. -1 if infinite.</param>
		/// <param name="p_certificate">The certificate pointer.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_create(
		  [In] IntPtr certificate_id,
		  [In] IntPtr user_data,
		  [In] uint mask_prompt,
		  [In] int pin_cache_period,
		  out IntPtr p_certificate);

		/// <summary>
		/// Free the certificate object.
		/// </summary>
		/// <param name="certificate">The certificate to free.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_freeCertificate(
		  [In] IntPtr certificate);

		/// <summary>
		/// Sign using a token from PKCS#11 a block of bytes. Use the key associate 
		/// with a certificate to sign the block different mechanism can be used 
		/// to perform the signing the certificate allows the libray to deduce
		/// the best mechanism for us.
		/// </summary>
		/// <param name="certificate">A pointer to the certificate.</param>
		/// <param name="mech_type">Requested mechanism to use (PKCS#11 CKM_XXX codes). Pass 0 for auto-indentify.</param>
		/// <param name="source">Source data block.</param>
		/// <param name="sourceSize">The size of the souce array</param>
		/// <param name="target">Target data block. Pass empty if you just need to know size.</param>
		/// <param name="p_target_size">Target size.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_signAny(
		  [In] IntPtr certificate,
		  [In] uint mech_type,
		  [In] [MarshalAs(UnmanagedType.LPArray)] byte[] source,
		  [In] int sourceSize,
		  [Out] IntPtr target,
		  [In] [Out] ref int p_target_size);

		/// <summary>
		/// Use the key associated with a certificate to decrypt the block. 
		/// Different mechanism can be used to decrypt the block you can let 
		/// the library deduce the best automatically.
		/// </summary>
		/// <param name="certificate">A pointer the certificate</param>
		/// <param name="mech_type">Requested mechanism to use (PKCS#11 CKM_XXX codes). Pass 0 for auto-indentify.</param>
		/// <param name="source">Source data block.</param>
		/// <param name="sourceSize">The size of the Source data block</param>
		/// <param name="target">Target data block.</param>
		/// <param name="p_target_size">Target size.</param>
		/// <returns>Returns zero on sucess.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_decryptAny(
		  [In] IntPtr certificate,
		  [In] uint mech_type,
		  [In] [MarshalAs(UnmanagedType.LPArray)] byte[] source,
		  [In] int sourceSize,
		  [Out] IntPtr target,
		  [In] [Out] ref int p_target_size);

		/// <summary>
		/// Set the log level for the messages.
		/// </summary>
		/// <remarks> Set the log level for the messages. Please call this before initializing the 
		/// library so that you can see all of the warnings and error messages.
		/// </remarks>
		/// <param name="flags">* One or more of the flags listed in the pkcs11l_core items.</param>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern void pkcs11h_setLogLevel(
		  uint flags);

		/// <summary>
		/// Enumerate all the tokens in all the providers. 
		/// </summary>
		/// <param name="method">Enumeration method.</param>
		/// <param name="p_token_id_list">List of tokens.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_token_enumTokenIds(
		  [In] uint method,
		  out IntPtr p_token_id_list);

		/// <summary>
		/// Free the list of tokens.
		/// </summary>
		/// <param name="list">The list of tokens.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_token_freeTokenIdList(
		  IntPtr list);

		/// <summary>
		/// Serialize the certificate into memory.
		/// </summary>
		/// <param name="sz">Where the string is written.</param>
		/// <param name="size">Size of buffer.</param>
		/// <param name="certificate_id">Id of certificate.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_serializeCertificateId(
		  [Out] IntPtr sz,
		  [In] [Out] ref int size,
		  [In] IntPtr certificate_id);

		/// <summary>
		/// Deserializes the certificate ID.
		/// </summary>
		/// <param name="p_certificate_id">Certificate id.</param>
		/// <param name="sz">Buffer where string is found.</param>
		/// <returns>Returns zero on sucess.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_deserializeCertificateId(
		  out IntPtr p_certificate_id,
		  [In] IntPtr sz);

		/// <summary>
		/// Frees the certificate id memory.
		/// </summary>
		/// <param name="certificate_id">Id to free.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_certificate_freeCertificateId(
		  [In] IntPtr certificate_id);

		/// <summary>
		/// Logs in to a token to allow one to access token's private material.
		/// </summary>
		/// <param name="tokenId">Token id.</param>
		/// <param name="readOnly">Flag to specify whether the user accesses read-only or not.</param>
		/// <param name="pin">The user pin.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_token_login(
		  [In] IntPtr tokenId,
		  [In] int readOnly,
		  [In] [MarshalAs(UnmanagedType.LPStr)] string pin);

		/// <summary>
		/// Logs out of a token. 
		/// </summary>
		/// <remarks>Only call this function if the token is no longer needed. If you
		/// no PKCS#11 calls will succeed.</remarks>
		/// <param name="tokenId">Token id.</param>
		/// <returns>Returns zero on success.</returns>
		[DllImport(PkcsLib, CharSet = CharSet.Ansi)]
		public static extern uint pkcs11h_token_logout(
		  [In] IntPtr tokenId);

		/// <summary>
		/// Copies the PIN to an IntPtr
		/// </summary>
		public static void CopyPin(string pin, IntPtr pinBuf, int maxBufSize)
		{
			// ASCIIEncoding turns every character outside 0–127 into '?', so a PIN containing such
			// characters reaches the token changed.
			ASCIIEncoding ascii = new ASCIIEncoding();

			// The terminating NUL is appended before encoding because the native side reads the
			// PIN as a C string. Concatenating a null pin in C# gives just "\0", an empty C
			// string.
			byte[] pinBytes = ascii.GetBytes(pin + '\0');
			// The copy is capped at maxBufSize so it never writes past the native buffer. For
			// example, with a 4-character PIN (5 bytes with NUL) and a 4-byte buffer, only the 4
			// PIN bytes are written and the NUL is dropped. A buffer size of 0 copies nothing.
			Marshal.Copy(pinBytes, 0, pinBuf, Math.Min(maxBufSize, pinBytes.Length));
		}
	}
}
