using System.Runtime.CompilerServices;

namespace LordaRen.DocSigner.Tests
{
	/// <summary>Tests begin behind the SecureBlackbox licence check: the stand-in's test-only switch is set first.</summary>
	internal static class LicenceSwitch
	{
		[ModuleInitializer]
		internal static void Init()
		{
			SBUtils.__Global.TestsOnlyAcceptAnyKey = true;
		}
	}
}
