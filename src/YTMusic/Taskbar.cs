/*
 * Drives the window's taskbar thumbnail toolbar and progress bar through the shell's ITaskbarList3
 * COM interface. The owning window passes its messages to Handle. The registered
 * TaskbarButtonCreated message triggers adding the three buttons, and button clicks come back as
 * their ids. Update keeps the play/pause button and the progress state in step with playback,
 * creating the COM object lazily and retrying after a failure.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace YTMusic;

// Taskbar thumb-toolbar (prev / play-pause / next) + progress state, delivered
// via ITaskbarList3 once Explorer announces TaskbarButtonCreated.
internal sealed partial class Taskbar
{
    public const int IdPrev = 1, IdToggle = 2, IdNext = 3;
    /// <summary>
    /// A registered message id is assigned at run time, so it is looked up by name rather than
    /// fixed.
    /// </summary>
    private static readonly int WM_TaskbarButtonCreated =
        RegisterWindowMessage("TaskbarButtonCreated");

    private readonly IntPtr _hwnd;
    private ITaskbarList3? _tb;
    private bool _added, _playing;
    /// <summary>
    /// Icon handles are created once per instance and reused for every add and update.
    /// </summary>
    private readonly IntPtr _icPrev = Glyph("prev"), _icPlay = Glyph("play"), _icPause = Glyph("pause"), _icNext = Glyph("next");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int RegisterWindowMessage(string msg);

    public Taskbar(IntPtr hwnd) => _hwnd = hwnd;

    public int Handle(ref Message m)
    {
        // Explorer sends this message again after it restarts, when the old buttons are gone, so
        // _added is reset to force a fresh add.
        if (m.Msg == WM_TaskbarButtonCreated) { _added = false; Init(); return 0; }
        // A thumb-button click arrives as a command message whose low word is the iId set in Btn
        // (1 to 3); 0 means the message was not a button click.
        if (m.Msg == 0x0111 && ((long)m.WParam >> 16 & 0xffff) == 0x1800) return (int)((long)m.WParam & 0xffff);
        return 0;
    }

    private void Init()
    {
        try
        {
            _tb ??= (ITaskbarList3)new TaskbarList();
            _tb.HrInit();
            // Thumb buttons can be added only once per taskbar button, so later changes go through
            // ThumbBarUpdateButtons instead.
            if (_added) return;
            _tb.ThumbBarAddButtons(_hwnd, 3, Buttons());
            _added = true;
        }
        catch { _tb = null; }
    }

    private THUMBBUTTON[] Buttons() => new[]
    {
        Btn(IdPrev, _icPrev, "Previous"),
        Btn(IdToggle, _playing ? _icPause : _icPlay, _playing ? "Pause" : "Play"),
        Btn(IdNext, _icNext, "Next"),
    };

    private static THUMBBUTTON Btn(int id, IntPtr icon, string tip) => new()
    {
        dwMask = 14, iId = (uint)id, hIcon = icon, szTip = tip, dwFlags = 0
    };

    public void Update(bool loaded, bool playing, double pos, double dur)
    {
        if (_tb == null) Init();
        if (_tb == null) return;
        try
        {
            // _playing is stored even before the buttons are added, so the first add shows the
            // matching icon.
            if (playing != _playing) { _playing = playing; if (_added) _tb.ThumbBarUpdateButtons(_hwnd, 3, Buttons()); }
            // With nothing loaded or no duration, the progress state is cleared and no value is
            // sent, so a zero total never reaches SetProgressValue.
            if (!loaded || dur <= 0) { _tb.SetProgressState(_hwnd, 0); return; }
            _tb.SetProgressState(_hwnd, playing ? 2 /*NORMAL*/ : 8 /*PAUSED*/);
            // Seconds are scaled to milliseconds: pos 65.5 and dur 200 give 65500 of 200000.
            // Math.Max keeps a negative position at 0 before the cast to ulong.
            _tb.SetProgressValue(_hwnd, (ulong)Math.Max(0, pos * 1000), (ulong)(dur * 1000));
        }
        catch { }
    }

    // 20x20 white glyphs for the thumb-toolbar buttons.
    private static IntPtr Glyph(string kind)
    {
        using var bmp = new Bitmap(20, 20);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.Transparent);
        using var br = new SolidBrush(Color.White);
        // Any other kind leaves the bitmap blank, which gives a transparent icon.
        switch (kind)
        {
            case "play": g.FillPolygon(br, new PointF[] { new(6, 4), new(6, 16), new(16, 10) }); break;
            case "pause": g.FillRectangle(br, 5, 4, 3.5f, 12); g.FillRectangle(br, 11.5f, 4, 3.5f, 12); break;
            case "prev": g.FillRectangle(br, 4, 4, 2.5f, 12); g.FillPolygon(br, new PointF[] { new(16, 4), new(16, 16), new(7, 10) }); break;
            case "next": g.FillRectangle(br, 13.5f, 4, 2.5f, 12); g.FillPolygon(br, new PointF[] { new(4, 4), new(4, 16), new(13, 10) }); break;
        }
        return bmp.GetHicon();
    }

    // --- COM interop -------------------------------------------------

    [ComImport, Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
    private class TaskbarList { }

    [ComImport, Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITaskbarList3
    {
        /// <summary>
        /// These methods must stay in this vtable order, including the unused ones inherited from
        /// ITaskbarList and ITaskbarList2, because COM calls go by slot position.
        /// </summary>
        void HrInit();
        void AddTab(IntPtr h);
        void DeleteTab(IntPtr h);
        void ActivateTab(IntPtr h);
        void SetActiveAlt(IntPtr h);
        void MarkFullscreenWindow(IntPtr h, [MarshalAs(UnmanagedType.Bool)] bool full);
        void SetProgressValue(IntPtr h, ulong done, ulong total);
        void SetProgressState(IntPtr h, int flags);
        void RegisterTab(IntPtr tab, IntPtr main);
        void UnregisterTab(IntPtr tab);
        void SetTabOrder(IntPtr tab, IntPtr before);
        void SetTabActive(IntPtr tab, IntPtr main, uint reserved);
        void ThumbBarAddButtons(IntPtr h, uint count, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] buttons);
        void ThumbBarUpdateButtons(IntPtr h, uint count, [MarshalAs(UnmanagedType.LPArray)] THUMBBUTTON[] buttons);
        void ThumbBarSetImageList(IntPtr h, IntPtr himl);
        void SetOverlayIcon(IntPtr h, IntPtr icon, [MarshalAs(UnmanagedType.LPWStr)] string desc);
        void SetThumbnailTooltip(IntPtr h, [MarshalAs(UnmanagedType.LPWStr)] string tip);
        void SetThumbnailClip(IntPtr h, IntPtr clip);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct THUMBBUTTON
    {
        /// <summary>
        /// Field order and the 260-character Unicode tip must match the native struct for array
        /// marshalling; iBitmap stays 0 because icons are used instead.
        /// </summary>
        public uint dwMask, iId, iBitmap;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szTip;
        public uint dwFlags;
    }
}
