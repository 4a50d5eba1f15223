/*
 * Static helpers that pipe a whole stream through SharpZipLib's BZip2 input or output stream in
 * 4096-byte chunks, optionally closing the caller's streams when done.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
namespace ICSharpCode.SharpZipLib.BZip2
{
	public static class BZip2
	{
		public static void Decompress(Stream inStream, Stream outStream, bool isStreamOwner)
		{
			if (inStream == null || outStream == null)
			{
				throw new Exception("Null Stream");
			}
			try
			{
				using (BZip2InputStream bZip2InputStream = new BZip2InputStream(inStream))
				{
					bZip2InputStream.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(bZip2InputStream, outStream, new byte[4096]);
				}
			}
			finally
			{
				// The BZip2 wrapper closes inStream on dispose when it owns it; outStream is
				// closed here, even if decompression throws.
				if (isStreamOwner)
				{
					outStream.Close();
				}
			}
		}

		public static void Compress(Stream inStream, Stream outStream, bool isStreamOwner, int level)
		{
			if (inStream == null || outStream == null)
			{
				throw new Exception("Null Stream");
			}
			try
			{
				using (BZip2OutputStream bZip2OutputStream = new BZip2OutputStream(outStream, level))
				{
					bZip2OutputStream.IsStreamOwner = isStreamOwner;
					StreamUtils.Copy(inStream, bZip2OutputStream, new byte[4096]);
				}
			}
			finally
			{
				// Mirrors Decompress: here the wrapper owns outStream, so the source is the stream
				// closed by hand.
				if (isStreamOwner)
				{
					inStream.Close();
				}
			}
		}
	}
}
