/*
 * Static helpers for file dialogs, text loading and saving, backups, shell deletion and error
 * logging. Setup stores the main window, which serves as owner handle for the shell delete and as
 * the thread target for error reports, and seeds the folder that MySelectFolder opens in. LoadFile
 * reads raw bytes, DetectEncode turns them into an index from a byte-order mark or from
 * byte-pattern heuristics, and GetEncode maps that index to an Encoding. Failures are routed
 * through RecordError, which appends to a log file and shows the message through DispError
 * subscribers or in a message box.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace VALMELIN {



internal class FileTool
{
/// <summary>
/// Null until Setup runs; RecordError then skips thread marshalling, and MoveFilesToTrash would
/// fail on Handle.
/// </summary>
private static MainWindow mWin;
/// <summary>
/// Remembers the last folder picked, so each MySelectFolder dialog reopens where the previous one
/// ended.
/// </summary>
private static string selected_path;


public static void Setup( MainWindow inWin )
{
	mWin = inWin;
	selected_path = Environment.GetFolderPath( Environment.SpecialFolder.Personal );
}



public static string MyOpenFileDialog( string name, string filter, string folder )
{
	var dlg = new OpenFileDialog();

	dlg.FileName = name;
	dlg.InitialDirectory = folder;
	dlg.Filter = filter;

	if( dlg.ShowDialog() != DialogResult.OK ) {
		return null;
	} else {
		return dlg.FileName;
	}
}



public static string MyOpenFileDialog(
		string filter,
		string folder )
{
	return MyOpenFileDialog( string.Empty, filter, folder );
}



public static string MyOpenFileDialog( string filter )
{
	return MyOpenFileDialog( filter, Constants.NLSPC );
}



/// <summary>
/// index is in and out: it preselects the filter, receives the filter the user ended on, and is set
/// to 0 on cancel so callers can tell no choice was made.
/// </summary>
public static string MySaveFileDialog(
		string name,
		string folder,
		string filter,
		ref int index )
{
	var dlg = new SaveFileDialog();

	dlg.InitialDirectory = folder;
	dlg.Filter = filter;
	dlg.FileName = name;
	dlg.FilterIndex = index;

	if( dlg.ShowDialog() == DialogResult.OK ) {
		index = dlg.FilterIndex;
		return dlg.FileName;
	}
	index = 0;
	return null;
}



public static string MySelectFolder( bool create )
{
	var dlg = new FolderBrowserDialog();

	dlg.SelectedPath = selected_path;
	dlg.ShowNewFolderButton = create;

	if( dlg.ShowDialog() != DialogResult.OK ) {
		return null;
	}
	return selected_path = dlg.SelectedPath;
}



// write

public static bool SaveFile( string inPath, string inText )
{
	// Overwrites any existing file; StreamWriter with Encoding.UTF8 writes a byte-order mark
	// first. Any exception is logged and turned into false.
	try {
		using( var stream = new StreamWriter(inPath, false, Encoding.UTF8) ) {
			stream.Write( inText );
			stream.Close();
		}
		return true;
	}
	catch( Exception e ) {
		RecordError( e );
		return false;
	}
}



// read

public static string LoadFile( string inPath )
{
	// A missing file or any read or decode exception yields Constants.NLSPC instead of throwing.
	if( File.Exists(inPath) ) {
		try {
			using( var stream = new FileStream( inPath, FileMode.Open, FileAccess.Read ) ) {
				var bytes = new byte[stream.Length];
				stream.Read( bytes, 0, bytes.Length );

				bool withBOM;
				var encode = GetEncode( DetectEncode(bytes, out withBOM) );
				// Only a mark found by DetectEncodeFromBOM is stripped: as many leading bytes are
				// skipped as the chosen encoding's preamble reports.
				if( withBOM ) {
					int bom = encode.GetPreamble().Length;
					return encode.GetString( bytes, bom, bytes.Length-bom );
				}
				return encode.GetString( bytes );
			}
		}
		catch {
		}
	}
	return Constants.NLSPC;
}



static Encoding GetEncode( int index )
{
	// Positions match the indices DetectEncode returns, 0 to 8; the -1 at index 1 selects the
	// fallback below, a UTF8Encoding built without a byte-order mark.
	int[] encodes = { 65001, -1, 1200, 1201, 12000, 12001, 932, 50220, 51932 };
	var codepage = encodes[index];

	if( codepage > 0 ) {
		return Encoding.GetEncoding( codepage );
	}
	return new UTF8Encoding( false );
}



/// <summary>
/// Tests run in a fixed order: empty input gives 6, then a leading mark, then escape sequences (7),
/// then pure 7-bit text (6). Otherwise the three multibyte checks are scored, and a count strictly
/// above both others wins. Counts are compared even for a check that returned false, using the hits
/// gathered before it stopped. Example: utf8Hits 6, sjisHits 4 and eucHits 0 give 1, or 0 when a
/// mark appears inside the text. Tied counts such as 6 and 6 fall through to 6.
/// </summary>
static int DetectEncode( byte[] bytes, out bool existsBOM )
{
	existsBOM = false;
	if( bytes.Length == 0 ) {
		return 6;
	}

	int index;
	if( -1 != (index=DetectEncodeFromBOM(bytes)) ) {
		existsBOM = true;
		return index;
	}

	if( IsJis(bytes) ) { return 7; }
	if( IsAscii(bytes) ) { return 6; }

	int sjisHits, eucHits, utf8Hits;
	bool innerBOM;	// 先頭のBOMは上で調べたので、これは途中にあるBOM
	var utf8   = IsUTF8( bytes, out utf8Hits, out innerBOM );
	var sjis   = IsShiftJis( bytes, out sjisHits );
	var euc    = IsEUC( bytes, out eucHits );

	if( utf8 || sjis || euc ) {
		if(  eucHits > sjisHits &&  eucHits > utf8Hits ) { return 8; }
		if( sjisHits >  eucHits && sjisHits > utf8Hits ) { return 6; }
		if( utf8Hits >  eucHits && utf8Hits > sjisHits ) { return innerBOM? 0: 1; }
	}
	return 6;
}



/// <summary>
/// The four-byte FF FE 00 00 form is tested inside the FF FE branch so it wins over the two-byte
/// form; -1 means no mark was found.
/// </summary>
static int DetectEncodeFromBOM( byte[] bytes )
{
	if( bytes.Length < 2 ) {
		return -1;
	}
	if( bytes[0] == 0xFE && bytes[1] == 0xFF ) {
		return 3;
	}
	if( bytes[0] == 0xFF && bytes[1] == 0xFE ) {
		if( 4<=bytes.Length && bytes[2] == 0x00 && bytes[3] == 0x00 ) {
			return 4;
		}
		return 2;
	}
	if( bytes.Length < 3 ) {
		return -1;
	}
	if( bytes[0] == 0xEF && bytes[1] == 0xBB && bytes[2] == 0xBF ) {
		return 0;
	}
	if( bytes.Length < 4 ) {
		return -1;
	}
	if( bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0xFE && bytes[3] == 0xFF ) {
		return 5;
	}
	return -1;
}



/// <summary>
/// Any byte above 0x7F rejects at once. The first listed escape sequence found anywhere returns
/// true, and the bounds let a sequence end on the last byte.
/// </summary>
static bool IsJis( byte[] bytes )
{
	int len = bytes.Length;
	for( int i=0; i<len; ++i ) {
		byte b1 = bytes[i];
		if( b1 > 0x7F ) {
			return false;
		}

		if( i < len-2 ) {
			byte b2 = bytes[i+1];
			byte b3 = bytes[i+2];

			if( b1 == 0x1b && b2 == 0x28 && b3 == 0x42 ) { // ESC ( B
				return true;
			}
			if( b1 == 0x1b && b2 == 0x28 && b3 == 0x4a ) { // ESC ( J
				return true;
			}
			if( b1 == 0x1b && b2 == 0x28 && b3 == 0x49 ) { // ESC ( I
				return true;
			}
			if( b1 == 0x1b && b2 == 0x24 && b3 == 0x40 ) { // ESC $ @
				return true;
			}
			if( b1 == 0x1b && b2 == 0x24 && b3 == 0x42 ) { // ESC $ B
				return true;
			}
		}
		if( i < len-3 ) {
			byte b2 = bytes[i+1];
			byte b3 = bytes[i+2];
			byte b4 = bytes[i+3];

			if( b1 == 0x1b && b2 == 0x24 && b3 == 0x28 && b4 == 0x44 ) { // ESC $ ( D
				return true;
			}
		}
		if( i < len-5 ) {
			byte b2 = bytes[i+1];
			byte b3 = bytes[i+2];
			byte b4 = bytes[i+3];
			byte b5 = bytes[i+4];
			byte b6 = bytes[i+5];

			if( b1 == 0x1b && b2 == 0x26 && b3 == 0x40 && b4 == 0x1b && b5 == 0x24 && b6 == 0x42 ) { // ESC & @ ESC $ B
				return true;
			}
		}
	}
	return false;
}



static bool IsAscii( byte[] bytes )
{
	int len = bytes.Length;
	for( int i=0; i<len; ++i ) {
		if( bytes[i] > 0x7F ) {
			return false;
		}
	}
	return true;
}



/// <summary>
/// High bytes A1–DF pass as single bytes and are not counted. Any other high byte must be a lead in
/// 81–9F or E0–FC followed by a trail in 40–7E or 80–FC, adding 2. For example, 82 A0 adds 2. A
/// high byte in the final position passes uncounted.
/// </summary>
static bool IsShiftJis( byte[] bytes, out int hitSJIS )
{
	int len = bytes.Length;
	hitSJIS = 0;

	for( int i=0; i<len; ++i ) {
		byte b1 = bytes[i];

		if( 0x7F < b1 ) {
			if( b1 < 0xa1 || 0xdf < b1 ) {
				if( i < len-1 ) {
					byte b2 = bytes[i+1];

					if( (0x81<=b1 && b1<=0x9F) || (0xE0<=b1 && b1<=0xFC) ) {
						if( (0x40<=b2 && b2<=0x7E) || (0x80<=b2 && b2<=0xFC) ) {
							++i;
							hitSJIS += 2;
						} else {
							return false;
						}
					} else {
						return false;
					}
				}
			}
		}
	}
	return true;
}



/// <summary>
/// Pairs with both bytes in A1–FE, or 8E followed by A1–DF, add 2, and 8F followed by two bytes in
/// A1–FE adds 3. A high byte fitting none of these is rejected, except in the final position, where
/// it passes uncounted.
/// </summary>
static bool IsEUC( byte[] bytes, out int hitEUC )
{
	int len = bytes.Length;
	hitEUC = 0;

	for( int i=0; i<len; ++i ) {
		byte b1 = bytes[i];

		if( b1 > 0x7F ) {
			if( i < len-1 ) {
				byte b2 = bytes[i+1];

				if( 0xa1<=b1 && b1<=0xfe && 0xa1<=b2 && b2<=0xfe ) {
					++i;
					hitEUC += 2;
				} else if( b1==0x8e && 0xa1<=b2 && b2<=0xdf ) {
					++i;
					hitEUC += 2;
				} else if( i < len-2 ) {
					byte b3 = bytes[i+2];

					if( b1==0x8f && (0xa1<=b2 && b2<=0xfe && 0xa1<=b3 && b3<=0xfe) ) {
						i += 2;
						hitEUC += 3;
					} else {
						return false;
					}
				} else {
					return false;
				}
			}
		}
	}
	return true;
}



/// <summary>
/// Adds 2, 3 or 4 per matched sequence. EF BB BF is tested before the general three-byte form so
/// that a mark inside the text sets existsBOM. A high byte matching no pattern makes this return
/// false only when exactly three bytes remain from it. Otherwise it is passed over without
/// counting.
/// </summary>
static bool IsUTF8( byte[] bytes, out int hitUTF8, out bool existsBOM )
{
	int len = bytes.Length;
	hitUTF8 = 0;
	existsBOM = false;

	for( int i=0; i<len; ++i ) {
		byte b1 = bytes[i];

		if( b1 > 0x7F ) {
			if( i < len-1 ) {
				byte b2 = bytes[i+1];

				if( (0xC0<=b1 && b1<=0xDF) && (0x80<=b2 && b2<=0xBF) ) {
					++i;
					hitUTF8 += 2;
				} else if( i < len-2 ) {
					byte b3 = bytes[i+2];

					if( b1==0xEF && b2==0xBB && b3==0xBF ) {
						existsBOM = true;
						i += 2;
						hitUTF8 += 3;
					} else if( (0xE0<=b1 && b1<=0xEF) && (0x80<=b2 && b2<=0xBF) && (0x80<=b3 && b3<=0xBF) ) {
						i += 2;
						hitUTF8 += 3;
					} else if( i < len-3 ) {
						byte b4 = bytes[i+3];

						if( (0xF0<=b1 && b1<=0xF7) && (0x80<=b2 && b2<=0xBF) && (0x80<=b3 && b3<=0xBF) && (0x80<=b4 && b4<=0xBF) ) {
							i += 3;
							hitUTF8 += 4;
						}
					} else {
						return false;
					}
				}
			}
		}
	}
	return true;
}



// move or create file

public static void MoveFilesToTrash( string files )
{
	// FO_DELETE with FOF_ALLOWUNDO asks the Windows shell to send the files to the recycle bin;
	// mWin must already be set by Setup.
	var st = new ShellFile.SHFILEOPSTRUCT();
	st.hwnd = mWin.Handle;
	st.wFunc = ShellFile.FOFunc.FO_DELETE;
	st.pFrom = files;
	st.pTo = null;
	st.fFlags = ShellFile.FOFlags.FOF_ALLOWUNDO;
	st.fAnyOperationsAborted = false;
	st.hNameMappings = IntPtr.Zero;
	st.lpszProgressTitle = "ファイルをゴミ箱へ移動中";

	ShellFile.SHFileOperation( ref st );
}



/// <summary>
/// The backup is the same path with its extension replaced; nothing happens if the source is
/// missing, and exceptions from the file calls propagate.
/// </summary>
public static void CreateBackup( string inPath, string inExt, bool isMove )
{
	if( File.Exists(inPath) ) {
		string dest = Path.ChangeExtension( inPath, inExt );
		if( isMove ) {
			// File.Move throws when the destination exists, so any older backup is deleted first.
			File.Delete( dest );
			File.Move( inPath, dest );
		} else {
			File.Copy( inPath, dest, true );
		}
	}
}



// exception

public static event StringEventHandler DispError;

/// <summary>
/// When called off the main window's thread, the work is marshalled onto it with Invoke; before
/// Setup runs, it executes on the caller's thread.
/// </summary>
public static void RecordError( Exception e, string info )
// info: エラー時の状況 + 再現方法等のアドバイス
{
	if( mWin != null && mWin.InvokeRequired ) {
		mWin.Invoke( new MethodInvoker(
			() => {
				_RecordError( e, info );
			}
		) );
	} else {
		_RecordError( e, info );
	}
}



static void _RecordError( Exception e, string info )
// info: エラー時の状況 + 再現方法等のアドバイス
{
	string s = "(" + e.GetType()+") "+ e.Message + "\n\n" + e.StackTrace + "\n" + info;
	s = s.Trim();

	File.AppendAllText( PrefTool.path_file_errlog, 
			string.Format( "■■■ 発生日時 {0} ■■■\n\n{1}\n\n", DateTime.Now, s )
	);

	var head = "[例外エラー] ";
	// Subscribers get only a one-line message with CR, LF and tab replaced; without subscribers,
	// the full text including the stack trace is shown in a message box.
	if( DispError != null ) {
		DispError( head + Regex.Replace(e.Message, @"\r|\n|\t", Constants.NLSPC) );
	} else {
		MessageBox.Show( s, head + Constants.prefID, MessageBoxButtons.OK, MessageBoxIcon.Error );
	}
}



public static void RecordError( Exception e )
{
	RecordError( e, Constants.NLSPC );
}



} // end of class
} // end of namespace
