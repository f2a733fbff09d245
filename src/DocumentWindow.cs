/*
 * Shows a text document as HTML in a locked-down WebView2 control. If the control cannot load, the
 * window shows the plain text in a read-only box instead and logs the error. The Shown handler
 * starts a single shared load and then moves focus into the page. Escape closes the window by
 * three routes: the form's command-key handling, an application-wide message filter, and the
 * browser control's KeyDown handler.
 */
using System;
using System.Drawing;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace VelvoRo
{
	public sealed class DocumentWindow : Form, IMessageFilter
	{
		internal readonly WebView2 Page;
		internal readonly Button CloseButton;
		/// <summary>
		/// html is built once and used twice: as the content for NavigateToString and as the only
		/// data URI that NavigationStarting lets through. plainText is kept for the fallback view.
		/// </summary>
		string html, plainText;
		Label loading;
		Task loadTask;
		/// <summary>
		/// Set only after navigation has succeeded, so FocusDocument does nothing before the page
		/// exists.
		/// </summary>
		bool ready;
		public DocumentWindow(string title, string text, bool history)
		{
			Text = title; Width = 850; Height = 700; MinimumSize = new Size(500, 350); StartPosition = FormStartPosition.CenterParent; KeyPreview = true;
			html = DocumentPages.Build(title, text, history); plainText = text;
			Page = new WebView2 { Dock = DockStyle.Fill, AccessibleName = title, TabIndex = 0 };
			loading = new Label { Text = "Dokument wird geladen…", Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(10) };
			var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 60, Padding = new Padding(10), FlowDirection = FlowDirection.RightToLeft, TabIndex = 1 };
			CloseButton = new Button { Text = "&Schließen", AccessibleName = "Schließen", Width = 140, Height = 36, DialogResult = DialogResult.Cancel };
			CloseButton.Click += (s, e) => Close();
			bottom.Controls.Add(CloseButton); Controls.Add(Page); Controls.Add(loading); Controls.Add(bottom);
			CancelButton = CloseButton;
			Shown += async (s, e) => {
				try { await EnsureDocumentAsync(); if (!IsDisposed && ActiveForm == this) FocusDocument(); }
				catch (Exception error) { ShowReadableFallback(error); }
			};
			// The filter sees Escape even when focus is inside the browser's own child window.
			// Dispose removes the filter again.
			Application.AddMessageFilter(this);
		}
		internal Task EnsureDocumentAsync()
		{
			// The first caller starts LoadAsync and every later caller gets the same task, so the
			// environment and navigation are set up only once per window.
			return loadTask ?? (loadTask = LoadAsync());
		}
		async Task LoadAsync()
		{
			CoreWebView2Environment environment = await WebViewRuntime.EnvironmentAsync();
			// The window can close while a load step is awaited, so IsDisposed is checked again
			// after each await.
			if (IsDisposed) return;
			await Page.EnsureCoreWebView2Async(environment);
			if (IsDisposed) return;
			CoreWebView2 core = Page.CoreWebView2;
			core.Settings.IsScriptEnabled = false;
			core.Settings.AreHostObjectsAllowed = false;
			core.Settings.IsWebMessageEnabled = false;
			core.Settings.AreDefaultContextMenusEnabled = false;
			core.Settings.AreDevToolsEnabled = false;
			core.Settings.IsStatusBarEnabled = false;
			core.NewWindowRequested += (s, e) => e.Handled = true;
			core.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
			// Navigation is allowed only to about:blank or to this exact URI. Any link or redirect
			// elsewhere is cancelled in NavigationStarting.
			string documentUri = "data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
			core.NavigationStarting += (s, e) => { if (e.Uri != "about:blank" && e.Uri != documentUri) e.Cancel = true; };
			// Every request of every resource type gets a 403 response, so the page cannot load
			// anything from outside the HTML string.
			core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
			core.WebResourceRequested += (s, e) => e.Response = environment.CreateWebResourceResponse(null, 403, "Keine externen Inhalte", "");
			Page.KeyDown += (s, e) => {
				if (e.KeyData == Keys.Escape || e.KeyData == (Keys.F4 | Keys.Alt)) {
					e.Handled = true; e.SuppressKeyPress = true;
					// BeginInvoke defers the close until the browser's key event has returned.
					// Alt+F4 is passed on as Escape, so it also closes the window.
					BeginInvoke((Action)(() => HandleEscape(Keys.Escape)));
				}
			};
			// Turns the NavigationCompleted event into an awaitable task. TrySet ignores any
			// completion after the first.
			var loaded = new TaskCompletionSource<bool>();
			core.NavigationCompleted += (s, e) => {
				if (e.IsSuccess) loaded.TrySetResult(true);
				else loaded.TrySetException(new InvalidOperationException("HTML-Anzeige konnte nicht geladen werden: " + e.WebErrorStatus));
			};
			core.NavigateToString(html);
			// If navigation hasn't completed within 15000 ms, a TimeoutException reaches the Shown
			// handler and the fallback view appears. Otherwise the next await rethrows a failed
			// navigation the same way.
			Task result = await Task.WhenAny(loaded.Task, Task.Delay(15000));
			if (result != loaded.Task) throw new TimeoutException("Die HTML-Anzeige antwortet nicht.");
			await loaded.Task;
			if (IsDisposed) return;
			ready = true;
			loading.Visible = false;
		}
		/// <summary>
		/// Called without awaiting from Shown. The script call's InvalidOperationException is
		/// swallowed, so focus stays on the control itself.
		/// </summary>
		async void FocusDocument()
		{
			if (!ready || IsDisposed) return;
			Page.Focus();
			try { await Page.CoreWebView2.ExecuteScriptAsync("document.body.focus()"); }
			catch (InvalidOperationException) { }
		}
		void ShowReadableFallback(Exception error)
		{
			if (IsDisposed) return;
			Page.Visible = false;
			loading.Text = "Die HTML-Anzeige ist nicht verfügbar. Der vollständige Text wird angezeigt. Microsoft Edge WebView2 Runtime prüfen.";
			TextBox box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = plainText, AccessibleName = Text + " – Textansicht", TabIndex = 0 };
			Controls.Add(box); box.BringToFront(); loading.BringToFront(); box.Select();
			// If writing the log file fails, the error is ignored so the text view still appears.
			try { Store.Atomic("HTML-Fehler.txt", error.ToString()); }
			catch { }
		}

		internal bool HandleEscape(Keys key)
		{
			// Only Escape is handled. A true return tells each caller the key was used up.
			if (key != Keys.Escape) return false;
			DialogResult = DialogResult.Cancel;
			Close();
			return true;
		}

		protected override bool ProcessCmdKey(ref Message message, Keys keyData)
		{
			return HandleEscape(keyData) || base.ProcessCmdKey(ref message, keyData);
		}

		public bool PreFilterMessage(ref Message message)
		{
			// Consumes the message only for a plain Escape key-down while focus is inside this
			// window. Any other message passes on unchanged.
			return ContainsFocus && ModifierKeys == Keys.None &&
				message.Msg == NativeMethods.WM_KEYDOWN && (int)message.WParam == (int)Keys.Escape &&
				HandleEscape(Keys.Escape);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing) Application.RemoveMessageFilter(this);
			base.Dispose(disposing);
		}
	}
}
