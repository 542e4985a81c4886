// Signs a PDF with a PFX certificate, then validates the result and prints its signers.
// Usage: dotnet run --project examples -- input.pdf certificate.pfx password
using System;
using System.IO;
using System.Linq;
using LordaRen.DocSigner;

if (args.Length != 3)
{
	Console.Error.WriteLine("usage: input.pdf certificate.pfx password");
	return 2;
}
try
{
	var storage = new SignatureFileStorage(args[1], args[2], StorageFileType.PFX);
	string error = storage.Initialize();
	if (error != null)
		throw new InvalidOperationException("The certificate file could not be read: " + error);
	ISignatureCertificate certificate = storage.GetCertificates().First(c => c.HasPrivateKey);

	string output = Path.ChangeExtension(args[0], null) + ".signed.pdf";
	var signature = new PdfSignature();
	signature.Sign(new PdfSignatureParameter { InputPath = args[0], OutputPath = output, UserCertificate = certificate, Reason = "Example signature" });
	Console.WriteLine("Signed: " + output);

	foreach (PdfSignatureSigner signer in signature.Validate(new PdfValidateParameter { InputPath = output }).Signers)
		Console.WriteLine($"Signer: {signer.SignerName} ({signer.AuthorName}), reason: {signer.Reason}, time: {signer.SigningTime:u}");
	return 0;
}
catch (Exception e)
{
	// With the licence check in force (no licence key is accepted) this is where the example ends.
	Console.Error.WriteLine("Signing refused: " + e.GetBaseException().Message);
	return 1;
}
