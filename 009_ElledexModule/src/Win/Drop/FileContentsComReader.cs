/*
 * Copies the data of one FileContents item from a COM drag source into a byte array. Read tries
 * one tymed request after another and passes each medium that GetData returns to ReadMedium.
 * ReadMedium picks ReadHGlobal, ReadStream or ReadStorage from the medium type the source actually
 * returned. The medium is released after each attempt. Any failure moves on to the next request,
 * and if all of them fail, the last error is logged and null is returned instead of throwing.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using Elledex.Extensions;
using IDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;
using STATSTG = System.Runtime.InteropServices.ComTypes.STATSTG;

namespace Elledex.Module.Win.Drop;

/// <summary>
/// Reads a FileContents medium from a COM drag source into memory. The composite
/// tymed mask is tried first, then each medium explicitly; IStorage media are
/// copied through COM CopyTo into a temporary .msg compound file and read back.
/// </summary>
internal static class FileContentsComReader
{
	private const string FileContentsFormat = "FileContents";
	private const int CreateReadWriteExclusive = 0x1000 | 0x0010 | 0x0002;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern uint RegisterClipboardFormat(string name);

    [DllImport("ole32.dll")]
	private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
	private static extern int StgCreateDocfile(
		string name,
		int mode,
		int reserved,
		out IStorage storage);

    [DllImport("kernel32.dll")]
	private static extern nint GlobalLock(nint handle);

    [DllImport("kernel32.dll")]
	private static extern bool GlobalUnlock(nint handle);

    [DllImport("kernel32.dll")]
	private static extern nuint GlobalSize(nint handle);

    public static byte[] Read(IDataObject data, int index)
	{
		// Registering the same name again returns the same id. The cast to short keeps the bits
		// that FORMATETC.cfFormat expects.
		var formatId = (short)RegisterClipboardFormat(FileContentsFormat);
		// Each failed attempt overwrites this, so the wrapped exception carries only the most
		// recent error as its inner exception.
		Exception lastException = null;

		var mediums = new[]
		{
			// Some client COM objects report nonsense tymed masks. Keep this
			// composite mask as the first attempt, then ask for each
			// native FILECONTENTS medium class explicitly.
			TYMED.TYMED_HGLOBAL | TYMED.TYMED_ISTREAM | TYMED.TYMED_ISTORAGE,
			TYMED.TYMED_ISTORAGE,
			TYMED.TYMED_ISTREAM,
			TYMED.TYMED_HGLOBAL
		};

		foreach (var tymed in mediums)
		{
			// lindex selects the item at position index among the dropped items.
			FORMATETC format = new()
			{
				cfFormat = formatId,
				ptd = IntPtr.Zero,
				dwAspect = DVASPECT.DVASPECT_CONTENT,
				lindex = index,
				tymed = tymed,
			};

			STGMEDIUM medium;
			try
			{
				// If GetData fails, no medium was handed out, so the loop continues without
				// releasing anything.
				data.GetData(ref format, out medium);
			}
			catch (Exception ex)
			{
				lastException = ex;
				continue;
			}

			try
			{
				return ReadMedium(medium);
			}
			catch (Exception ex)
			{
				lastException = ex;
			}
			finally
			{
				// This runs after the return as well, so every reader must copy the data into
				// managed memory before the medium is released.
				ReleaseStgMedium(ref medium);
			}
		}

		var wrapped = new InvalidOperationException(
			$"FileContents[{index}] konnte nicht gelesen werden.",
			lastException);
		wrapped.Save("", false, true);
		return null;
	}

	private static byte[] ReadMedium(STGMEDIUM medium)
	{
		// Dispatch uses the type the source filled in. A composite request can come back as any of
		// the three.
		switch (medium.tymed)
		{
			case TYMED.TYMED_ISTREAM:
				return ReadStream((IStream)Marshal.GetObjectForIUnknown(medium.unionmember));

			case TYMED.TYMED_ISTORAGE:
				return ReadStorage((IStorage)Marshal.GetObjectForIUnknown(medium.unionmember));

			case TYMED.TYMED_HGLOBAL:
				return ReadHGlobal(medium.unionmember);

			default:
				throw new NotSupportedException(medium.tymed.ToString());
		}
	}

	private static byte[] ReadHGlobal(nint handle)
	{
		// The checked cast throws OverflowException for sizes above int.MaxValue. Read catches it
		// and tries the next medium. GlobalSize can report more bytes than the source wrote.
		var length = checked((int)(ulong)GlobalSize(handle));
		var pointer = GlobalLock(handle);
		try
		{
			var buffer = new byte[length];
			Marshal.Copy(pointer, buffer, 0, length);
			return buffer;
		}
		finally
		{
			GlobalUnlock(handle);
		}
	}

	private static byte[] ReadStream(IStream stream)
	{
		var buffer = new byte[64 * 1024];
		// Unmanaged int that receives the byte count of each IStream.Read call.
		var readPointer = Marshal.AllocCoTaskMem(sizeof(int));
		try
		{
			try
			{
				// Streams that cannot seek throw here, and reading then starts from their current
				// position.
				stream.Seek(0, 0, IntPtr.Zero);
			}
			catch (Exception ex) when (ex is COMException or NotImplementedException or NotSupportedException)
			{
			}

			using var output = new MemoryStream();
			while (true)
			{
				stream.Read(buffer, buffer.Length, readPointer);
				var count = Marshal.ReadInt32(readPointer);
				// For example, a 150 KiB stream yields reads of 65536, 65536 and 22528 bytes, then
				// 0, which ends the loop.
				if (count <= 0)
				{
					break;
				}
				output.Write(buffer, 0, count);
			}
			return output.ToArray();
		}
		finally
		{
			Marshal.FreeCoTaskMem(readPointer);
			Marshal.ReleaseComObject(stream);
		}
	}

	private static byte[] ReadStorage(IStorage storage)
	{
		// A fresh Guid in "N" form makes each call's temporary file name unique, so parallel reads
		// do not collide.
		var tempPath = Path.Combine(
			Path.GetTempPath(),
			"Elledex_FileContents_" + Guid.NewGuid().ToString("N") + ".msg");
		try
		{
			Marshal.ThrowExceptionForHR(
				StgCreateDocfile(tempPath, CreateReadWriteExclusive, 0, out var destination));
			try
			{
				// CopyTo with no exclusions copies the whole source storage. Commit then writes it
				// into the temporary file before that file is read back.
				Marshal.ThrowExceptionForHR(storage.CopyTo(0, null, IntPtr.Zero, destination));
				Marshal.ThrowExceptionForHR(destination.Commit(0));
			}
			finally
			{
				// The destination is released before File.ReadAllBytes, so the compound file is no
				// longer held open when it is read.
				Marshal.ReleaseComObject(destination);
			}

			return File.ReadAllBytes(tempPath);
		}
		finally
		{
			Marshal.ReleaseComObject(storage);
			try
			{
				// A failed delete is only logged, so the bytes already read are still returned.
				File.Delete(tempPath);
			}
			catch (Exception ex)
			{
				ex.Save("", false, false);
			}
		}
	}

	/// <summary>
	/// COM calls these methods by slot position, so they must stay in this order even though only
	/// CopyTo and Commit are used. PreserveSig returns each HRESULT as an int instead of throwing.
	/// </summary>
	[ComImport]
	[Guid("0000000b-0000-0000-c000-000000000046")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IStorage
	{
		[PreserveSig]
		int CreateStream(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			int mode,
			int reserved1,
			int reserved2,
			out IStream stream);

		[PreserveSig]
		int OpenStream(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			nint reserved1,
			int mode,
			int reserved2,
			out IStream stream);

		[PreserveSig]
		int CreateStorage(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			int mode,
			int reserved1,
			int reserved2,
			out IStorage storage);

		[PreserveSig]
		int OpenStorage(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			IStorage priority,
			int mode,
			nint exclude,
			int reserved,
			out IStorage storage);

		[PreserveSig]
		int CopyTo(
			int excludeCount,
			[In] Guid[] excludeIids,
			nint excludeNames,
			IStorage destination);

		[PreserveSig]
		int MoveElementTo(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			IStorage destination,
			[MarshalAs(UnmanagedType.LPWStr)]
			string newName,
			int flags);

		[PreserveSig]
		int Commit(int flags);

		[PreserveSig]
		int Revert();

		[PreserveSig]
		int EnumElements(
			int reserved1,
			nint reserved2,
			int reserved3,
			out nint enumerator);

		[PreserveSig]
		int DestroyElement(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name);

		[PreserveSig]
		int RenameElement(
			[MarshalAs(UnmanagedType.LPWStr)]
			string oldName,
			[MarshalAs(UnmanagedType.LPWStr)]
			string newName);

		[PreserveSig]
		int SetElementTimes(
			[MarshalAs(UnmanagedType.LPWStr)]
			string name,
			[In] FILETIME created,
			[In] FILETIME accessed,
			[In] FILETIME modified);

		[PreserveSig]
		int SetClass([In] ref Guid clsid);

		[PreserveSig]
		int SetStateBits(int bits, int mask);

		[PreserveSig]
		int Stat(out STATSTG stat, int flags);
	}
}
