using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using TaldeBex.Models;

namespace TaldeBex.Services
{
    /// <summary>
    /// Hooks globais de teclado e mouse (WH_KEYBOARD_LL / WH_MOUSE_LL) numa thread própria:
    /// arrastar arquivos no Explorer com a tecla de formatos (ou de ferramentas) abre a órbita,
    /// trocar a tecla no meio do arraste troca o modo, Esc fecha, e os quatro atalhos globais
    /// disparam os seus eventos. Os eventos vêm dessa thread; as posições são pixels de tela.
    /// </summary>
    public sealed class HotkeyAndDragHook : IDisposable
    {
        private const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        private const int WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_QUIT = 0x0012;
        private const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202, WM_RBUTTONDOWN = 0x0204;
        private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_ESCAPE = 0x1B;
        private const int VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1, VK_LCONTROL = 0xA2, VK_RCONTROL = 0xA3, VK_LMENU = 0xA4, VK_RMENU = 0xA5;
        private const int SM_CXDRAG = 68, SM_CYDRAG = 69, GA_ROOT = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSLLHOOKSTRUCT { public POINT Pt; public uint MouseData, Flags, Time; public IntPtr ExtraInfo; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MSG { public IntPtr Hwnd; public uint Message; public IntPtr WParam, LParam; public uint Time; public POINT Pt; public uint Private; }

        private delegate IntPtr LowLevelProc(int nCode, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelProc proc, IntPtr module, uint threadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern int GetMessage(out MSG msg, IntPtr hwnd, uint min, uint max);
        [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(POINT pt);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, int flags);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandle(string? name);
        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();

        // The delegates are kept in fields so the GC does not collect them while Windows calls them.
        private readonly LowLevelProc _keyboardProc, _mouseProc;
        private Thread? _thread;
        private uint _threadId;
        private IntPtr _keyboardHook, _mouseHook;

        private bool _buttonDown, _downInExplorer, _dragActive, _toolMode;
        private POINT _downPoint;

        public bool Enabled { get; set; } = true;
        public TriggerKeyOption FormatTrigger { get; set; } = TriggerKeyOption.Shift;
        public TriggerKeyOption ToolTrigger { get; set; } = TriggerKeyOption.AltShift;
        public bool GlobalHotkeysEnabled { get; set; } = true;
        public string PrintHotkey { get; set; } = "Alt+S";
        public string RecordHotkey { get; set; } = "Alt+R";
        public string OcrScreenHotkey { get; set; } = "Alt+T";
        public string ClipboardActionHotkey { get; set; } = "Alt+V";

        /// <summary>(posição, modo ferramentas, é arraste)</summary>
        public event Action<Point, bool, bool>? DragTriggered;
        public event Action<Point>? DragMouseMoved;
        public event Action<Point>? DragEnded;
        public event Action<Point>? GlobalMouseDown;
        public event Action<bool>? WheelModeSwitchRequested;
        public event Action? EscapePressed;
        public event Action? ScreenCaptureRequested;
        public event Action? ScreenRecordRequested;
        public event Action? ScreenOcrRequested;
        public event Action? ClipboardActionRequested;

        public HotkeyAndDragHook()
        {
            _keyboardProc = KeyboardProc;
            _mouseProc = MouseProc;
        }

        /// <summary>
        /// Lê um atalho das configurações ("Alt+S", "Ctrl+Shift+S"): modificadores e a tecla
        /// (letra ou dígito, cujo código virtual é o próprio caractere maiúsculo). "Desativado",
        /// texto vazio, desconhecido ou sem modificador dá null: uma letra sozinha engoliria a
        /// digitação.
        /// </summary>
        internal static (bool Ctrl, bool Alt, bool Shift, int VirtualKey)? ParseHotkey(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            bool ctrl = false, alt = false, shift = false;
            int key = 0;
            foreach (var raw in text.Split('+'))
            {
                var part = raw.Trim().ToUpperInvariant();
                if (part is "CTRL" or "CONTROL") ctrl = true;
                else if (part == "ALT") alt = true;
                else if (part == "SHIFT") shift = true;
                else if (key == 0 && part.Length == 1 && char.IsAsciiLetterOrDigit(part[0])) key = part[0];
                else return null;
            }
            return key != 0 && (ctrl || alt || shift) ? (ctrl, alt, shift, key) : null;
        }

        /// <summary>A combinação deve ser exata: Shift não vale quando Alt+Shift está pressionado.</summary>
        internal static bool TriggerHeld(TriggerKeyOption trigger, bool ctrl, bool alt, bool shift) => trigger switch
        {
            TriggerKeyOption.Shift => shift && !ctrl && !alt,
            TriggerKeyOption.Ctrl => ctrl && !alt && !shift,
            TriggerKeyOption.Alt => alt && !ctrl && !shift,
            TriggerKeyOption.AltShift => alt && shift && !ctrl,
            _ => false,
        };

        /// <summary>true = órbita de ferramentas, false = de formatos, null = nenhuma tecla de gesto.</summary>
        internal bool? ResolveMode(bool ctrl, bool alt, bool shift)
            => TriggerHeld(ToolTrigger, ctrl, alt, shift) ? true
             : TriggerHeld(FormatTrigger, ctrl, alt, shift) ? false
             : null;

        public void Start()
        {
            if (_thread != null) return;
            using var ready = new ManualResetEventSlim();
            // Low-level hooks are called on the installing thread's message loop. A thread of its
            // own keeps them responsive while the UI thread is busy.
            _thread = new Thread(() =>
            {
                _threadId = GetCurrentThreadId();
                var module = GetModuleHandle(null);
                _keyboardHook = SetWindowsHookEx(WH_KEYBOARD_LL, _keyboardProc, module, 0);
                _mouseHook = SetWindowsHookEx(WH_MOUSE_LL, _mouseProc, module, 0);
                ready.Set();
                while (GetMessage(out _, IntPtr.Zero, 0, 0) > 0) { }
                if (_keyboardHook != IntPtr.Zero) UnhookWindowsHookEx(_keyboardHook);
                if (_mouseHook != IntPtr.Zero) UnhookWindowsHookEx(_mouseHook);
            }) { IsBackground = true, Name = "HotkeyAndDragHook" };
            _thread.Start();
            ready.Wait();
            if (_keyboardHook == IntPtr.Zero || _mouseHook == IntPtr.Zero)
            {
                Dispose();
                throw new InvalidOperationException("Não foi possível instalar os hooks globais de teclado e mouse.");
            }
        }

        private IntPtr KeyboardProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            // vkCode is the first field of KBDLLHOOKSTRUCT. Returning 1 swallows the key.
            if (nCode >= 0 && HandleKey(Marshal.ReadInt32(lParam), (int)wParam is WM_KEYDOWN or WM_SYSKEYDOWN))
                return (IntPtr)1;
            return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        private bool HandleKey(int vk, bool down)
        {
            var (ctrl, alt, shift) = Modifiers(vk, down);
            if (vk is VK_SHIFT or VK_CONTROL or VK_MENU or >= VK_LSHIFT and <= VK_RMENU)
            {
                if (_dragActive && ResolveMode(ctrl, alt, shift) is bool mode && mode != _toolMode)
                {
                    _toolMode = mode;
                    WheelModeSwitchRequested?.Invoke(mode);
                }
                return false;
            }
            if (!down) return false;
            if (vk == VK_ESCAPE)
            {
                _dragActive = false;
                EscapePressed?.Invoke();
                return false;
            }
            if (!GlobalHotkeysEnabled) return false;

            var pressed = (ctrl, alt, shift, vk);
            Action? hotkey = ParseHotkey(PrintHotkey) == pressed ? ScreenCaptureRequested
                : ParseHotkey(RecordHotkey) == pressed ? ScreenRecordRequested
                : ParseHotkey(OcrScreenHotkey) == pressed ? ScreenOcrRequested
                : ParseHotkey(ClipboardActionHotkey) == pressed ? ClipboardActionRequested
                : null;
            hotkey?.Invoke();
            return hotkey != null;
        }

        /// <summary>
        /// Inside the hook the key being reported is not yet in GetAsyncKeyState, so its own
        /// up/down state is taken from the event.
        /// </summary>
        private static (bool Ctrl, bool Alt, bool Shift) Modifiers(int vk = 0, bool down = false)
        {
            static bool Held(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
            bool ctrl = vk is VK_CONTROL or VK_LCONTROL or VK_RCONTROL ? down : Held(VK_CONTROL);
            bool alt = vk is VK_MENU or VK_LMENU or VK_RMENU ? down : Held(VK_MENU);
            bool shift = vk is VK_SHIFT or VK_LSHIFT or VK_RSHIFT ? down : Held(VK_SHIFT);
            return (ctrl, alt, shift);
        }

        private IntPtr MouseProc(int nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
                HandleMouse((int)wParam, Marshal.PtrToStructure<MSLLHOOKSTRUCT>(lParam).Pt);
            return CallNextHookEx(IntPtr.Zero, nCode, wParam, lParam);
        }

        private void HandleMouse(int msg, POINT pt)
        {
            var pos = new Point(pt.X, pt.Y);
            switch (msg)
            {
                case WM_LBUTTONDOWN:
                    _buttonDown = true;
                    _dragActive = false;
                    _downPoint = pt;
                    _downInExplorer = Enabled && IsExplorerFileView(pt);
                    GlobalMouseDown?.Invoke(pos);
                    break;
                case WM_RBUTTONDOWN:
                    GlobalMouseDown?.Invoke(pos);
                    break;
                case WM_MOUSEMOVE when _dragActive:
                    DragMouseMoved?.Invoke(pos);
                    break;
                case WM_MOUSEMOVE:
                    // The modifier may be pressed before or during the drag; the wheel opens on
                    // the first move past the drag threshold with a trigger held.
                    if (_buttonDown && _downInExplorer && Enabled
                        && (Math.Abs(pt.X - _downPoint.X) > GetSystemMetrics(SM_CXDRAG) || Math.Abs(pt.Y - _downPoint.Y) > GetSystemMetrics(SM_CYDRAG)))
                    {
                        var (ctrl, alt, shift) = Modifiers();
                        if (ResolveMode(ctrl, alt, shift) is bool mode)
                        {
                            _dragActive = true;
                            _toolMode = mode;
                            DragTriggered?.Invoke(pos, mode, true);
                        }
                    }
                    break;
                case WM_LBUTTONUP:
                    _buttonDown = false;
                    if (_dragActive)
                    {
                        _dragActive = false;
                        DragEnded?.Invoke(pos);
                    }
                    break;
            }
        }

        /// <summary>File view of an Explorer window or the desktop icons.</summary>
        private static bool IsExplorerFileView(POINT pt)
        {
            static string ClassOf(IntPtr hwnd)
            {
                var name = new StringBuilder(64);
                return hwnd != IntPtr.Zero && GetClassName(hwnd, name, name.Capacity) > 0 ? name.ToString() : "";
            }
            var hwnd = WindowFromPoint(pt);
            return ClassOf(hwnd) is "DirectUIHWND" or "SysListView32"
                && ClassOf(GetAncestor(hwnd, GA_ROOT)) is "CabinetWClass" or "ExploreWClass" or "Progman" or "WorkerW";
        }

        public void Dispose()
        {
            // WM_QUIT ends the hook thread's loop, which then removes both hooks.
            if (_threadId != 0) PostThreadMessage(_threadId, WM_QUIT, IntPtr.Zero, IntPtr.Zero);
            _threadId = 0;
            _thread = null;
        }
    }
}
