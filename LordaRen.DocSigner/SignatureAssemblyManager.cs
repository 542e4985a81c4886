using System;
using System.IO;
using System.Reflection;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Provides a helper class for retrieving objects defined in the LordaRen.DocSigner assembly.
	/// </summary>
	public static class SignatureAssemblyManager
	{
		/// <summary>
		/// Set after the first CreateInstance attempt and never reset, so Initialize is tried at
		/// most once per process, even when PdfSignature could not be found.
		/// </summary>
		private static bool libraryInitialized = false;

		/// <summary>
		/// Creates the instance of IXmlSignature
		/// </summary>
		/// <returns>A new instance of IXmlSignature</returns>
		public static IXmlSignature NewXmlSignature()
		{
			// The as-cast gives null instead of throwing when the type is not in the assembly or
			// does not implement the interface. The same holds for every factory method here.
			return CreateInstance("LordaRen.DocSigner.XmlSignature") as IXmlSignature;
		}

		/// <summary>
		/// Creates the instance of IPdfSignature
		/// </summary>
		/// <returns>A new instance of IPdfSignature</returns>
		public static ISignature NewPdfSignature()
		{
			return CreateInstance("LordaRen.DocSigner.PdfSignature") as ISignature;
		}

		/// <summary>
		/// Creates the instance of ICmsSignature
		/// </summary>
		/// <returns>A new instance of ICmsSignature</returns>
		public static ISignature NewCmsSignature()
		{
			return CreateInstance("LordaRen.DocSigner.CmsSignature") as ISignature;
		}

		/// <summary>
		/// Creates the instance of ICmsSignatureParameter
		/// </summary>
		/// <returns>A new instance of ICmsSignatureParameter</returns>
		public static ICmsSignatureParameter NewCmsSignatureParameter()
		{
			return CreateInstance("LordaRen.DocSigner.CmsSignatureParameter") as ICmsSignatureParameter;
		}

		/// <summary>
		/// Creates the instance of ICmsValidateParameter
		/// </summary>
		/// <returns>A new instance of ICmsValidateParameter</returns>
		public static ICmsValidateParameter NewCmsValidateParameter()
		{
			return CreateInstance("LordaRen.DocSigner.CmsValidateParameter") as ICmsValidateParameter;
		}

		/// <summary>
		/// Creates the instance of IPdfSignatureParameter
		/// </summary>
		/// <returns>A new instance of IPdfSignatureParameter</returns>
		public static IPdfSignatureParameter NewPdfSignatureParameter()
		{
			return CreateInstance("LordaRen.DocSigner.PdfSignatureParameter") as IPdfSignatureParameter;
		}

		/// <summary>
		/// Creates the instance of IPdfValidateParameter
		/// </summary>
		/// <returns>A new instance of IPdfValidateParameter</returns>
		public static IPdfValidateParameter NewPdfValidateParameter()
		{
			return CreateInstance("LordaRen.DocSigner.PdfValidateParameter") as IPdfValidateParameter;
		}

		/// <summary>
		/// Creates the instance of IXmlSignatureParameter
		/// </summary>
		/// <returns>A new instance of IXmlSignatureParameter</returns>
		public static IXmlSignatureParameter NewXmlSignatureParameter()
		{
			return CreateInstance("LordaRen.DocSigner.XmlSignatureParameter") as IXmlSignatureParameter;
		}

		/// <summary>
		/// Creates the instance of IXmlValidateParameter
		/// </summary>
		/// <returns>A new instance of IXmlValidateParameter</returns>
		public static IXmlValidateParameter NewXmlValidateParameter()
		{
			return CreateInstance("LordaRen.DocSigner.XmlValidateParameter") as IXmlValidateParameter;
		}

		/// <summary>
		/// Creates the instance of SignatureFileStorage
		/// </summary>
		/// <returns>A new instance of SignatureFileStorage</returns>
		public static ISignatureFileStorage NewSignatureFileStorage()
		{
			return CreateInstance("LordaRen.DocSigner.SignatureFileStorage") as ISignatureFileStorage;
		}

		/// <summary>
		/// Creates the instance of SignatureTokenStorage
		/// </summary>
		/// <returns>A new instance of SignatureTokenStorage</returns>
		public static ISignatureTokenStorage NewSignatureTokenStorage()
		{
			return CreateInstance("LordaRen.DocSigner.SignatureTokenStorage") as ISignatureTokenStorage;
		}

		/// <summary>
		/// Creates the instance of SignatureWindowsStorage
		/// </summary>
		/// <returns>A new instance of SignatureWindowsStorage</returns>
		public static ISignatureWindowsStorage NewSignatureWindowsStorage()
		{
			return CreateInstance("LordaRen.DocSigner.SignatureWindowsStorage") as ISignatureWindowsStorage;
		}

		/// <summary>
		/// Creates the instance of SignatureValidationResult
		/// </summary>
		/// <returns>A new instance of SignatureValidationResult</returns>
		public static ISignatureValidationResult NewSignatureValidationResult()
		{
			return CreateInstance("LordaRen.DocSigner.SignatureValidationResult") as ISignatureValidationResult;
		}

		/// <summary>
		/// Creates the instance of IXAdESSignatureParameter
		/// </summary>
		/// <returns>A new instance of IXAdESSignatureParameter</returns>
		public static IXadesSignatureParameter NewXAdESSignatureParameter()
		{
			return CreateInstance("LordaRen.DocSigner.XAdESSignatureParameter") as IXadesSignatureParameter;
		}

		/// <summary>
		/// Creates the instance of class by the name of the type
		/// </summary>
		/// <param name="typeName">The name of the type</param>
		/// <returns>The instance of the type</returns>
		private static object CreateInstance(string typeName)
		{
			if (AssemblySignerClient == null)
				return null;

			// The first request, whatever type it names, runs the static PdfSignature.Initialize
			// before any instance is created.
			if (!libraryInitialized)
			{
				Type signatureType;

				signatureType = AssemblySignerClient.GetType("LordaRen.DocSigner.PdfSignature");
				if(signatureType != null)
				{
					//Инициализируем библиотеку.
					signatureType.InvokeMember("Initialize", BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, signatureType, null);
				}
				// Marked done even when PdfSignature is missing. If Initialize throws, this line
				// is not reached and the next call tries again.
				libraryInitialized = true;
			}

			// Assembly.CreateInstance needs a public parameterless constructor and returns null
			// for an unknown type name.
			return AssemblySignerClient.CreateInstance(typeName);
		}

		#region Properties
		private static Assembly assemblySignerClient = null;
		/// <summary>
		/// Returns the LordaRen.DocSigner assemby.
		/// </summary>
		/// <exception cref="DllNotFoundException">LordaRen.DocSigner.dll hasn't been found.</exception>
		public static Assembly AssemblySignerClient
		{
			get
			{
				// Loaded once and cached. If LoadFrom throws, the field stays null and the next
				// access tries again.
				if (assemblySignerClient == null)
					assemblySignerClient = Assembly.LoadFrom(GetFullAssemblyFileName("LordaRen.DocSigner"));

				return assemblySignerClient;
			}
		}
		#endregion

		/// <summary>
		/// Adds the '.dll' suffix to the specified file name, if absent, and returns the full path to this file in the application folders.
		/// </summary>
		/// <param name="assemblyName">The specified file name</param>
		/// <returns>The full path to the assembly</returns>
		private static string GetFullAssemblyFileName(string assemblyName)
		{
			// The suffix check is case-sensitive, so a name ending in ".DLL" gets a second suffix.
			// Example: "LordaRen.DocSigner" becomes
			// "LordaRen.DocSigner.dll".
			if (!assemblyName.EndsWith(".dll"))
				assemblyName += ".dll";

			// Lookup order is the application base directory, then its bin subfolder. The current
			// directory is never searched, so a file of the same name there is not loaded. If
			// neither exists, the path in the base directory is returned and LoadFrom fails on it.
			if (!Path.IsPathRooted(assemblyName))
			{
				if (File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName)))
        	assemblyName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);
				else
				if (File.Exists(Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"), assemblyName)))
        	assemblyName = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"), assemblyName);
				else
					assemblyName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assemblyName);
			}

			return assemblyName;
		}
	}
}
