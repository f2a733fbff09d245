/*
 * Lets the program run WebView2 from its own EXE. An AssemblyResolve handler loads the managed
 * WebView2 assemblies from embedded resources, so Register must run before any WebView2 type is
 * used. The embedded native loader DLL is extracted into a folder under Store.Root and rewritten
 * only when its SHA-256 hash differs. The browser environment is then created once and shared by
 * every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace VelvoRo
{
	public static class WebViewRuntime
	{
	static bool registered;
	// Typed as Task, so that loading this class does not need the WebView2 assembly before Register
	// has attached its resolver (Mono loads the types of static fields with the class).
	static Task environment;

	public static void Register()
	{
		// Guards against attaching the resolver more than once.
		if (registered) return;
		registered = true;
		AppDomain.CurrentDomain.AssemblyResolve += (s, e) => {
			string name = new AssemblyName(e.Name).Name;
			// Returns null for every other assembly, leaving those to normal resolution.
			if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
			using (Stream embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
			{
				if (embedded == null) return null;
				using (var result = new MemoryStream()) { embedded.CopyTo(result); return Assembly.Load(result.ToArray()); }
			}
		};
	}
		public static Task<CoreWebView2Environment> EnvironmentAsync()
		{
			// The cast holds because CreateAsync is the only source of this field.
			return (Task<CoreWebView2Environment>)(environment ?? (environment = CreateAsync()));
		}

		static async Task<CoreWebView2Environment> CreateAsync()
	{
		string folder = Path.Combine(Store.Root, "Komponenten", "WebView2", "1.0.4314.35");
		Directory.CreateDirectory(folder);
		string loader = Path.Combine(folder, "WebView2Loader.dll");
		byte[] wanted;
		using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("webview2-loader"))
		using (var embedded = new MemoryStream())
		{
			if (input == null) throw new IOException("Die HTML-Komponente fehlt in der EXE.");
			input.CopyTo(embedded);
			wanted = embedded.ToArray();
		}
		bool current = false;
		using (SHA256 sha = SHA256.Create())
			if (File.Exists(loader)) current = sha.ComputeHash(File.ReadAllBytes(loader)).SequenceEqual(sha.ComputeHash(wanted));
		if (!current)
		{
			// Writing to a .tmp file first means the loader's own name never holds half-written
			// bytes. File.Replace keeps the old copy as .previous.
			string replacement = loader + ".tmp";
			File.WriteAllBytes(replacement, wanted);
			if (File.Exists(loader)) File.Replace(replacement, loader, loader + ".previous", true);
			else File.Move(replacement, loader);
		}
		using (Stream license = Assembly.GetExecutingAssembly().GetManifestResourceStream("webview2-license"))
		if (license != null) using (var reader = new StreamReader(license)) File.WriteAllText(Path.Combine(folder, "LICENSE.txt"), reader.ReadToEnd());

		// The loader folder is set before CreateAsync, which needs the DLL.
		CoreWebView2Environment.SetLoaderDllFolderPath(folder);
		var options = new CoreWebView2EnvironmentOptions("--force-renderer-accessibility");
		// The browser profile lives in HTML-Profil under Store.Root.
		return await CoreWebView2Environment.CreateAsync(null, Path.Combine(Store.Root, "HTML-Profil"), options);
	}
	}
}
