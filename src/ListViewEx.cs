using System;
using System.Windows.Forms;

namespace VALMELIN {
/// <summary>
/// オプション設定の一覧表示用リストビュー
/// </summary>
public class ListViewEx:ListView
{
} // end of class
} // end of namespace
