using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace Mo.Gov.LanviZo.Pkcs11
{
	/// <summary>
	/// A simple structure representing the basic information available for a
	/// PKCS#11 token.
	/// </summary>
	public class Pkcs11TokenInfo
	{
		/// <summary>
		/// The ID of the token.
		/// </summary>
		private IntPtr tokenId;

		/// <summary>
		/// The "display" string of the token. The display string is generated 
		/// by a template string in the configuration (PKCS11H_DEFAULT_TOKEN_TEMPLATE).
		/// Please see pkcs11h-config.h for more information.
		/// </summary>
		private string display;
		/// <summary>
		/// The manufacturer of the token.
		/// </summary>
		private string manufacturerId;
		/// <summary>
		/// The logical model of the token as defined by the manufacturer
		/// </summary>
		private string model;
		/// <summary>
		/// The token's serial number
		/// </summary>
		private string serialNumber;
		/// <summary>
		/// The printed label on the token.
		/// </summary>
		private string label;

		/// <summary>
		/// Gets the token id
		/// </summary>
		/// <value>The token id</value>
		public IntPtr TokenId
		{
			get { return tokenId; }
		}

		/// <summary>
		///  Gets the "display" string of the token. 
		/// </summary>
		/// <remarks>The display string is generated 
		/// by a template string in the configuration (PKCS11H_DEFAULT_TOKEN_TEMPLATE).
		/// Please see pkcs11h-config.h for more information.</remarks>
		public string Display
		{
			get { return display; }
		}

		/// <summary>
		/// Gets the Manufacturer Id
		/// </summary>
		/// <value>The manufacturer of the token.</value>
		public string ManufacturerId
		{
			get { return manufacturerId; }
		}

		/// <summary>
		/// Gets the model
		/// </summary>
		/// <value>The logical model of the token as defined by the manufacturer</value>
		public string Model
		{
			get { return model; }
		}

		/// <summary>
		/// Gets the serial number.
		/// </summary>
		/// <value>The token's serial number</value>
		public string SerialNumber
		{
			get { return serialNumber; }
		}

		/// <summary>
		/// Gets the label.
		/// </summary>
		/// <value>The label on the token.</value>
		public string Label
		{
			get { return label; }
		}

		/// <summary>
		/// The constructor of this structure takes a pkcs11h_token_id_s
		/// structure as an argument, which will retrieve all of the fields in
		/// this structure.
		/// </summary>
		/// <param name="token">The structure containign the token info</param>
		/// <param name="_tokenId">The pointer to the token</param>
		public Pkcs11TokenInfo(pkcs11h_token_id_s token, IntPtr _tokenId)
		{
			this.display = token.display;
			this.manufacturerId = token.manufacturerID;
			this.model = token.model;
			this.serialNumber = token.serialNumber;
			this.label = token.label;

			this.tokenId = _tokenId;
		}
	}


	/// <summary>
	/// A linked lists of tokens
	/// </summary>
	public class Pkcs11TokenList
	{
		/// <summary>
		/// Our list of tokens
		/// </summary>
		private List<Pkcs11TokenInfo> list;

		/// <summary>
		/// Constructor for the token list object
		/// </summary>
		/// <param name="tokenListPtr">A pointer to the list of tokens</param>
		public Pkcs11TokenList(IntPtr tokenListPtr)
		{
			// A zero pointer is rejected before any marshalling, so the loop below can always read
			// at least one node. An empty native list therefore raises this exception rather than
			// producing an empty Items list.
			if (tokenListPtr == IntPtr.Zero)
			{
				throw new NullReferenceException("Token List is null");
			}

			list = new List<Pkcs11TokenInfo>();

			pkcs11h_token_id_list_s tokenIdListStruct =
			  (pkcs11h_token_id_list_s)Marshal.PtrToStructure(tokenListPtr,
																	 typeof(
																	   pkcs11h_token_id_list_s));

			// Walks the native singly linked list node by node. Each node is copied into a managed
			// struct, and its next pointer decides whether to continue.
			while (true)
			{
				// The token struct is copied out of native memory here. Its string fields become
				// managed copies at this point.
				pkcs11h_token_id_s tokenID =
				  (pkcs11h_token_id_s)Marshal.PtrToStructure(tokenIdListStruct.token_id,
																	typeof(pkcs11h_token_id_s));

				// The raw token_id pointer is kept next to the copied data, so it still refers to
				// native memory owned by the list. It is only meaningful while that list has not
				// been freed.
				list.Add(new Pkcs11TokenInfo(tokenID, tokenIdListStruct.token_id));

				// A zero next pointer marks the last node. The current node has already been
				// added, so a one-node list yields Count == 1.
				if (tokenIdListStruct.next == IntPtr.Zero)
				{
					break;
				}

				// This overwrites the local struct with the next node. Earlier nodes are kept only
				// through the Pkcs11TokenInfo objects already added.
				tokenIdListStruct =
				  (pkcs11h_token_id_list_s)Marshal.PtrToStructure(tokenIdListStruct.next,
																		 typeof(
																		   pkcs11h_token_id_list_s));
			}
		}

		/// <summary>
		/// Gets a list of tokens
		/// </summary>
		/// <returns></returns>
		public List<Pkcs11TokenInfo> Items
		{
			get { return list; }
		}

		/// <summary>
		/// Gets the count of the tokens
		/// </summary>
		/// <value>The number of tokens.</value>
		public int Count
		{
			get { return list.Count; }
		}

		/// <summary>
		/// Indexer for the token list class (this allows us to treat this class
		/// like an array). The {List Pkcs11TokenInfo} object is the 
		/// call in accessing the information.
		/// </summary>
		public Pkcs11TokenInfo this[int index]
		{
			get { return list[index]; }
		}
	}

	/// <summary>
	/// Class containing information on certificate ids
	/// </summary>
	public class Pkcs11CertificateId
	{
		/// <summary>
		/// The certificate ID
		/// </summary>
		private pkcs11h_certificate_id_s _certId;
		/// <summary>
		/// The pointer to the certificate ID
		/// </summary>
		private IntPtr _certIdPtr;

		/// <summary>
		/// Constructor of this class, takes a native pointer to the unmanaged
		/// PKCS#11 certificate ID structure and marshals it into a managed
		/// version.
		/// </summary>
		/// <param name="ptr">The pointer to the ce</param>
		public Pkcs11CertificateId(IntPtr ptr)
		{
			// The native pointer is kept so callers can hand this certificate ID back to native
			// calls. It stays valid only as long as the native list it came from.
			_certIdPtr = ptr;

			// This is a one-time snapshot of the struct. The byte fields are still native pointers
			// and are read again on each property access.
			_certId =
			  (pkcs11h_certificate_id_s)Marshal.PtrToStructure(ptr,
																	  typeof(
																		pkcs11h_certificate_id_s));
		}

		/// <summary>
		/// Gets the unmanaged pointer to the certifcate ID (Do not use this property unless
		/// you absolutely have to).
		/// </summary>
		/// <value>The pointer to the certificate id</value>
		public IntPtr Ptr
		{
			get { return _certIdPtr; }
		}

		/// <summary>
		/// Gets the display name of the certificate (generated by a template
		/// string in the configuration).
		/// </summary>
		/// <value>The name of the certificate.</value>
		public string DisplayName
		{
			get { return _certId.displayName; }
		}

		/// <summary>
		/// Gets the attribute cka id in step with the PKCS#11 standard.
		/// </summary>
		/// <value>The attribute cka id.</value>
		public byte[] AttributeCkaId
		{
			get
			{
				// A new array is allocated and filled on every get, so callers may modify it
				// without side effects. A size of zero gives an empty array.
				byte[] managedBytes = new byte[_certId.attrCKA_ID_size];
				Marshal.Copy(_certId.attrCKA_ID, managedBytes, 0, managedBytes.Length);

				return managedBytes;
			}
		}

		/// <summary>
		/// Gets the blob of the certificate.
		/// </summary>
		/// <value>The certificate blob.</value>
		public byte[] CertificateBlob
		{
			get
			{
				// A fresh copy is read from native memory on each call, using the size stored in
				// the snapshot.
				byte[] managedBytes = new byte[_certId.certificate_blob_size];
				Marshal.Copy(_certId.certificate_blob, managedBytes, 0, managedBytes.Length);

				return managedBytes;
			}
		}

		/// <summary>
		/// Gets the X509 Certificate contained in this structure.
		/// </summary>
		/// <value>The X509 certificate.</value>
		public X509Certificate2 Certificate
		{
			// Each access re-copies the blob and parses a new X509Certificate2, so cache the
			// result if it is used repeatedly.
			get { return new X509Certificate2(CertificateBlob); }
		}
	}

	/// <summary>
	/// A linked list of certificate IDs.
	/// </summary>
	public class Pkcs11CertificateList
	{
		/// <summary>
		/// List of certificate OIDs
		/// </summary>
		private List<Pkcs11CertificateId> list;

		/// <summary>
		/// Constructor of this class.
		/// </summary>
		/// <param name="certListPtr">The pointer to the start of the certificate ID list.</param>
		public Pkcs11CertificateList(IntPtr certListPtr)
		{
			// A zero pointer throws instead of yielding an empty list. As with tokens, every
			// successfully built list has at least one entry.
			if (certListPtr == IntPtr.Zero)
			{
				throw new NullReferenceException("Certificate List is null");
			}

			list = new List<Pkcs11CertificateId>();

			pkcs11h_certificate_id_list_s certIdList =
			  (pkcs11h_certificate_id_list_s)Marshal.PtrToStructure(certListPtr,
																		   typeof(
																			 pkcs11h_certificate_id_list_s));

			while (true)
			{
				// Each node's certificate_id pointer is wrapped and marshalled as soon as it is
				// added. A zero pointer there would fail inside the Pkcs11CertificateId
				// constructor.
				list.Add(new Pkcs11CertificateId(certIdList.certificate_id));

				// A zero next pointer ends the walk after the current node has been added.
				if (certIdList.next == IntPtr.Zero)
				{
					break;
				}

				certIdList =
				  (pkcs11h_certificate_id_list_s)Marshal.PtrToStructure(certIdList.next,
																			   typeof(
																				 pkcs11h_certificate_id_list_s));
			}
		}

		/// <summary>
		/// Gets a list of items within the certificate ID structure.
		/// </summary>
		/// <value>The items.</value>
		public List<Pkcs11CertificateId> Items
		{
			get { return list; }
		}

		/// <summary>
		/// Gets the number of certificate Ids in this structure.
		/// </summary>
		/// <value>The count.</value>
		public int Count
		{
			get { return list.Count; }
		}

		/// <summary>
		/// Indexer for the certificate id list. This object allows us to treat
		/// the certificate id list as an array.
		/// </summary>
		public Pkcs11CertificateId this[int index]
		{
			get { return list[index]; }
		}
	}

	/// <summary>
	/// The generic PKCS#11 exception class. This will be thrown by these wrapper functions 
	/// when a PKCS#11 function informs us of an error.
	/// </summary>
	public class Pkcs11Exception : Exception
	{
		/// <summary>
		/// Construct the exception based on an error message.
		/// </summary>
		/// <param name="msg">The message.</param>
		public Pkcs11Exception(string msg) : base(msg) {}
	}
}
