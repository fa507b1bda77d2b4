/*
 * Reads the ContentInfo header of a CMS structure from a stream, and only subclasses can do so
 * because the constructor is protected.
 */
using System.IO;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;

namespace Kz.BelvaTro.Cms
{
	public class CmsContentInfoParser
	{
		protected ContentInfoParser contentInfo;
		protected Stream data;

		protected CmsContentInfoParser(
			Stream data)
		{
			if (data == null)
			{
				throw new System.ArgumentNullException("data");
			}

			this.data = data;

			// The first ASN.1 object must be a sequence, and read errors and any other object type
			// surface as CmsException.
			try
			{
				Asn1StreamParser aIn = new Asn1StreamParser(data, CmsUtilities.MaximumMemory);

				this.contentInfo = new ContentInfoParser(
					(Asn1SequenceParser)aIn.ReadObject());
			}
			catch (IOException e)
			{
				throw new CmsException("IOException reading content.", e);
			}
			catch (System.InvalidCastException e)
			{
				throw new CmsException("Unexpected object reading content.", e);
			}
		}

		/// <summary>
		/// Closes the stream that was passed to the constructor.
		/// </summary>
		public void Close()
		{
			data.Close();
		}
	}
}
