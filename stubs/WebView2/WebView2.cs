// Stand-in for WebView2 (Microsoft.Web.WebView2.WinForms / Microsoft.Web.WebView2.Core).
// Not a browser: no script engine, no network. It has only the members VALMELIN calls.
// Navigate loads local files (a path, a file: URL, or https://<host>/<path> for a host mapped
// to a folder), raises NavigationStarting and NavigationCompleted later on the UI thread, and
// shows the loaded HTML source in a read-only TextBox.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control, ISupportInitialize
	{
		private readonly TextBox view;

		public WebView2()
		{
			view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill };
			Controls.Add(view);
			// what the page's script posts (Browser adds it): keys and right-clicks in the page
			view.KeyDown += (s, e) => CoreWebView2?.PostMessage("keydown," + e.Control.ToString().ToLower() + "-" + e.Alt.ToString().ToLower() + "-"
				+ e.Shift.ToString().ToLower() + "-" + (e.KeyCode >= Keys.A && e.KeyCode <= Keys.Z ? "Key" : e.KeyCode >= Keys.Left && e.KeyCode <= Keys.Down ? "Arrow" : "") + e.KeyCode);
			view.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) CoreWebView2?.PostMessage("contextmenu," + e.X + "," + e.Y); };
			view.ContextMenu = new ContextMenu();	// an empty one: no TextBox menu of Mono's own
		}

		public bool AllowExternalDrop { get; set; }
		public CoreWebView2CreationProperties CreationProperties { get; set; }
		public Color DefaultBackgroundColor { get => view.BackColor; set => view.BackColor = value; }
		/// <summary>
		/// Only stored, so the shown text does not scale, unlike WebView2, which zooms the page.
		/// </summary>
		public double ZoomFactor { get; set; } = 1.0;
		public CoreWebView2 CoreWebView2 { get; private set; }
		public Uri Source => CoreWebView2?.source;

		public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

		/// <summary>
		/// The environment is ignored, and the CoreWebView2 and its InitializationCompleted event
		/// come before the task is returned, while WebView2 raises the event later, once its
		/// browser process is running.
		/// </summary>
		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
		{
			if (CoreWebView2 == null)
			{
				CoreWebView2 = new CoreWebView2(this);
				CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
			}
			return Task.CompletedTask;
		}

		public void Stop()
		{
			CoreWebView2?.Stop();
		}

		// Mono gives the TextBox its one-line height when it is created: lay it out again
		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			PerformLayout();
		}

		void ISupportInitialize.BeginInit() { }
		void ISupportInitialize.EndInit() { }

		// runs the action later on the UI thread, as a browser raises its events
		internal void Post(Action action)
		{
			if (!IsHandleCreated) CreateHandle();
			BeginInvoke(action);
		}

		internal void ShowPage(string text)
		{
			view.Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}
	}

	public class CoreWebView2CreationProperties
	{
	}
}

namespace Microsoft.Web.WebView2.Core
{
	using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

	public class CoreWebView2
	{
		private class Navigation
		{
			public Uri target;
			public bool started;
		}

		private readonly WebView2Control owner;
		private readonly Dictionary<string, string> hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private Navigation current;
		private string html = "";
		internal Uri source;

		internal CoreWebView2(WebView2Control owner)
		{
			this.owner = owner;
		}

		public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
		public CoreWebView2Profile Profile { get; } = new CoreWebView2Profile();
		public string DocumentTitle { get; private set; } = "";
		public string StatusBarText { get; private set; } = "";

		public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
		public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable CS0067 // kept as subscribed: the stand-in has no page that could raise them
		public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
		public event EventHandler<object> StatusBarTextChanged;
#pragma warning restore CS0067
		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
		{
			// The access kind is ignored, so any file under the folder can be loaded.
			hosts[hostName] = folderPath;
		}

		public void Navigate(string uri)
		{
			var nav = new Navigation { target = new Uri(uri) };
			if (current != null && current.started) Cancel(current);
			current = nav;
			owner.Post(() => Start(nav));
		}

		// ends a started navigation; one whose NavigationStarting has not come yet still goes on
		internal void Stop()
		{
			if (current != null && current.started) Cancel(current);
		}

		internal void PostMessage(string message)
		{
			WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
		}

		public Task AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
		{
			// The script is never run, unlike WebView2, which runs it in each new document.
			return Task.CompletedTask;
		}

		// the result is JSON text, as a script engine would give it
		public Task<string> ExecuteScriptAsync(string javaScript)
		{
			string result = "null";
			if (javaScript.Contains("document.documentElement.outerHTML"))
				result = ToJson(html);
			else if (javaScript.Contains("document.getSelection()") || javaScript.Contains("document.activeElement"))
				result = "\"\"";  // nothing is selected or focused
			return Task.FromResult(result);
		}

		private void Start(Navigation nav)
		{
			if (nav != current) return;
			var e = new CoreWebView2NavigationStartingEventArgs(nav.target.AbsoluteUri);
			NavigationStarting?.Invoke(this, e);
			if (nav != current) return;
			if (e.Cancel)
			{
				current = null;
				return;
			}
			nav.started = true;
			owner.Post(() => Complete(nav));
		}

		private void Complete(Navigation nav)
		{
			if (nav != current) return;
			current = null;
			string path = LocalPath(nav.target);
			if (path != null && File.Exists(path))
				Finish(nav.target, true, CoreWebView2WebErrorStatus.Unknown, File.ReadAllText(path));
			else
				Finish(nav.target, false, CoreWebView2WebErrorStatus.Unknown, null);
		}

		private void Cancel(Navigation nav)
		{
			current = null;
			owner.Post(() => Finish(nav.target, false, CoreWebView2WebErrorStatus.OperationCanceled, null));
		}

		private void Finish(Uri target, bool success, CoreWebView2WebErrorStatus status, string page)
		{
			source = target;
			html = page ?? "";
			var m = Regex.Match(html, @"<title[^>]*>(.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			DocumentTitle = m.Success ? Regex.Replace(WebUtility.HtmlDecode(m.Groups[1].Value), @"\s+", " ").Trim() : "";
			owner.ShowPage(page ?? status + ": " + target.AbsoluteUri);
			NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));
		}

		private string LocalPath(Uri uri)
		{
			if (uri.IsFile) return uri.LocalPath;
			if (uri.Scheme == Uri.UriSchemeHttps && hosts.TryGetValue(uri.Host, out string folder))
				return Path.Combine(folder, Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')));
			return null;
		}

		private static string ToJson(string text)
		{
			var sb = new StringBuilder("\"");
			foreach (char c in text)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					default:
						if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
						else sb.Append(c);
						break;
				}
			}
			return sb.Append('"').ToString();
		}
	}

	public class CoreWebView2Environment
	{
		private CoreWebView2Environment()
		{
		}

		/// <summary>
		/// All three arguments are ignored, while WebView2 looks for its runtime and uses the
		/// folders it is given.
		/// </summary>
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
		{
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public class CoreWebView2EnvironmentOptions
	{
		public bool AreBrowserExtensionsEnabled { get; set; }
	}

	/// <summary>
	/// Only stored: nothing here reads these flags, while WebView2 turns its default menus,
	/// accelerator keys and status bar on and off with them.
	/// </summary>
	public class CoreWebView2Settings
	{
		public bool AreDefaultContextMenusEnabled { get; set; } = true;
		public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
		public bool IsStatusBarEnabled { get; set; } = true;
	}

	public class CoreWebView2Profile
	{
		/// <summary>
		/// The default here is Light, while WebView2's default is Auto, which follows the system
		/// setting.
		/// </summary>
		public CoreWebView2PreferredColorScheme PreferredColorScheme { get; set; }

		public Task AddBrowserExtensionAsync(string extensionFolderPath)
		{
			// Loads nothing, unlike WebView2, which installs the extension from the folder.
			return Task.CompletedTask;
		}

		// no cache or cookies are kept, so there is nothing to clear
		public Task ClearBrowsingDataAsync()
		{
			return Task.CompletedTask;
		}
	}

	public class CoreWebView2InitializationCompletedEventArgs : EventArgs
	{
		internal CoreWebView2InitializationCompletedEventArgs()
		{
		}
	}

	public class CoreWebView2NavigationStartingEventArgs : EventArgs
	{
		internal CoreWebView2NavigationStartingEventArgs(string uri)
		{
			Uri = uri;
		}

		public string Uri { get; }
		public bool Cancel { get; set; }
	}

	public class CoreWebView2NavigationCompletedEventArgs : EventArgs
	{
		internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
		{
			IsSuccess = isSuccess;
			WebErrorStatus = webErrorStatus;
		}

		public bool IsSuccess { get; }
		public CoreWebView2WebErrorStatus WebErrorStatus { get; }
	}

	public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
	{
		internal CoreWebView2NewWindowRequestedEventArgs()
		{
		}

		public bool Handled { get; set; }
		public bool IsUserInitiated { get; }
		public string Uri { get; }
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		private readonly string message;

		internal CoreWebView2WebMessageReceivedEventArgs(string message)
		{
			this.message = message;
		}

		public string TryGetWebMessageAsString()
		{
			return message;
		}
	}

	public enum CoreWebView2HostResourceAccessKind
	{
		Allow,
	}

	public enum CoreWebView2WebErrorStatus
	{
		Unknown,
		OperationCanceled,
	}

	public enum CoreWebView2PreferredColorScheme
	{
		Light,
	}
}
