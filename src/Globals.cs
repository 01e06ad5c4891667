/*
 * Declares the program-wide enumerations and delegate signatures in the VALMELIN namespace. It
 * holds no state or logic, so these types matter only through code that stores, compares or
 * invokes them. Most enums fix their numbers explicitly, so stored values stay stable when members
 * are added at the end.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
#pragma warning disable CS8600, CS8601, CS8602, CS8603, CS8604, CS8605

namespace VALMELIN
{
    #region 定義

    /// <summary>
    /// Each member after none is a distinct power of two from 1 to 256, so values can be combined
    /// with OR and tested with AND. For example, backup | keywords gives 65. The ushort base leaves
    /// room for flags up to 1 &lt;&lt; 15. There is no Flags attribute, so ToString on a combined
    /// value prints the number rather than the member names.
    /// </summary>
    public enum SaveOther : ushort
    {
        none = 0,
        backup = 1,
        template = 2,
        autotemp = 4,
        annual = 8,
        advbook = 16,
        bookmark = 32,
        keywords = 64,
        find = 128,
        replace = 256
    }

    /// <summary>
    /// The first four members report why a search yielded nothing, and the last three say which
    /// kind of success occurred. Keeping this order lets a single comparison, value &gt;=
    /// SuccessFind, separate success from failure.
    /// </summary>
    public enum FindResult : int
    {
        EmptyKeyword = 0,
        RegexError = 1,
        Timeout = 2,
        NoMatch = 3,
        SuccessFind = 4,
        SuccessReplaceFind = 5,
        SuccessReplaceAll = 6
    }

    public enum PWinMode : int
    {
        Pass = 0,
        Login = 1,
        Title = 2
    }

    /// <summary>
    /// Values run without gaps from 0 to 92 and are all set explicitly, so inserting a member
    /// elsewhere does not renumber existing ones. The blank lines only group related commands and
    /// have no effect on the values.
    /// </summary>
    public enum CommandType : int
    {
        GoBack = 0,
        GoForward = 1,
        DisplayHistory = 2,
        RefreshStop = 3,
        AddBookmark = 4,
        EditBookmark = 5,
        FirstPage = 6,
        PrevPage = 7,
        NextPage = 8,
        LastPage = 9,
        FromToday = 10,
        FromTheDay = 11,
        ToTheDay = 12,
        EditToday = 13,
        EditTodayEmpty = 14,
        HistoryPage = 15,
        MediaPage = 16,
        QueryPage = 17,
        SearchPage = 18,
        TagsPage = 19,
        CaptionsPage = 20,
        SelectWindow = 21,
        Option = 22,
        EditDefineFile = 23,
        Import = 24,
        Export = 25,
        ChangePW = 26,
        OptimizeDB = 27,

        CopyQuery = 28,
        CopyText = 29,
        CopyURL = 30,
        CopyParagraphLink = 31,
        CopyPageLink = 32,
        SearchDiariesBySelectedText = 33,
        SearchDiariesByFindTextBox = 34,
        SearchInternetBySelectedText = 35,
        SearchInternetByFindTextBox = 36,
        OpenURL = 37,
        ViewSource = 38,
        RemoveSearchText = 39,
        RemoveReplaceText = 40,

        InsertOption_r = 41,
        InsertOption_n = 42,
        InsertOption_w = 43,
        InsertOption_q = 44,
        InsertOption_i = 45,
        InsertOption_s = 46,
        InsertOption_m = 47,
        InsertOption_b = 48,
        InsertOption_a = 49,

        Save = 50,
        Copy = 51,
        Cut = 52,
        Paste = 53,
        Undo = 54,
        Redo = 55,

        WordWrap = 56,
        SetOuterLink = 57,
        SetInnerLink = 58,
        SetWebMediaWithout = 59,
        SetWebMediaWith = 60,
        SetLocalMediaWithout = 61,
        SetLocalMediaWith = 62,
        SetIframeWithout = 63,
        SetIframeWith = 64,
        NewTemplate = 65,
        SetEmptyTag = 66,
        Undecorate = 67,
        SetTT = 68,
        SetBold = 69,
        SetMarker = 70,
        SetItalic = 71,
        SetStrike = 72,
        SetUnderline = 73,
        SetSupScript = 74,
        SetSubScript = 75,
        SetFont = 76,
        EscapeSpecialCharacter = 77,

        FocusMainWindow = 78,
        SelectAll = 79,
        FindSelectedText = 80,
        FindText = 81,
        Find = 82,
        FindNext = 83,
        FindPrev = 84,
        ResetFind = 85,
        ReplaceText = 86,
        ReplaceAll = 87,
        ReplaceFind = 88,

        SubEdit = 89,
        SubRemove = 90,

        NewEditQuery = 91,
        NewEditQueryWO = 92,
    }

    public enum DispMode : int
    {
        通常 = 0,
        検索 = 1,
        タグ = 2,
        見出し = 3,
        メディア = 4,
        履歴 = 5,
        Web = 6,
        /// <summary>
        /// Null is an ordinary member with value 7 and is distinct from a null reference.
        /// </summary>
        Null = 7
    }

    public enum ImportMode : int
    {
        Osciroi = 0,
        wDiary = 1,
        VALMELIN_db = 2,
        VALMELIN_txt = 3
    }

    public enum EditContent : int
    {
        Diary = 0,
        Define = 1,
        Source = 2
    }

    public enum ScrollMode : int
    {
        None = 0,
        Id = 1,
        Pid = 2,
        Body = 3
    }

    public enum HolidayYear : int
    {
        EQ = 0,
        LE = 1,
        GE = 2,
        LGE = 3
    }

    public enum HolidayDay : int
    {
        NONE = 0,
        NORMAL = 1,
        MONDAY = 2,
        SPRING = 3,
        AUTUMN = 4,
        MAY4 = 5,
        MAY6 = 6,
        SEPTX = 7
    }

    /// <summary>
    /// Unlike the other enums here, these members take implicit values starting at 0, so Back is 0
    /// and Null is 32. Inserting or reordering a member renumbers every member after it, which
    /// matters to any code that stores or relies on these numbers.
    /// </summary>
    public enum IconType : int
    {
        Back,
        Forward,
        Stop,
        Refresh,
        Bookmark,
        First,
        Prev,
        Today,
        Next,
        Last,
        History,
        Window,
        Option,
        Save,
        Copy,
        Cut,
        Paste,
        Undo,
        Redo,
        WordWrap,
        Outline,
        Template,
        Tag,
        Image,
        Link,
        Deco,
        SpChar,
        Find,
        FindNext,
        FindPrev,
        ReplaceAll,
        ReplaceFind,
        Null
    }

    public enum TooltipExContentType : int
    {
        Title = 0,
        Text = 1
    }

    #endregion

    #region デリゲート

    /// <summary>
    /// These delegates pass their values directly instead of using the sender-plus-EventArgs
    /// pattern, so handlers receive plain arguments.
    /// </summary>
    public delegate void IntegerEventHandler(int inI);
    public delegate void StringEventHandler(string inS);
    public delegate void String2EventHandler(string inS1, string inS2);
    public delegate void BooleanEventHandler(bool inB);
    public delegate void CommandAndDateTimeEventHandler(CommandType inT, DateTime inD);
    public delegate void CommandEventHandler(CommandType inT, string inS);
    public delegate void DiaryEventHandler(Diary inD);
    public delegate void DisplayDataEventHandler(DisplayData inD);
    public delegate void ObjectEventHandler(object inO);
    /// <summary>
    /// If several handlers are attached, invoking this multicast delegate returns only the Point
    /// from the last handler.
    /// </summary>
    public delegate Point RetPointEventHandler();
    public delegate void ToolStripItemEventHandler(ToolStripItem inItem);
    public delegate void DateTimeEventHandler(DateTime inD);
    public delegate void NoArgEventHandler();
    public delegate string GetTableEventHandler(string inS);
    /// <summary>
    /// The diaries array is nullable, so a handler must cope with null as well as with an empty
    /// array.
    /// </summary>
    public delegate bool EnableNaviEventHandler(Diary[]? inDiaries, DisplayData inData);
    public delegate void EnableControlsEventHandler(ToolStripItemCollection inItems, string inS, bool inB1, bool inB2);
    public delegate void EditWindowEventHandler(EditWindow? inW);
    public delegate string GetDateFromIndexEventHandler(int inI);
    public delegate Diary[]? RetDiariesEventHandler();
    /// <summary>
    /// Invoking this returns a Task the raiser can await. With several handlers attached, only the
    /// last handler's Task is returned, so earlier ones are not awaited.
    /// </summary>
    public delegate System.Threading.Tasks.Task RetTaskEventHandler();

    #endregion
}
