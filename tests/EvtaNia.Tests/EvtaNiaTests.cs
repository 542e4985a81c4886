using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using CefSharp;
using EvtaNia.Models;
using EvtaNia.Resources;
using EvtaNia.Services;
using EvtaNia.Shared;
using EvtaNia.Shared.Handlers;
using EvtaNia.Shared.Settings;
using EvtaNia.Storage;
using EvtaNia.ViewModels;
using Xunit;

namespace EvtaNia.Tests
{
	public class EvtaNiaTests
	{
		/// <summary>
		/// Every test works on the same SettingsManager.Instance, so a value one test sets stays
		/// for the next. That is why bookmarks, the certificate serial and the language are put
		/// back in finally blocks.
		/// </summary>
		static SettingsManager Settings => SettingsManager.Instance;

		static BookmarkModel Bookmark(string name, string url) => new BookmarkModel { Name = name, Url = url };

		// Result of the dialog a view model asks to close with (null when it did not ask).
		static Func<bool?> Closed<T>(DialogViewModel<T> vm) where T : class, new()
		{
			bool? result = null;
			// The handler has to be attached before a command runs. The result is only recorded
			// when CloseRequested fires, and stays null if it never does.
			vm.CloseRequested += (s, e) => result = e.DialogResult;
			return () => result;
		}

		[Fact]
		public void Settings_PersistBookmarksDefaultAndStoredDomains()
		{
			Settings.SetBookmarks(new List<BookmarkModel> { Bookmark("A", "http://a.test/"), Bookmark("B", "not a url") });
			// This is a separate instance with the same name and URL, yet the stored first
			// bookmark still reports IsDefault.
			Settings.DefaultBookmark = Bookmark("A", "http://a.test/");

			var bookmarks = Settings.GetBookmarks();
			Assert.Equal(new[] { "A", "B" }, bookmarks.Select(b => b.Name));
			Assert.True(bookmarks[0].IsDefault && bookmarks[0].IsValid);
			Assert.False(bookmarks[1].IsDefault || bookmarks[1].IsValid);
			Assert.Equal("http://a.test/", Settings.DefaultBookmark.Url);

			Settings.SetStoredDomain(new StoredDomainModel { Url = "store.test", Credentials = new() { new StoredDomainCredentialModel { UserName = "u", Password = "p" } } });
			var domain = Settings.GetStoredDomain("store.test");
			domain.DoNotStore = true;
			// Saving the domain again must replace its entry rather than add one, so exactly one
			// "u:p" credential is left.
			Settings.SetStoredDomain(domain);
			domain = Settings.GetStoredDomain("store.test");
			Assert.True(domain.DoNotStore);
			Assert.Equal("u:p", string.Join(",", domain.Credentials.Select(c => $"{c.UserName}:{c.Password}")));
			Assert.Null(Settings.GetStoredDomain("other.test"));

			// A failing database action leaves the global exception handler enabled again.
			var storage = typeof(SettingsDbProvider).Assembly.GetType("EvtaNia.Shared.DbStorage");
			// DbStorage is internal, so it is reached by reflection, and both the generic and the
			// plain Use overloads are tried.
			foreach (var use in storage.GetMethods().Where(m => m.Name == "Use"))
			{
				// Invoke wraps the IOException thrown by the delegate in a
				// TargetInvocationException.
				Assert.Throws<TargetInvocationException>(() => use.IsGenericMethod
					? use.MakeGenericMethod(typeof(int)).Invoke(null, new object[] { (Func<LiteDB.LiteDatabase, int>)(db => throw new IOException()) })
					: use.Invoke(null, new object[] { (Action<LiteDB.LiteDatabase>)(db => throw new IOException()) }));
				Assert.False(GlobalExceptionHandler.Disabled);
			}
		}

		[Fact]
		public void BookmarkViewModel_ValidatesNameAndUrl()
		{
			// An empty name and a URL without a scheme.
			var vm = new BookmarkViewModel(Bookmark("", "example.com"));
			var closed = Closed(vm);
			vm.AcceptCommand.Execute(null);
			// Accept with an invalid name does not raise CloseRequested.
			Assert.Null(closed());
			Assert.NotNull(vm.GetErrors(nameof(vm.Name)));

			var changed = new List<string>();
			vm.ErrorsChanged += (s, e) => changed.Add(e.PropertyName);
			vm.Name = "Example";
			Assert.Null(vm.GetErrors(nameof(vm.Name)));
			Assert.Contains(nameof(vm.Name), changed);
			vm.AcceptCommand.Execute(null);
			Assert.True(closed());
			Assert.Equal("http://example.com", vm.Storage.Url);
			Assert.True(vm.Storage.IsValid);

			// A space makes the URL invalid even with a valid name.
			vm = new BookmarkViewModel(Bookmark("Bad", "exa mple"));
			closed = Closed(vm);
			vm.AcceptCommand.Execute(null);
			Assert.Null(closed());
			Assert.NotNull(vm.GetErrors(nameof(vm.Url)));
			Assert.False(vm.Storage.IsValid);
		}

		[Fact]
		public void CredentialsSaveViewModel_AcceptStoresAndNeverClears()
		{
			var storage = new CredentialsSaveStorage { Url = "https://save.test/login", UserName = "u1", Password = "secret1" };
			var vm = new CredentialsSaveViewModel(storage);
			var closed = Closed(vm);
			vm.AcceptCommand.Execute(null);
			Assert.True(closed());
			var domain = Settings.GetStoredDomain("save.test");
			Assert.False(domain.DoNotStore);
			Assert.Equal("u1:secret1", string.Join(",", domain.Credentials.Select(c => $"{c.UserName}:{c.Password}")));

			vm = new CredentialsSaveViewModel(storage);
			closed = Closed(vm);
			vm.NeverCommand.Execute(null);
			// Never closes the dialog with false, marks the domain DoNotStore and empties its
			// credentials.
			Assert.False(closed());
			domain = Settings.GetStoredDomain("save.test");
			Assert.True(domain.DoNotStore);
			Assert.Empty(domain.Credentials);

			// "Never" also works for a stored domain that has no credential list.
			Settings.SetStoredDomain(new StoredDomainModel { Url = "never.test" });
			// No password is given here, and Never still succeeds.
			new CredentialsSaveViewModel(new CredentialsSaveStorage { Url = "https://never.test/", UserName = "u" }).NeverCommand.Execute(null);
			Assert.True(Settings.GetStoredDomain("never.test").DoNotStore);
		}

		[Fact]
		public void CredentialsSelectViewModel_HandsBackChosenCredential()
		{
			Settings.SetStoredDomain(new StoredDomainModel { Url = "select.test", Credentials = new() { new() { UserName = "a" }, new() { UserName = "b" } } });
			var vm = new CredentialsSelectViewModel(new CredentialsSelectStorage { Url = "https://select.test/x" });
			var closed = Closed(vm);
			Assert.Equal(2, vm.Credentials.Count);
			// The command parameter is the chosen credential itself, and it comes back in
			// Storage.Credential.
			vm.SelectCommand.Execute(vm.Credentials[1]);
			Assert.True(closed());
			Assert.Equal("b", vm.Storage.Credential.UserName);
		}

		[Fact]
		public void MainViewModel_LoadsDefaultBookmarkAndMergesDownloads()
		{
			Settings.SetBookmarks(new List<BookmarkModel> { Bookmark("A", "http://a.test/"), Bookmark("B", "http://b.test/") });
			Settings.DefaultBookmark = Bookmark("B", "http://b.test/");
			var vm = new MainViewModel();
			Assert.Equal(2, vm.Bookmarks.Count);
			Assert.Equal("B", vm.CurrentBookmark.Name);
			Assert.Equal("http://b.test/", vm.Url);
			Assert.False(vm.HasDownloads);

			vm.DownloadCommand.Execute(new DownloadItemModel { Id = 1, Title = "one.pdf", Status = DownloadItemStatus.Waiting });
			Assert.True(vm.HasDownloads);
			Assert.False(vm.IsDownloading);
			// Updates are merged by Id: this one has no Title, yet the entry keeps "one.pdf".
			vm.DownloadCommand.Execute(new DownloadItemModel { Id = 1, Status = DownloadItemStatus.Running, Percent = 40 });
			Assert.True(vm.IsDownloading);
			Assert.Equal(("one.pdf", 40), (vm.Downloads.Single().Title, vm.Downloads.Single().Percent));
			// A null Percent on completion keeps the last known 40.
			vm.DownloadCommand.Execute(new DownloadItemModel { Id = 1, Status = DownloadItemStatus.Completed, FullPath = "/x/one.pdf", Percent = null });
			Assert.False(vm.IsDownloading);
			Assert.Equal((40, "/x/one.pdf"), (vm.Downloads.Single().Percent, vm.Downloads.Single().FullPath));

			// A running download is never trimmed; of the finished ones the oldest go past 15.
			vm.DownloadCommand.Execute(new DownloadItemModel { Id = 100, Status = DownloadItemStatus.Running });
			// Ids 1 to 17 give 17 finished downloads, so trimming to 15 drops the two oldest, ids
			// 1 and 2. Completed and Cancelled both count as finished.
			for (int id = 2; id <= 17; id++)
				vm.DownloadCommand.Execute(new DownloadItemModel { Id = id, Status = id % 2 == 0 ? DownloadItemStatus.Completed : DownloadItemStatus.Cancelled });
			Assert.Equal(15, vm.Downloads.Count(d => d.Status != DownloadItemStatus.Running));
			Assert.DoesNotContain(vm.Downloads, d => d.Id <= 2);
			Assert.Contains(vm.Downloads, d => d.Id == 100);
			Assert.True(vm.IsDownloading);
		}

		[Fact]
		public void EvtaNiaAPI_QueuesSignRequestsAndReportsCertificate()
		{
			var api = new EvtaNiaAPI();
			// The text ZadId "12" is parsed to 12, and the request is queued under its file name.
			Assert.True(api.AddZadToSignProcess("12", 34, null, null, "request-12.pdf", null));
			var request = DI.Instance.Sign.GetFOLRequest("request-12.pdf");
			Assert.Equal((12, 34), (request.ZadId, request.UserId));
			// Removed so that no later test finds it in the queue.
			DI.Instance.Sign.RemoveFOLRequest(request);

			// A ZadId that is not a number gives false and queues nothing.
			Assert.False(api.AddZadToSignProcess("x12", 34, null, null, "bad.pdf", null));
			Assert.Null(DI.Instance.Sign.GetFOLRequest("bad.pdf"));

			Settings.SignCertificate = null;
			Assert.False(api.IsCertificateSet);
			// Any non-null serial counts as set, even one that matches no certificate.
			Settings.SignCertificate = "0A1B";
			Assert.True(api.IsCertificateSet);
			Settings.SignCertificate = null;
		}

		[Fact]
		public async Task SignAndUpload_SignsQueuedPdfAndPostsItToBookmark()
		{
			using var rsa = RSA.Create(2048);
			var req = new CertificateRequest("CN=EvtaNia Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
			using var created = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
			// The certificate is round-tripped through PFX with PersistKeySet so its private key
			// stays usable after it is added to the store.
			using var cert = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
			using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			store.Add(cert);
			var pdf = Path.Combine(Path.GetTempPath(), $"evtania-{Guid.NewGuid():N}.pdf");
			try
			{
				File.WriteAllBytes(pdf, MinimalPdf());
				// ProcessSign gets only this serial, so the certificate must be in the CurrentUser
				// My store.
				Settings.SignCertificate = cert.SerialNumber;
				var request = new FOLRequestModel { FileName = Path.GetFileName(pdf), ZadId = 5, UserId = 7 };
				DI.Instance.Sign.AddFOLRequest(request);

				var signed = DI.Instance.Sign.ProcessSign(request, pdf);
				Assert.NotNull(signed);
				var text = Encoding.Latin1.GetString(signed);
				Assert.StartsWith("%PDF", text);
				Assert.Contains("/ByteRange", text);
				// A successful signing removes the request from the queue.
				Assert.Null(DI.Instance.Sign.GetFOLRequest(request.FileName));

				var (ok, path, body) = await Upload(signed, 200);
				Assert.True(ok);
				Assert.Equal("/app/Request/Upload", path);
				// The file part is named "file" and its file name is "ZadId|UserId", here "5|7".
				// The quotes are optional.
				Assert.Matches("name=\"?file\"?; filename=\"?5\\|7\"?", body);
				// Latin1 maps bytes one to one, so the signed PDF appears in the multipart body
				// byte for byte.
				Assert.Contains(text, body);
			}
			finally
			{
				store.Remove(cert);
				File.Delete(pdf);
				Settings.SignCertificate = null;
			}
		}

		[Fact]
		public async Task SignAndUpload_FailuresGiveFalseOrNullAndKeepRequest()
		{
			Assert.False((await Upload(new byte[] { 1 }, 500)).ok);
			Settings.CurrentBookmark = null;
			// With no current bookmark there is no target URL, and the post gives false rather
			// than throwing.
			Assert.False(await DI.Instance.Web.PostRequestFileAsync(new byte[] { 1 }, "5|7"));

			var pdf = Path.Combine(Path.GetTempPath(), $"evtania-{Guid.NewGuid():N}.pdf");
			File.WriteAllBytes(pdf, MinimalPdf());
			var request = new FOLRequestModel { FileName = Path.GetFileName(pdf), ZadId = 1, UserId = 2 };
			DI.Instance.Sign.AddFOLRequest(request);
			try
			{
				// Both a missing serial and a serial with no certificate in the store give null
				// and leave the request queued.
				foreach (var serial in new[] { null, "00DEADBEEF" })
				{
					Settings.SignCertificate = serial;
					Assert.Null(DI.Instance.Sign.ProcessSign(request, pdf));
					Assert.Same(request, DI.Instance.Sign.GetFOLRequest(request.FileName));
				}
			}
			finally
			{
				DI.Instance.Sign.RemoveFOLRequest(request);
				File.Delete(pdf);
				Settings.SignCertificate = null;
			}
		}

		[Fact]
		public void Log4NetService_WritesNamedFileAndCompressesIt()
		{
			var log = DI.Instance.Log;
			log.Configure();
			var marker = Guid.NewGuid().ToString();
			log.Info(marker);

			var file = log.GetFileName();
			Assert.True(Path.IsPathRooted(file));
			string text;
			// ReadWrite sharing is needed because the logger still holds the file open for
			// writing.
			using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				text = reader.ReadToEnd();
			Assert.Contains(marker, text);

			using var gzip = new GZipStream(new MemoryStream(log.GetCompressed()), CompressionMode.Decompress);
			// GetCompressed is the gzip of exactly the text in the file.
			Assert.Equal(text, new StreamReader(gzip).ReadToEnd());
		}

		[Fact]
		public void BrowserDialogHandler_PicksFileInDownloadFolder()
		{
			var folder = Directory.CreateTempSubdirectory("evtania").FullName;
			var handler = new BrowserDialogHandler();
			var callback = new FileDialogCallback();
			try
			{
				Settings.DownloadFolder = folder;
				// The suggested name is placed in the download folder and the dialog counts as
				// handled.
				Assert.True(handler.OnFileDialog(null, null, CefFileDialogMode.Open, "t", "a.pdf", null, null, null, callback));
				Assert.Equal(Path.Combine(folder, "a.pdf"), callback.Paths.Single());

				File.WriteAllText(Path.Combine(folder, "a.pdf"), "");
				File.WriteAllText(Path.Combine(folder, "a_1.pdf"), "");
				handler.OnFileDialog(null, null, CefFileDialogMode.Open, "t", "a.pdf", null, null, null, callback);
				// With a.pdf and a_1.pdf already present, the next free name is a_2.pdf.
				Assert.Equal(Path.Combine(folder, "a_2.pdf"), callback.Paths.Single());

				Settings.DownloadFolder = null;
				// Cleared so that a value left from the previous call cannot pass the check below.
				callback.Paths = null;
				// Without a download folder the handler returns false and never calls the
				// callback.
				Assert.False(handler.OnFileDialog(null, null, CefFileDialogMode.Open, "t", "a.pdf", null, null, null, callback));
				Assert.Null(callback.Paths);
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}

		[Fact]
		public void BrowserDownloadHandler_SavesInstallerToTempOnlyFromTheApplication()
		{
			var handler = new BrowserDownloadHandler();
			Settings.CurrentBookmark = Bookmark("App", "https://app.test/lims");
			try
			{
				// An installer from the current bookmark's host goes to the temp folder without a
				// dialog. From another host it keeps only the bare file name and shows the dialog.
				foreach (var (url, path) in new[] { ("https://app.test/setup", Path.Combine(Path.GetTempPath(), AppConstants.InstallerFileName)), ("https://other.test/setup", AppConstants.InstallerFileName) })
				{
					var callback = new DownloadCallback();
					handler.OnBeforeDownload(null, null, new DownloadItem { Url = url, SuggestedFileName = AppConstants.InstallerFileName }, callback);
					Assert.Equal((path, path == AppConstants.InstallerFileName), (callback.Path, callback.ShowDialog));
				}
			}
			finally
			{
				Settings.CurrentBookmark = null;
			}
		}

		class DownloadCallback : IBeforeDownloadCallback
		{
			public string Path;
			public bool ShowDialog;
			public bool IsDisposed => false;
			public void Continue(string downloadPath, bool showDialog) => (Path, ShowDialog) = (downloadPath, showDialog);
			public void Dispose() { }
		}

		class FileDialogCallback : IFileDialogCallback
		{
			public List<string> Paths;
			public void Continue(List<string> filePaths) => Paths = filePaths;
		}

		[Fact]
		public void LocalizationHelper_StoredLanguageSelectsUITexts()
		{
			// App applies the stored code with the internal LocalizationHelper.SetLanguage.
			var setLanguage = typeof(UI).Assembly.GetType("EvtaNia.Shared.Helpers.LocalizationHelper").GetMethod("SetLanguage");
			// SetLanguage changes the process-wide UI cultures, so they and the stored code are
			// restored in finally.
			var (culture, defaultCulture, stored) = (CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture, Settings.LanguageCode);
			try
			{
				foreach (var (code, text) in new[] { ("en-US", "Settings"), ("sk-SK", "Nastavenia"), ("cs-CZ", "Nastavení") })
				{
					Settings.LanguageCode = code;
					setLanguage.Invoke(null, new object[] { Settings.LanguageCode });
					Assert.Equal(text, UI.SettingsView_Title);
				}
			}
			finally
			{
				Settings.LanguageCode = stored;
				(CultureInfo.CurrentUICulture, CultureInfo.DefaultThreadCurrentUICulture) = (culture, defaultCulture);
			}
		}

		// Posts data through the program to a loopback listener that answers with status.
		static async Task<(bool ok, string path, string body)> Upload(byte[] data, int status)
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			// Port 0 lets the system pick a free loopback port, which is then released for the
			// HttpListener to bind.
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using var listener = new HttpListener();
			listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			listener.Start();
			// The bookmark path "/app" is kept, so the upload arrives at "/app/Request/Upload".
			Settings.CurrentBookmark = Bookmark("Local", $"http://127.0.0.1:{port}/app");
			// Started before accepting and only awaited once the response is closed; otherwise
			// neither side could finish.
			var post = DI.Instance.Web.PostRequestFileAsync(data, "5|7");
			// If the post never arrives, the test fails after 30 seconds instead of hanging.
			var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
			var body = new MemoryStream();
			await context.Request.InputStream.CopyToAsync(body);
			context.Response.StatusCode = status;
			context.Response.Close();
			return (await post, context.Request.Url.AbsolutePath, Encoding.Latin1.GetString(body.ToArray()));
		}

		// A one-page PDF with a correct cross-reference table.
		static byte[] MinimalPdf()
		{
			var objects = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] >>" };
			var pdf = new StringBuilder("%PDF-1.4\n");
			var offsets = new List<int>();
			for (int i = 0; i < objects.Length; i++)
			{
				// All text is ASCII, so the builder length equals the byte offset. The first
				// object starts at 9, right after "%PDF-1.4\n".
				offsets.Add(pdf.Length);
				pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
			}
			int xref = pdf.Length;
			// Entry 0 is the head of the free list with generation 65535.
			pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
			// Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n" and "
			// \n". For example, "0000000009 00000 n \n".
			offsets.ForEach(o => pdf.Append($"{o:D10} 00000 n \n"));
			// /Size 4 counts the three objects plus entry 0, and startxref is the byte offset of
			// "xref".
			pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			return Encoding.ASCII.GetBytes(pdf.ToString());
		}
	}
}
