/*
 * Hosts the application's pages in a WebView2 control and passes page activity to the rest of the
 * program through events. Three virtual host names are mapped to local folders. A script injected
 * into every document posts focus, scroll, key, mouse and context-menu messages, and
 * OnWebMessageReceived turns them into state (isFocused, scr_x, scr_y) or commands.
 * InitializeWebView2Async must finish and the public history field must be assigned before
 * ShowHTML or ShowURL is called. Those two methods store the pending entry in data and start
 * navigation. OnNavigationCompleted then pushes that entry onto history, updates the displays,
 * restores the scroll position and clears data.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace VALMELIN
{
	class BrowserClass : Microsoft.Web.WebView2.WinForms.WebView2
	{
		/// <summary>
		/// Set true when a navigation other than a command URL starts and false when it completes;
		/// ShowHTML and ShowURL do nothing while it is true.
		/// </summary>
		public bool browser_busy;
		/// <summary>
		/// Tracks the focus and blur messages from the page; DoFocus uses it to avoid taking focus
		/// the page already has.
		/// </summary>
		private bool isFocused;
		/// <summary>
		/// Last scroll offsets reported by the page script, truncated to whole pixels;
		/// StoreScrollPosition copies them into the current history entry.
		/// </summary>
		private int scr_x;
		private int scr_y;
		private ContextMenuStrip menu;
		/// <summary>
		/// Entry for the navigation in flight, set by ShowHTML or ShowURL and cleared at the end of
		/// OnNavigationCompleted.
		/// </summary>
		private DisplayData data;
		public DisplayHistory history;
		public event StringEventHandler CommandClick;
		public event CommandEventHandler DoCommand;
		public event StringEventHandler DispWindowTitle;
		public event StringEventHandler DispBrowserStat;
		public event StringEventHandler DispURL;
		public event String2EventHandler ViewSource;
		public event DisplayDataEventHandler DispHit;
		public event StringEventHandler SetTooltip;
		public event NoArgEventHandler EnableControls;
		public event EnableControlsEventHandler EnableMenuItems;
		public event NoArgEventHandler BrowserMouseDown;
		/// <summary>
		/// Set when a command URL's navigation is cancelled, so that the cancelled completion which
		/// follows is ignored.
		/// </summary>
		private bool skip_nav_completed;

		public BrowserClass()
		{
			this.browser_busy = false;
			this.scr_x = this.scr_y = 0;
		}

		/// <summary>
		/// OnCommandClick casts each clicked item's Tag to CommandType. Most key combinations
		/// listed here match the strings in OnKeyDownFromJavaScript, so a changed shortcut needs
		/// the same change there.
		/// </summary>
		public void Setup()
		{
			EventHandler onCommandClick = new EventHandler(this.OnCommandClick);
			menu = ToolStripTool.NewContextMenuStrip();
			ToolStripTool.AddMenuItem(CommandType.GoBack, IconType.Back, Keys.Left | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.GoForward, IconType.Forward, Keys.Right | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.RefreshStop, IconType.Null, Keys.F6, onCommandClick);
			ToolStripTool.AddMenuSeparator();
			ToolStripTool.AddMenuItem(CommandType.AddBookmark, IconType.Bookmark, Keys.D | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuSeparator();
			ToolStripTool.AddMenuItem(CommandType.FirstPage, IconType.First, Keys.Down | Keys.Control | Keys.Alt, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.PrevPage, IconType.Prev, Keys.Down | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.FromToday, IconType.Today, Keys.T | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.NextPage, IconType.Next, Keys.Up | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.LastPage, IconType.Last, Keys.Up | Keys.Control | Keys.Alt, onCommandClick);
			ToolStripTool.AddMenuSeparator();
			ToolStripTool.AddMenuItem(CommandType.CopyText, IconType.Null, Keys.C | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.CopyURL, IconType.Null, Keys.C | Keys.Control | Keys.Alt, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.CopyParagraphLink, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.CopyPageLink, onCommandClick);
			ToolStripTool.AddMenuSeparator();
			ToolStripTool.AddMenuItem(CommandType.OpenURL, IconType.Null, Keys.F9, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.ViewSource, IconType.Null, Keys.F10, onCommandClick);
			ToolStripTool.AddMenuSeparator();
			ToolStripTool.AddMenuItem(CommandType.SearchDiariesBySelectedText, IconType.Null, Keys.F | Keys.Alt | Keys.Control, onCommandClick);
			ToolStripTool.AddMenuItem(CommandType.SearchInternetBySelectedText, IconType.Null, Keys.F | Keys.Control | Keys.Shift, onCommandClick);
			ToolStripTool.ClearContextMenuStrip();
		}

		/// <summary>
		/// The completion handler is attached before EnsureCoreWebView2Async so that it sees the
		/// initialization. Browser extensions are enabled only when the extensions folder has at
		/// least one subfolder.
		/// </summary>
		public async Task InitializeWebView2Async()
		{
			this.CoreWebView2InitializationCompleted += this.OnCoreWebView2InitializationCompleted;
			var option = new CoreWebView2EnvironmentOptions();
			string[] extensionDirs = Directory.GetDirectories(PrefTool.path_dir_webview2_extensions);
			if (extensionDirs.Length > 0) option.AreBrowserExtensionsEnabled = true;
			// The null argument selects the installed runtime, and the cache path becomes the user
			// data folder that holds profile data.
			var environment = await CoreWebView2Environment.CreateAsync(null, PrefTool.path_dir_webview2_cache, option);
			await EnsureCoreWebView2Async(environment);
			// The mappings need CoreWebView2, so they can only be made after the await above.
			CoreWebView2.SetVirtualHostNameToFolderMapping(Constants.VIRTUAL_DOMAIN_BASE, PrefTool.path_dir_user, CoreWebView2HostResourceAccessKind.Allow);
			CoreWebView2.SetVirtualHostNameToFolderMapping(Constants.VIRTUAL_DOMAIN_PARTS, PrefTool.path_dir_parts, CoreWebView2HostResourceAccessKind.Allow);
			CoreWebView2.SetVirtualHostNameToFolderMapping(Constants.VIRTUAL_DOMAIN_IMAGE, PrefTool.path_dir_images, CoreWebView2HostResourceAccessKind.Allow);
		}

		/// <summary>
		/// The default context menu is turned off because the page script reports right clicks and
		/// ShowBrowserMenuAsync shows this class's own menu. The status bar is off because its text
		/// is forwarded to DispBrowserStat.
		/// </summary>
		private async void OnCoreWebView2InitializationCompleted(object sender, CoreWebView2InitializationCompletedEventArgs e)
		{
			this.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
			this.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = PrefTool.main_browser_shortcutkey;
			this.CoreWebView2.Settings.IsStatusBarEnabled = false;
			ChangePreferredColorScheme();
			this.CoreWebView2.NewWindowRequested += this.OnNewWindowRequested;
			this.CoreWebView2.NavigationStarting += this.OnNavigationStarting;
			this.CoreWebView2.NavigationCompleted += this.OnNavigationCompleted;
			this.CoreWebView2.StatusBarTextChanged += this.OnStatusBarTextChanged;
			this.CoreWebView2.WebMessageReceived += this.OnWebMessageReceived;
			// Each listener posts a comma-separated string, and its first field selects the case
			// in OnWebMessageReceived. For keydown the Ctrl, Alt and Shift flags and event.code
			// are joined with hyphens, so Ctrl+Alt+ArrowDown sends
			// "keydown,true-true-false-ArrowDown".
			string script = @"window.addEventListener('focus', function (event)
			{
				window.chrome.webview.postMessage('focus');
			});
			window.addEventListener('blur', function (event)
			{
				window.chrome.webview.postMessage('blur');
			});
			window.addEventListener('scroll', function (event)
			{
				window.chrome.webview.postMessage('scroll,' + window.pageXOffset + ',' + window.pageYOffset);
			});
			document.addEventListener('keydown', function (event)
			{
				window.chrome.webview.postMessage('keydown,' + event.ctrlKey + '-' + event.altKey + '-' + event.shiftKey + '-' + event.code);
			});
			document.addEventListener('mousedown', function (event)
			{
				window.chrome.webview.postMessage('mousedown');
			});
			document.addEventListener('mouseup', function (event)
			{
				window.chrome.webview.postMessage('mouseup');
			});
			document.addEventListener('mouseenter', function (event)
			{
				window.chrome.webview.postMessage('mouseenter');
			});
			document.addEventListener('contextmenu', function (event)
			{
				window.chrome.webview.postMessage('contextmenu,' + event.clientX + ',' + event.clientY);
			});";
			await CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);

			//拡張機能接続
			string[] extensionDirs = Directory.GetDirectories(PrefTool.path_dir_webview2_extensions);
			if (extensionDirs.Length > 0)
			{
				// Each subfolder is treated as one extension. The last entry GetDirectories
				// returns inside it is loaded, and an extension folder with no subfolder is
				// skipped.
				foreach (string extensionDir in extensionDirs)
				{
					string[] versionDirs = Directory.GetDirectories(extensionDir);
					if (versionDirs.Length > 0) await CoreWebView2.Profile.AddBrowserExtensionAsync(versionDirs[versionDirs.Length - 1]);
				}
			}
		}

		public void ChangePreferredColorScheme()
		{
			this.CoreWebView2.Profile.PreferredColorScheme = DefTool.browser_colorscheme;
		}

		/// <summary>
		/// Clears the profile's browsing data only when Win32api.FindProcess(false) returns
		/// IntPtr.Zero, and stores the time in PrefTool.main_browser_clear_last. Otherwise it
		/// sounds an error and reports a message.
		/// </summary>
		public async Task ClearAllBrowserDataAsync()
		{
			if (Win32api.FindProcess(false) == IntPtr.Zero)
			{
				string header = "ブラウザデータ";
				this.DispBrowserStat(header + "をクリア中");
				await this.CoreWebView2.Profile.ClearBrowsingDataAsync();
				PrefTool.main_browser_clear_last = DateTime.Now;
				this.DispBrowserStat(header + "のクリア完了");
			}
			else
			{
				Win32api.SoundError();
				this.DispBrowserStat("他にSQDNが起動しているのでデータクリアできません");
			}

		}

		private void OnCommandClick(object sender, EventArgs e)
		{
			ToolStripItem toolStripItem = (ToolStripItem)sender;
			// Items without a Tag do nothing.
			if (toolStripItem.Tag != null)
			{
				this.RunCommand((CommandType)toolStripItem.Tag);
			}
		}

		/// <summary>
		/// Navigation and paging commands go to the host through DoCommand with Constants.NLSPC as
		/// the argument; copy, search and source commands are worked out here first. Callers do not
		/// await this async void method.
		/// </summary>
		private async void RunCommand(CommandType inType)
		{
			switch (inType)
			{
				case CommandType.GoBack:
				case CommandType.GoForward:
				case CommandType.RefreshStop:
				case CommandType.AddBookmark:
				case CommandType.FirstPage:
				case CommandType.PrevPage:
				case CommandType.NextPage:
				case CommandType.LastPage:
				case CommandType.FromToday:
					this.DoCommand(inType, Constants.NLSPC);
					break;
				case CommandType.CopyText:
					Clipboard.SetDataObject(await GetSelectedTextAsync());
					break;
				case CommandType.CopyURL:
					Clipboard.SetDataObject(ToFileURL(await GetNowUriAsync()));
					break;
				// Needs a focused link with text whose href ends in "#p", digit groups of four,
				// two and two joined by hyphens, a dot and a suffix. For example "#p1234-56-78.ab"
				// becomes "#pab". Holding Ctrl copies just that fragment; otherwise it copies
				// "[[link text|#pab]]". Any failed check falls through to the error sound.
				case CommandType.CopyParagraphLink:
					string url = await GetActiveElementUriAsync();
					if (url.Length > 0)
					{
						string text = await GetActiveElementTextAsync();
						if (text.Length > 0)
						{
							var match = Regex.Match(url, @"#p\d{4}-\d{2}-\d{2}\.(.+?)$");
							if (match.Success)
							{
								url = "#p" + match.Groups[1].Value;
								Clipboard.SetDataObject((Control.ModifierKeys == Keys.Control) ? url : "[[" + text + "|" + url + "]]");
								// Leaves the switch so the error below is skipped.
								break;
							}
						}
					}
					Win32api.SoundError();
					this.DispBrowserStat("段落リンクをコピーできません");
					break;
				case CommandType.CopyPageLink:
					// Copies "[document title|page URL]".
					Clipboard.SetDataObject("[" + CoreWebView2.DocumentTitle + "|" + Source.AbsoluteUri + "]");
					break;
				case CommandType.SearchDiariesBySelectedText:
				case CommandType.SearchInternetBySelectedText:
					this.DoCommand(inType, await GetSelectedTextAsync());
					break;
				case CommandType.OpenURL:
					url = await GetNowUriAsync();
					// The generated page refers to virtual host names, so a copy with file URLs is
					// written to temp2.html and handed on instead.
					if (url == PrefTool.url_file_html)
					{
						string html = FileTool.LoadFile(PrefTool.path_file_html);
						FileTool.SaveFile(PrefTool.GetUserPath("temp2.html"), ConvertToFileURL(html));
						url = PrefTool.url_dir_user + "/temp2.html";
					}
					this.DoCommand(inType, ToFileURL(url));
					break;
				case CommandType.ViewSource:
					await this.ViewSourceAsync();
					break;
				// These commands have no action here.
				case CommandType.DisplayHistory:
					break;
				case CommandType.EditBookmark:
					break;
				case CommandType.SearchDiariesByFindTextBox:
					break;
				case CommandType.SearchInternetByFindTextBox:
					break;
	}
		}

		/// <summary>
		/// Swaps a virtual-host prefix for its file URL prefix, checking the user, parts and images
		/// prefixes in that order. Replace changes every occurrence, not just the leading one. Any
		/// other URL is returned unchanged.
		/// </summary>
		private string ToFileURL(string url)
		{
			if (url.StartsWith(PrefTool.url_dir_user))
			{
				return url.Replace(PrefTool.url_dir_user, PrefTool.fileurl_dir_user);
			}
			else if (url.StartsWith(PrefTool.url_dir_parts))
			{
				return url.Replace(PrefTool.url_dir_parts, PrefTool.fileurl_dir_parts);
			}
			else if (url.StartsWith(PrefTool.url_dir_images))
			{
				return url.Replace(PrefTool.url_dir_images, PrefTool.fileurl_dir_images);
			}
			return url;
		}

		private string ConvertToFileURL(string html)
		{
			Regex regex = new Regex(@"https://valmelin\.(image|parts|base)");
			return regex.Replace(html, m =>
			{
				switch (m.Groups[1].Value)
				{
					case "image": return PrefTool.fileurl_dir_images;
					case "parts": return PrefTool.fileurl_dir_parts;
					case "base": return PrefTool.fileurl_dir_user;
					default: return m.Value;
				}
			});
		}

		/// <summary>
		/// Marking the request handled means no new window ever opens. The target loads in this
		/// view when popups are allowed in preferences or the user started the request; otherwise
		/// it is dropped.
		/// </summary>
		private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
		{
			e.Handled = true;
			if (PrefTool.main_browser_popup || e.IsUserInitiated)
				this.CoreWebView2.Navigate(e.Uri);
		}

		private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
		{
			string targetURL = e.Uri;
			// URLs containing "valmelin/?" are application commands, not pages, so they are
			// cancelled and passed to CommandClick.
			if (targetURL.Contains("valmelin/?"))
			{
				e.Cancel = true;
				this.CommandClick(targetURL);
				skip_nav_completed = true;
			}
			else
			{
				this.browser_busy = true;
				this.EnableControls();
				// Saves the leaving page's scroll only when the current entry has no pending
				// scroll. A reload of the generated page for the same entry keeps the scroll value
				// already set.
				if (history.NowData != null && history.NowData.scroll == ScrollMode.None)
				{
					if ((data != null && data != history.NowData) || targetURL != PrefTool.url_file_html)
					{
						StoreScrollPosition();
					}
				}
				skip_nav_completed = false;
			}
		}

		private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
		{
			// Skips only the cancelled completion caused by a command URL; other failures stop
			// loading but still update history and the displays.
			if (skip_nav_completed && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
				return;
			if (!e.IsSuccess) Stop();

			string url = Source.AbsoluteUri;
			// An external page gets a new Web entry whose query is its URL. The generated page
			// pushes the pending entry, if any.
			if (url != PrefTool.url_file_html)
			{
				DisplayData webData = new DisplayData();
				webData.mode = DispMode.Web;
				webData.query = Source.AbsoluteUri;
				if (data != null && url == data.query)
				{
					// F5リロードの場合は、スクロール位置を引き継ぐ
					webData.scroll = data.scroll;
					webData.scr_y = data.scr_y;
				}
				history.Push(webData);
			}
			else
			{
				if (data != null)
				{
					history.Push(data);
				}
			}
			if (history.NowData != null)
			{
				// Stores the computed title on the history entry as well as showing it.
				DispWindowTitle(history.NowData.title = GetTitle(url));
			}
			else
			{
				DispWindowTitle(CoreWebView2.DocumentTitle);
			}
			// The address is shown only for Web entries; generated pages pass null.
			DispURL((history.NowData != null && history.NowData.mode == DispMode.Web) ? history.NowData.query : null);
			DispHit(history.NowData);
			SetTooltip(history.NowData?.query);
			ScrollTo();
			browser_busy = false;
			EnableControls();
			// Clearing data means that a later navigation not started by ShowHTML or ShowURL, such
			// as a clicked link, does not reuse this entry.
			data = null;
			DoFocus();
		}

		private void OnStatusBarTextChanged(object sender, object e)
		{
			DispBrowserStat(CoreWebView2.StatusBarText);
		}

		private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
		{
			string raw;
			try
			{
				// A message that is not a string throws ArgumentException here and is ignored.
				raw = e.TryGetWebMessageAsString();
			}
			catch (ArgumentException)
			{
				return;
			}
			if (raw == null) return;
			string[] message = raw.Split(',');
			switch (message[0])
			{
				case "focus":
					this.isFocused = true;
					break;
				case "blur":
					this.isFocused = false;
					break;
				case "scroll":
					// Page offsets can be fractional, so they are parsed as doubles and truncated;
					// a malformed message leaves the stored values as they were.
					if (message.Length >= 3 && double.TryParse(message[1], out double sx) && double.TryParse(message[2], out double sy))
					{
						this.scr_x = (int)sx;
						this.scr_y = (int)sy;
					}
					break;
				case "keydown":
					if (message.Length >= 2)
						this.OnKeyDownFromJavaScript(message[1]);
					break;
				case "mousedown":
					// A click in the page closes any open context menu before the host is told
					// about it.
					HideMenu();
					BrowserMouseDown?.Invoke();
					break;
				case "mouseenter":
					break;
				case "contextmenu":
					if (message.Length >= 3 && int.TryParse(message[1], out int cx) && int.TryParse(message[2], out int cy))
						this.ShowBrowserMenuAsync(cx, cy);
					break;
			}
		}

		/// <summary>
		/// Key strings are "ctrl-alt-shift-code" as built by the injected script. Keys are ignored
		/// while the context menu is open, and unlisted combinations fall through.
		/// </summary>
		private void OnKeyDownFromJavaScript(string keybind)
		{
			if (this.menu.Visible) return;
			switch (keybind)
			{
				case "true-false-false-ArrowLeft":
					this.RunCommand(CommandType.GoBack);
					break;
				case "true-false-false-ArrowRight":
					this.RunCommand(CommandType.GoForward);
					break;
				case "false-false-false-F6":
					this.RunCommand(CommandType.RefreshStop);
					break;
				case "true-false-false-KeyD":
					this.RunCommand(CommandType.AddBookmark);
					break;
				case "true-true-false-ArrowDown":
					this.RunCommand(CommandType.FirstPage);
					break;
				case "true-false-false-ArrowDown":
					this.RunCommand(CommandType.PrevPage);
					break;
				case "true-false-false-KeyT":
					this.RunCommand(CommandType.FromToday);
					break;
				case "true-false-false-ArrowUp":
					this.RunCommand(CommandType.NextPage);
					break;
				case "true-true-false-ArrowUp":
					this.RunCommand(CommandType.LastPage);
					break;
				case "true-true-false-KeyC":
					this.RunCommand(CommandType.CopyURL);
					break;
				case "true-true-false-KeyF":
					this.RunCommand(CommandType.SearchDiariesBySelectedText);
					break;
				case "true-false-true-KeyF":
					this.RunCommand(CommandType.SearchInternetBySelectedText);
					break;
				case "false-false-false-F9":
					this.RunCommand(CommandType.OpenURL);
					break;
				case "false-false-false-F10":
					this.RunCommand(CommandType.ViewSource);
					break;
			}
		}

		/// <summary>
		/// Called after every handled navigation completion; takes keyboard focus for the control
		/// only when the page has not reported focus.
		/// </summary>
		private void DoFocus()
		{
			if (this.isFocused) return;
			base.Focus();
		}

		/// <summary>
		/// When the focused link or page URL has "valmelin/?tag=", no menu is shown; that URL is
		/// sent to CommandClick with "tag=" changed to "caption=". Otherwise menu items are enabled
		/// from the URL, whether text is selected and the busy flag, and the menu opens at the
		/// page's client coordinates.
		/// </summary>
		private async void ShowBrowserMenuAsync(int x, int y)
		{
			string activeElementUri = await GetNowUriAsync();
			if (activeElementUri.Contains("valmelin/?tag="))
			{
				CommandClick(activeElementUri.Replace("valmelin/?tag=", "valmelin/?caption="));
			}
			else
			{
				string text = await GetSelectedTextAsync();
				this.EnableMenuItems(this.menu.Items, activeElementUri, text.Length > 0, this.browser_busy);
				menu.Show(this, new Point(x, y));
			}
		}

		private void HideMenu()
		{
			if (menu.Visible)
			{
				menu.Hide();
			}
		}

		private async Task<string> GetActiveElementUriAsync()
		{
			// ExecuteScriptAsync returns the result as JSON, so a string arrives wrapped in double
			// quotes; RemoveQuote strips them, and a non-link gives "".
			return RemoveQuote(await CoreWebView2.ExecuteScriptAsync("var elem = document.activeElement;(elem.tagName == 'A') ? elem.href:'';"));
		}

		private async Task<string> GetActiveElementTextAsync()
		{
			return RemoveQuote(await CoreWebView2.ExecuteScriptAsync("var elem = document.activeElement;(elem.tagName == 'A') ? elem.innerText:'';"));
		}

		public async Task<string> GetSelectedTextAsync()
		{
			return RemoveQuote(await CoreWebView2.ExecuteScriptAsync("document.getSelection().toString();"));
		}

		private async Task<string> GetNowUriAsync()
		{
			// The focused link wins over the page address.
			string activeElementUri = await GetActiveElementUriAsync();
			return activeElementUri.Length > 0 ? activeElementUri : Source.AbsoluteUri;
		}

		private async Task ViewSourceAsync()
		{
			// With Ctrl held on the generated page, the saved file is shown as written; otherwise
			// the live DOM is read, and Regex.Unescape turns JSON escapes such as \n and \" back
			// into characters.
			if (Control.ModifierKeys == Keys.Control && Source.AbsoluteUri == PrefTool.url_file_html)
			{
				this.ViewSource(PrefTool.path_file_html, FileTool.LoadFile(PrefTool.path_file_html));
			}
			else
			{
				string html = await CoreWebView2.ExecuteScriptAsync("document.documentElement.outerHTML");
				this.ViewSource(Source.AbsoluteUri, RemoveQuote(Regex.Unescape(html)));
			}
		}

		/// <summary>
		/// Drops the first and last characters, so "\"abc\"" gives abc. Input of two characters or
		/// fewer, such as an empty JSON string, gives an empty string.
		/// </summary>
		private string RemoveQuote(string input)
		{
			int len = input.Length;
			if (len <= 2) return string.Empty;
			return input.Substring(1, len - 2);
		}

		/// <summary>
		/// A Web entry's title becomes "[Web] " plus the page title shortened by
		/// ToolStripTool.Reduce. Another entry keeps the page title as is. An empty title falls
		/// back to the shortened URL.
		/// </summary>
		private string GetTitle(string inURL)
		{
			string result = CoreWebView2.DocumentTitle;
			if (result.Length > 0)
			{
				if (history.NowData.mode == DispMode.Web)
				{
					return string.Format("[{0}] {1}", history.NowData.mode, ToolStripTool.Reduce(result, PrefTool.main_ts_history_length_web));
				}
				return result;
			}
			return ToolStripTool.Reduce(inURL, PrefTool.main_ts_history_length_web);
		}

		/// <summary>
		/// Applies the current entry's pending scroll once and then resets it to None. Body scrolls
		/// to scr_x,scr_y. Id with scr_y 12 scrolls the element "pn12" into view. Pid uses scr_p as
		/// the element id. None, or Id with -1, goes to the top.
		/// </summary>
		public async void ScrollTo()
		{
			DisplayData theData = history.NowData;
			if (theData != null && CoreWebView2 != null)
			{
				if (theData.scroll == ScrollMode.Body)
				{
					await CoreWebView2.ExecuteScriptAsync(string.Format("window.scrollTo({0},{1});", theData.scr_x, theData.scr_y));
				}
				else if (theData.scroll == ScrollMode.Id && theData.scr_y != -1)
				{
					await CoreWebView2.ExecuteScriptAsync(string.Format("var elem = document.getElementById('pn{0}');if (elem != null) elem.scrollIntoView(true);", theData.scr_y));
				}
				else if (theData.scroll == ScrollMode.Pid)
				{
					await CoreWebView2.ExecuteScriptAsync("var elem = document.getElementById('" + theData.scr_p + "');if (elem != null) elem.scrollIntoView(true);");
				}
				else if (theData.scroll == ScrollMode.None || theData.scroll == ScrollMode.Id)
				{
					await CoreWebView2.ExecuteScriptAsync("window.scrollTo(0,0);");
				}
				theData.scroll = ScrollMode.None;
			}
		}

		/// <summary>
		/// The local data is the current history entry, not the pending field. Offsets of 0,0 store
		/// None, which makes ScrollTo go to the top.
		/// </summary>
		public void StoreScrollPosition()
		{
			if (CoreWebView2 != null && history.NowData != null)
			{
				DisplayData data = history.NowData;
				if (this.scr_x != 0 || this.scr_y != 0)
				{
					data.scroll = ScrollMode.Body;
					data.scr_x = scr_x;
					data.scr_y = scr_y;
				}
				else
				{
					data.scroll = ScrollMode.None;
				}
			}
		}

		/// <summary>
		/// The same HTML file is overwritten on every call and then loaded through its virtual URL.
		/// Scroll is stored only when a different entry is about to replace the current one.
		/// </summary>
		public void ShowHTML(string inHTML, DisplayData inData)
		{
			if (this.browser_busy)
			{
				return;
			}
			if (inData != history.NowData)
			{
				StoreScrollPosition();
			}
			this.data = inData;
			FileTool.SaveFile(PrefTool.path_file_html, inHTML);
			this.StartNavigate(PrefTool.url_file_html);
		}

		public void ShowURL(DisplayData inData)
		{
			if (this.browser_busy)
			{
				return;
			}
			// Any exception while starting navigation clears the pending entry and is logged
			// rather than thrown.
			try
			{
				if (inData != history.NowData)
				{
					StoreScrollPosition();
				}
				this.data = inData;
				this.StartNavigate(inData.query);
			}
			catch (Exception ex)
			{
				this.data = null;
				FileTool.RecordError(ex);
			}
		}

		public void StartNavigate(string inURL)
		{
			if (inURL.StartsWith("file://", StringComparison.CurrentCultureIgnoreCase))
			{
				CoreWebView2.Navigate(new Uri(inURL).LocalPath);
			}
			else
			{
				CoreWebView2.Navigate(inURL);
			}
		}

		public void StopNavigate()
		{
			Stop();
		}
	}
}
