using System;
using System.Runtime.InteropServices;

namespace Mo.Gov.LanviZo.Pkcs11
{
	/// <summary>
	/// Token identifier, laid out as struct pkcs11h_token_id_s in pkcs11h-core.h.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct pkcs11h_token_id_s
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string display;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string manufacturerID;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
		public string model;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
		public string serialNumber;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
		public string label;
	}

	/// <summary>
	/// Token identifier list node, laid out as struct pkcs11h_token_id_list_s in pkcs11h-token.h.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct pkcs11h_token_id_list_s
	{
		public IntPtr next;
		public IntPtr token_id;
	}

	/// <summary>
	/// Certificate identifier, laid out as struct pkcs11h_certificate_id_s in pkcs11h-certificate.h.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	public struct pkcs11h_certificate_id_s
	{
		public IntPtr token_id;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
		public string displayName;
		public IntPtr attrCKA_ID;
		public nint attrCKA_ID_size;
		public IntPtr certificate_blob;
		public nint certificate_blob_size;
	}

	/// <summary>
	/// Certificate identifier list node, laid out as struct pkcs11h_certificate_id_list_s in
	/// pkcs11h-certificate.h.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct pkcs11h_certificate_id_list_s
	{
		public IntPtr next;
		public IntPtr certificate_id;
	}
}
