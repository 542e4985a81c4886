namespace LordaRen.DocSigner.Properties {
    using System;
    
    
    /// <summary>
    ///   Třída zdrojů se silnými typy pro vyhledávání lokalizovaných řetězců apod.
    /// </summary>
    // Tato třída byla automaticky generována programem StronglyTypedResourceBuilder
    // třídou pomocí programu ResGen nebo sadou Visual Studia.
    // Chcete-li přidat nebo odebrat člen, upravte soubor .ResX a pak program ResGen
    // spusťte znovu, nebo prostě znovu sestavte projekt VS.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "16.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class Resources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources() {
    }
    
    /// <summary>
    ///   Vrátí instanci ResourceManager používanou touto třídou.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("LordaRen.DocSigner.Properties.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    /// <summary>
    ///   Přepíše vlastnost CurrentUICulture aktuálního
    ///   vlákna pro všechna prohledání zdrojů pomocí této třídy se silnými typy.
    /// </summary>
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný Input data is null.
    /// </summary>
    internal static string InputDataIsNull {
      get {
        return ResourceManager.GetString("InputDataIsNull", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný Errors during interface signing. Use in HTML: &lt;APPLET CODEBASE=&quot;esignapi/v2/IE&quot; CODE=&quot;jcrypt.fd.ESignFD.class&quot; NAME=&quot;esign&quot; WIDTH=0 HEIGHT=0 MPAYARCHIVE=&quot;popups.jar,jcrypt.jar&quot;&gt;&lt;/APPLET&gt;&lt;script language=&quot;javascript&quot; src=&quot;esignapi/v2/esignhtml.js&quot;&gt;&lt;/script&gt;.
    ///Chyby při podpisování rozhraní. Použití v HTML: &lt;APPLET CODEBASE=&quot;esignapi/v2/IE&quot; CODE=&quot;jcrypt.fd.ESignFD.class&quot; NAME=&quot;esign&quot; WIDTH=0 HEIGHT=0 MPAYARCHIVE=&quot;popups.jar,jcrypt.jar&quot;&gt;&lt;/APPLET&gt;&lt;script language=&quot;javascript&quot; src=&quot;esignapi/v2/esignhtml.js&quot;&gt;&lt;/script&gt;.
    /// </summary>
    internal static string IntSignError {
      get {
        return ResourceManager.GetString("IntSignError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný Output path is missing.
    /// </summary>
    internal static string OuputPathIsMissing {
      get {
        return ResourceManager.GetString("OuputPathIsMissing", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný prostředek typu System.Byte[].
    /// </summary>
    internal static byte[] Signature {
      get {
        object obj = ResourceManager.GetObject("Signature", resourceCulture);
        return ((byte[])(obj));
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný The specified document does not contain any signatures..
    /// </summary>
    internal static string SignatureParameterErrors {
      get {
        return ResourceManager.GetString("SignatureParameterErrors", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný User certificate is null.
    /// </summary>
    internal static string UserCertificateIsNull {
      get {
        return ResourceManager.GetString("UserCertificateIsNull", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný The specified document does not contain any signatures..
    /// </summary>
    internal static string ValidateParameterErrors {
      get {
        return ResourceManager.GetString("ValidateParameterErrors", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný XAdES types PROFILE-T, PROFILE-C, PROFILE-X, PROFILE-XL, PROFILE-A can not use for BES and EPES signatures..
    /// </summary>
    internal static string WrongXadesUsage {
      get {
        return ResourceManager.GetString("WrongXadesUsage", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný A Reference element could not be validated, because its identifier was not found in the document..
    /// </summary>
    internal static string XmlReferenceError {
      get {
        return ResourceManager.GetString("XmlReferenceError", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný A Reference element was successfully validated..
    /// </summary>
    internal static string XmlReferenceOk {
      get {
        return ResourceManager.GetString("XmlReferenceOk", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný XML signature is corrupted or certain signature elements cannot be properly verified..
    /// </summary>
    internal static string XmlSignatureCorrupted {
      get {
        return ResourceManager.GetString("XmlSignatureCorrupted", resourceCulture);
      }
    }
    
    /// <summary>
    ///   Vyhledá lokalizovaný řetězec podobný XML signature is valid and has no problems..
    /// </summary>
    internal static string XmlSignatureOk {
      get {
        return ResourceManager.GetString("XmlSignatureOk", resourceCulture);
      }
    }
  }
}
