/*
 * Serves requests for a custom scheme from the local disk. The factory gives each request a new
 * handler. The handler turns the URL host into a drive letter and the URL path into a Windows
 * path. It then streams the file with a MIME type chosen from the file extension, or cancels if
 * the file does not exist.
 */
using System;
using System.IO;
using System.Text;
using System.Web;
using CefSharp;

namespace CefTools.CefModel
{
    internal class CefSchemeHandlerFactory : ISchemeHandlerFactory
	{
		public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
		{
			return new CustomProtocolSchemeHandler();
		}
	}

	// Implementation of ResourceHandler for CustomProtocolSchemeHandler
	public class CustomProtocolSchemeHandler : ResourceHandler
		{
			public CustomProtocolSchemeHandler() : base("text/html", null)
			{
			}

		public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
		{
			var uri = new Uri(request.Url);
			var fileName = HttpUtility.UrlDecode(uri.AbsolutePath, Encoding.UTF8);
			// For a URL with host "c" and path "/dir/a%20b.txt", the result is "c:\dir\a b.txt".
			// The path is URL-decoded first, then its leading slashes are trimmed and the
			// remaining slashes become backslashes.
			var path = Path.Combine(uri.Host + ":\\", fileName.TrimStart(new char[]{ '/' }).Replace('/', '\\'));

			if (File.Exists(path))
			{
				byte[] bytes = File.ReadAllBytes(path);
				// The whole file is read into memory before the response starts.
				Stream = new MemoryStream(bytes);
				var extension = Path.GetExtension(fileName);
				MimeType = GetMimeType(extension);

				callback.Continue();
				return CefReturnValue.Continue;
			}

			// A missing file disposes the callback and cancels, so the request fails without a
			// body.
			callback.Dispose();

			return CefReturnValue.Cancel;
		}
	}
}
