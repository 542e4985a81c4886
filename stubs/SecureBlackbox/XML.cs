// Stand-in for the SecureBlackbox XML DOM units (SBXMLCore, SBXMLUtils) and the crypto provider error
// (SBCryptoProvWin32) that LordaRen.DocSigner calls. SecureBlackbox is a commercial library that no registry
// serves; the DOM wraps System.Xml (one wrapper object per XmlNode, so reference equality and casts hold),
// XPath is System.Xml's and canonicalization is the C14N of System.Security.Cryptography.Xml.
// Signing and verifying are in XMLSig.cs, the XAdES properties in XMLAdES.cs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace SBXMLCore
{
	public class TElXMLNamespaceMap
	{
		internal readonly List<KeyValuePair<string, string>> Items = new List<KeyValuePair<string, string>>();

		public void AddNamespace(string prefix, string uri) { Items.Add(new KeyValuePair<string, string>(prefix, uri)); }
	}

	public class TElXMLDOMNode
	{
		private static readonly ConditionalWeakTable<XmlNode, TElXMLDOMNode> Wrappers = new ConditionalWeakTable<XmlNode, TElXMLDOMNode>();

		internal XmlNode Node { get; }

		internal TElXMLDOMNode(XmlNode node) { Node = node; }

		/// <summary>The one wrapper of a node, made on first use with the class its node type calls for.</summary>
		internal static TElXMLDOMNode Wrap(XmlNode node)
		{
			return node == null ? null : Wrappers.GetValue(node, Create);
		}

		internal static void Register(TElXMLDOMNode wrapper) { Wrappers.Add(wrapper.Node, wrapper); }

		private static TElXMLDOMNode Create(XmlNode node)
		{
			if (node is XmlDocument)
				return new TElXMLDOMDocument((XmlDocument)node);
			if (node is XmlElement)
				return new TElXMLDOMElement(node);
			if (node is XmlDocumentType)
				return new TElXMLDOMDocumentType(node);
			return new TElXMLDOMNode(node);
		}

		public TElXMLDOMNode FirstChild { get { return Wrap(Node.FirstChild); } }
		public TElXMLDOMNode NextSibling { get { return Wrap(Node.NextSibling); } }
		/// <summary>The DOM node type; whitespace nodes count as text (3).</summary>
		public int NodeType { get { return Node is XmlWhitespace || Node is XmlSignificantWhitespace ? (int)XmlNodeType.Text : (int)Node.NodeType; } }
		public TElXMLDOMDocument OwnerDocument { get { return (TElXMLDOMDocument)Wrap(Node.OwnerDocument); } }

		public TElXMLDOMNode CloneNode(bool deep, TElXMLDOMDocument ownerDocument)
		{
			return Wrap(ownerDocument.Doc.ImportNode(Node, deep));
		}

		public TElXMLDOMNode AppendChild(TElXMLDOMNode child)
		{
			Node.AppendChild(child.Node);
			return child;
		}
	}

	public class TElXMLDOMElement : TElXMLDOMNode
	{
		internal TElXMLDOMElement(XmlNode node) : base(node) { }

		private XmlElement Element { get { return (XmlElement)Node; } }

		public string LocalName { get { return Node.LocalName; } }
		public bool HasAttribute(string name) { return Element.HasAttribute(name); }
		public string GetAttribute(string name) { return Element.GetAttribute(name); }
		public void SetAttribute(string name, string value) { Element.SetAttribute(name, value); }
		public void RemoveAttribute(string name) { Element.RemoveAttribute(name); }
	}

	public class TElXMLDOMDocumentType : TElXMLDOMNode
	{
		internal TElXMLDOMDocumentType(XmlNode node) : base(node) { }

		/// <summary>
		/// Reloads the document with dtd (a file path or the DTD text itself) as the external subset its
		/// DOCTYPE names, so the DTD's default attributes and IDs apply. DTDs given before stay in force.
		/// </summary>
		public void ResolveExternalDTD(string dtd) { OwnerDocument.ResolveDtd(dtd); }
	}

	public class TElXMLNodeSet : IDisposable
	{
		internal readonly List<TElXMLDOMNode> Items = new List<TElXMLDOMNode>();

		public int Count { get { return Items.Count; } }
		public TElXMLDOMNode this[int index] { get { return Items[index]; } }
		public void Dispose() { }
	}

	public class TElXMLDOMDocument : TElXMLDOMNode, IDisposable
	{
		private byte[] _source;
		private string _encoding;
		private readonly StringBuilder _dtd = new StringBuilder();

		public TElXMLDOMDocument() : base(new XmlDocument { PreserveWhitespace = true }) { Register(this); }

		internal TElXMLDOMDocument(XmlDocument document) : base(document) { }

		internal XmlDocument Doc { get { return (XmlDocument)Node; } }

		public TElXMLDOMElement DocumentElement { get { return (TElXMLDOMElement)Wrap(Doc.DocumentElement); } }
		public TElXMLDOMDocumentType DocumentType { get { return (TElXMLDOMDocumentType)Wrap(Doc.DocumentType); } }
		public TElXMLDOMElement CreateElement(string name) { return (TElXMLDOMElement)Wrap(Doc.CreateElement(name)); }

		/// <summary>
		/// Parses the stream (internal DTD subset read, nothing fetched). The document's own byte order mark or
		/// encoding declaration wins; encoding names the charset of a document that declares none.
		/// </summary>
		public void LoadFromStream(Stream stream, string encoding, bool preserveWhitespace)
		{
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				_source = ms.ToArray();
			}
			_encoding = encoding;
			_dtd.Clear();
			Doc.PreserveWhitespace = preserveWhitespace;
			Load(null);
		}

		private void Load(XmlResolver resolver)
		{
			var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, XmlResolver = resolver };
			string head = Encoding.ASCII.GetString(_source, 0, Math.Min(_source.Length, 200));
			bool declared = _source.Length >= 2 && (_source[0] == 0xEF || _source[0] == 0xFE || _source[0] == 0xFF)
				|| Regex.IsMatch(head, @"^\s*<\?xml[^>]*encoding");
			Encoding named = declared ? null : XmlText.GetEncoding(_encoding);
			using (XmlReader reader = named == null ? XmlReader.Create(new MemoryStream(_source), settings)
				: XmlReader.Create(new StringReader(named.GetString(_source)), settings))
				Doc.Load(reader);
		}

		internal void ResolveDtd(string dtd)
		{
			_dtd.Append(File.Exists(dtd) ? File.ReadAllText(dtd) : dtd).Append('\n');
			Load(new DtdResolver(Doc.DocumentType.SystemId, _dtd.ToString()));
		}

		/// <summary>
		/// Writes the document: code 0 as it is in the named encoding, 1 to 4 as its C14N form (inclusive or
		/// exclusive, without or with comments; UTF-8, or in another named encoding after a declaration naming
		/// it), 5 in minimal form (UTF-8, line ends as LF).
		/// </summary>
		public void SaveToStream(Stream stream, short canonicalizationMethod, string encoding)
		{
			if (canonicalizationMethod == 0 || canonicalizationMethod == 5)
			{
				bool minimal = canonicalizationMethod == 5;
				Encoding enc = minimal ? null : XmlText.GetEncoding(encoding);
				if (!minimal && enc == null && !string.IsNullOrEmpty(encoding))
					throw new ArgumentException("Unknown encoding " + encoding, "encoding");
				var settings = new XmlWriterSettings
				{
					Encoding = enc ?? new UTF8Encoding(false),
					NewLineHandling = minimal ? NewLineHandling.Replace : NewLineHandling.Entitize,
					NewLineChars = "\n",
					CloseOutput = false,
				};
				using (XmlWriter writer = XmlWriter.Create(stream, settings))
					Doc.Save(writer);
				return;
			}
			byte[] canonical = SBXMLSec.XmlSecCore.Canonicalize(Doc, SBXMLSec.XmlSecCore.C14NUrl(canonicalizationMethod));
			Encoding named = XmlText.GetEncoding(encoding);
			if (named != null && named.WebName != "utf-8")
			{
				// Another charset: the canonical text in it, after a declaration that names it.
				string text = "<?xml version=\"1.0\" encoding=\"" + named.WebName + "\"?>" + Encoding.UTF8.GetString(canonical);
				Encoding strict = Encoding.GetEncoding(named.WebName, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
				canonical = strict.GetPreamble().Concat(strict.GetBytes(text)).ToArray();
			}
			stream.Write(canonical, 0, canonical.Length);
		}

		public TElXMLNodeSet SelectNodes(string xPath) { return Select(Doc.SelectNodes(xPath)); }

		public TElXMLNodeSet SelectNodes(string xPath, TElXMLNamespaceMap namespaces)
		{
			var manager = new XmlNamespaceManager(Doc.NameTable);
			foreach (KeyValuePair<string, string> ns in namespaces.Items)
				manager.AddNamespace(ns.Key, ns.Value);
			return Select(Doc.SelectNodes(xPath, manager));
		}

		private static TElXMLNodeSet Select(XmlNodeList nodes)
		{
			var set = new TElXMLNodeSet();
			foreach (XmlNode node in nodes)
				set.Items.Add(Wrap(node));
			return set;
		}

		public void Dispose() { }

		/// <summary>Hands the DTD text to the parser as the DOCTYPE's external subset; nothing else is fetched.</summary>
		private sealed class DtdResolver : XmlResolver
		{
			private static readonly Uri Subset = new Uri("urn:x-sbxml:external-dtd");
			private readonly string _systemId, _text;

			internal DtdResolver(string systemId, string text) { _systemId = systemId; _text = text; }

			public override System.Net.ICredentials Credentials { set { } }

			public override Uri ResolveUri(Uri baseUri, string relativeUri)
			{
				if (relativeUri == _systemId)
					return Subset;
				throw new XmlException("External entity " + relativeUri + " is not resolved.");
			}

			public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
			{
				if (absoluteUri != Subset)
					throw new XmlException("External entity " + absoluteUri + " is not resolved.");
				return new MemoryStream(Encoding.UTF8.GetBytes(_text));
			}
		}
	}

	internal static class XmlText
	{
		private static bool _codePages;

		/// <summary>The encoding named (UTF-8 without byte order mark for "utf-8"), or null when empty or unknown.</summary>
		internal static Encoding GetEncoding(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			if (name.Equals("utf-8", StringComparison.OrdinalIgnoreCase))
				return new UTF8Encoding(false);
			if (!_codePages)
			{
				// .NET (Core) keeps the Windows and ISO code pages in a provider of its shared framework.
				Type provider = Type.GetType("System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages");
				if (provider != null)
					Encoding.RegisterProvider((EncodingProvider)provider.GetProperty("Instance").GetValue(null));
				_codePages = true;
			}
			try
			{
				return Encoding.GetEncoding(name);
			}
			catch (ArgumentException)
			{
				return null;
			}
		}
	}
}

namespace SBXMLUtils
{
	using SBXMLCore;

	public static class __Global
	{
		/// <summary>The element under root (root included) whose Id, ID or id attribute, or DTD-declared ID, is id.</summary>
		public static TElXMLDOMElement FindElementById(TElXMLDOMNode root, string id)
		{
			var start = root == null ? null : root.Node as XmlElement;
			if (start == null || string.IsNullOrEmpty(id))
				return null;
			if (HasId(start, id))
				return (TElXMLDOMElement)TElXMLDOMNode.Wrap(start);
			foreach (XmlElement element in start.GetElementsByTagName("*"))
				if (HasId(element, id))
					return (TElXMLDOMElement)TElXMLDOMNode.Wrap(element);
			XmlElement declared = start.OwnerDocument.GetElementById(id);
			for (XmlNode n = declared; n != null; n = n.ParentNode)
				if (n == start)
					return (TElXMLDOMElement)TElXMLDOMNode.Wrap(declared);
			return null;
		}

		private static bool HasId(XmlElement element, string id)
		{
			return element.GetAttribute("Id") == id || element.GetAttribute("ID") == id || element.GetAttribute("id") == id;
		}

		/// <summary>The id of a same-document URI: "#id" or "#xpointer(id('id'))"; empty for any other URI.</summary>
		public static string ExtractIdFromLocalURI(string uri)
		{
			if (string.IsNullOrEmpty(uri) || uri[0] != '#')
				return string.Empty;
			Match m = Regex.Match(uri, @"^#xpointer\(id\(['""]([^'""]*)['""]\)\)$");
			if (m.Success)
				return m.Groups[1].Value;
			return uri.StartsWith("#xpointer(") ? string.Empty : uri.Substring(1);
		}
	}
}

namespace SBCryptoProvWin32
{
	/// <summary>The private key of the signer is missing or refused the signing operation.</summary>
	public class EElWin32CryptoProviderError : Exception
	{
		public EElWin32CryptoProviderError(string message) : base(message) { }

		internal EElWin32CryptoProviderError(string message, Exception inner) : base(message, inner) { }
	}
}
