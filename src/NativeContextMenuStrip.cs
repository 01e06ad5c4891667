/*
 * Hooks the window of a drop-down menu to turn right-clicks on its items into two events. On
 * button down it remembers the item under the pointer, ignoring the first skip items; on button up
 * it reports that item through SendSourceItem, then asks ShowContextMenu for a menu and shows it
 * at the cursor. A static dictionary keeps at most one instance per window handle, so hooking a
 * handle again releases the older hook.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace VALMELIN {
/// <summary>
/// ドロップダウンの項目を右クリックしたときにコンテキストメニューを出す
/// （ドロップダウンのハンドルにAssignHandleして使う）
/// </summary>
public class NativeContextMenuStrip:NativeWindow
{
	public class ShowContextMenuEventArgs:EventArgs
	{
		/// <summary>表示するコンテキストメニュー</summary>
		public ContextMenuStrip ContextMenuToShow { get; set; }
	}
	public delegate void ShowContextMenuEventHandler( ShowContextMenuEventArgs e );

	/// <summary>表示するメニューを問い合わせる</summary>
	public event ShowContextMenuEventHandler ShowContextMenu;
	/// <summary>右クリックされた項目を知らせる</summary>
	public event ToolStripItemEventHandler SendSourceItem;

	const int WM_RBUTTONDOWN = 0x0204;
	const int WM_RBUTTONUP = 0x0205;
	/// <summary>
	/// Number of leading items that never raise the events.
	/// </summary>
	int skip;
	ToolStripItem source;
	// ドロップダウンのハンドルごとに付いているもの
	static Dictionary<IntPtr, NativeContextMenuStrip> hooked = new Dictionary<IntPtr, NativeContextMenuStrip>();
	/// <summary>
	/// The handle this instance registered, kept because Handle has already changed by the time
	/// OnHandleChange runs.
	/// </summary>
	IntPtr hookedHandle;



// 初期化

public NativeContextMenuStrip( int skip )
{
	this.skip = skip;
}



protected override void OnHandleChange()
{
	base.OnHandleChange();
	// 外れたとき（ハンドルの破棄・解放）は、付いていたハンドルの登録を消す
	NativeContextMenuStrip old;
	// The entry is removed only if it still points here, so a newer instance that took over the
	// handle stays registered.
	if( hookedHandle != IntPtr.Zero && hooked.TryGetValue( hookedHandle, out old ) && old == this ) {
		hooked.Remove( hookedHandle );
	}
	hookedHandle = Handle;
	if( Handle == IntPtr.Zero ) {
		return;
	}
	// メニューを作り直したときは、同じドロップダウンに付いていた古いものを外す
	if( hooked.TryGetValue( Handle, out old ) && old != this ) {
		// Releasing runs the old instance's own OnHandleChange, which removes its entry before
		// this one is stored.
		old.ReleaseHandle();
	}
	hooked[Handle] = this;
}



protected override void WndProc( ref Message m )
{
	// The drop-down handles the click normally first.
	base.WndProc( ref m );

	switch( m.Msg ) {
	case WM_RBUTTONDOWN:
		// 押したときの項目を覚える（Monoでは離したときにはドロップダウンが閉じている）
		source = null;
		var dropdown = Control.FromHandle( m.HWnd ) as ToolStripDropDown;
		if( dropdown != null ) {
			long lp = m.LParam.ToInt64();
			// LParam holds client x in the low 16 bits and y in the high 16; the casts to short
			// keep negative positions, so 0xFFFF becomes -1.
			var item = dropdown.GetItemAt( new Point( (short)(lp & 0xFFFF), (short)((lp >> 16) & 0xFFFF) ) );
			// 先頭のskip個（固定項目）は対象外
			if( item != null && dropdown.Items.IndexOf( item ) >= skip ) {
				source = item;
			}
		}
		break;

	case WM_RBUTTONUP:
		if( source == null ) {
			break;
		}
		SendSourceItem?.Invoke( source );
		// Cleared so a later button-up with no matching button-down does nothing.
		source = null;
		var args = new ShowContextMenuEventArgs();
		ShowContextMenu?.Invoke( args );
		if( args.ContextMenuToShow != null ) {
			// Cursor.Position is in screen coordinates, which Show(Point) expects.
			args.ContextMenuToShow.Show( Cursor.Position );
		}
		break;
	}
}



} // end of class
} // end of namespace
