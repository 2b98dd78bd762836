/*
 * P/Invoke declarations for functions exported by SharedDll.dll, used to register and remove
 * clients, push client image buffers and read commands. AddClient marshals the IP as an ANSI
 * string with StdCall, while the others use Cdecl or the default convention.
 */
using System;
using System.Runtime.InteropServices;

namespace AirScreenPCServer
{
    public class UnityShareWrapper
    {
        [DllImport("SharedDll.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall, EntryPoint = "AddClient")]
		public static extern void AddClient(Int32 id, [MarshalAs(UnmanagedType.LPStr)] String ip);

		[DllImport("SharedDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "RemoveClient")]
		public static extern void RemoveClient(Int32 id);

		/// <summary>
		/// The width, height and byte size of the image are passed alongside the buffer.
		/// </summary>
		[DllImport("SharedDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "PutClientImage")]
		public static extern void PutClientImage(Int32 id, Int32 width, Int32 height, Int32 size, byte []buff);

		[DllImport("SharedDll.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "fnSharedDll")]
		public static extern Int32 fnSharedDll();

		[DllImport("SharedDll.dll", EntryPoint = "ReleaseClient")]
		public static extern void ReleaseClient(Int32 id);

		[DllImport("SharedDll.dll", EntryPoint = "SetMain")]
		public static extern void SetMain(Int32 id);

		/// <summary>
		/// Fills the caller's array and reports the byte count through size; CommandThread passes a
		/// 1024-byte buffer and parses only that many bytes.
		/// </summary>
		[DllImport("SharedDll.dll", EntryPoint = "ReadCommand")]
		public static extern void ReadCommand(byte []data, out Int32 size);
	}
}
