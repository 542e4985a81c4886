using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the PdfSignatureWidgetParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class PdfSignatureWidgetParameter : IPdfSignatureWidgetParameter
	{
		/// <summary>
		/// Is the widget visible in signed document?
		/// </summary>
		public bool Visible
		{
			get { return _visible; }
			set 
			{ 
				// This class has no change notification; plain fields back every property.
				_visible = value;
			}
		}

		/// <summary>
		/// Is the widget printed when document is printed?
		/// </summary>
		public bool Print
		{
			get { return _print; }
			set { _print = value; }
		}

		/// <summary>
		/// Is the widget shown on all pages?
		/// </summary>
		public bool ShowOnAllPages
		{
			get { return _showOnAllPages; }
			set { _showOnAllPages = value; }
		}

		public bool ShowTimeStamp
		{
			get { return _showTimeStamp; }
			// ShowTimeStamp is the only flag here that defaults to true.
			set { _showTimeStamp = value; }
		}

		/// <summary>
		/// Widget width
		/// </summary>
		public byte SizeX
		{
			get { return _sizeX; }
			// A byte limits width and height to 0–255. Assigning a larger int needs an explicit
			// cast, which wraps: 300 becomes 44. The default is 64.
			set { _sizeX = value; }
		}
			
		/// <summary>
		/// Widget height
		/// </summary>
		public byte SizeY
		{
			get { return _sizeY; }
			set { _sizeY = value; }
		}

		/// <summary>
		/// Widget X coordinate (if necessary)
		/// </summary>
		public int PosX
		{
			get { return _posX; }
			// The X default is 531, and the Y default is 778.
			set { _posX = value; }
		}

		/// <summary>
		/// Widget Y coordinate (if necessary)
		/// </summary>
		public int PosY
		{
			get { return _posY; }
			set { _posY = value; }
		}

		/// <summary>
		/// Is the widget automatically positioned by SizeX and SizeY ?
		/// </summary>
		public bool AutoPos
		{
			get { return _autoPos; }
			set { _autoPos = value; }
		}

		/// <summary>
		/// Provides a widget background image array.
		/// </summary>
		public byte[] BackgroundImage { get; set; }

		/// <summary>
		/// Is the widget visible in signed document?
		/// </summary>
		private bool _visible = false;
		/// <summary>
		/// Is the widget printed when document is printed?
		/// </summary>
		private bool _print = false;
		/// <summary>
		/// Is the widget shown on all pages?
		/// </summary>
		private bool _showOnAllPages = false;
		private bool _showTimeStamp = true;
		/// <summary>
		/// Widget width
		/// </summary>
		private byte _sizeX = 64;
		/// <summary>
		/// Widget height
		/// </summary>
		private byte _sizeY = 64;
		/// <summary>
		/// Widget X coordinate (if necessary)
		/// </summary>
		private int _posX = 531;
		/// <summary>
		/// Widget Y coordinate (if necessary)
		/// </summary>
		private int _posY = 778;
		/// <summary>
		/// Is the widget automatically positioned by SizeX and SizeY ?
		/// </summary>
		private bool _autoPos = false;
	}
}
