using System.Runtime.InteropServices;

namespace LordaRen.DocSigner
{
	/// <summary>
	/// Represents the CmsValidateParameter.
	/// </summary>
	[ClassInterface(ClassInterfaceType.None)]
	public class CmsValidateParameter : ValidateParameter, ICmsValidateParameter
	{
	}
}
