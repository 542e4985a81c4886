namespace LordaRen.DocSigner
{
	/// <summary>
	/// Provides common helper methods for signatures.
	/// </summary>
	public static class SignatureCommons
	{
		/// <summary>
		/// Converts charset encoding to right string for xml document
		/// </summary>
		/// <param name="charsetEncoding">charset encoding</param>
		/// <returns>String for xml document</returns>
		public static string GetStringXmlDocumentEncoding(XmlCharsetEncoding charsetEncoding)
		{
			// Every value not listed, including UTF8, falls to the default and yields "utf-8". A
			// new enum member needs its own case here.
			switch (charsetEncoding)
			{
				case XmlCharsetEncoding.ISO88591:
					return "iso8859-1";
				case XmlCharsetEncoding.ISO88592:
					return "iso8859-2";
				case XmlCharsetEncoding.WINDOWS1250:
					return "windows-1250";
				case XmlCharsetEncoding.UTF16:
					return "utf-16";
				default:
					return "utf-8";
			}
		}
	}
}
