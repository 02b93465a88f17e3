/*
 * Wraps user32 and dwmapi calls for two jobs: changing a window's extended style, and judging
 * whether the foreground window is a game that has taken the mouse. ApplyStyle writes a new
 * extended style and then has the frame redrawn, while RestoreBits puts back only the masked bits
 * from an earlier value. Playing first requires a hidden cursor, then filters the foreground
 * process by a name list and Policy checks, and finally requires either a game install path or a
 * near-full-screen window. Player carries one window's handle, process id and title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
internal static class Win {
 /// <summary>
 /// GwlExStyle is the extended-style index, and Mask is the bitwise OR of NoActivate, Layered and
 /// Transparent (0x08000000|0x80000|0x20).
 /// </summary>
 internal const int GwlExStyle=-20, Layered=0x80000, Transparent=32, NoActivate=0x08000000, Mask=0x08080020;
 [DllImport("user32.dll")] internal static extern bool EnumWindows(Callback cb,IntPtr data); [DllImport("user32.dll")] internal static extern bool IsWindow(IntPtr h); [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr h);
 [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern int GetWindowText(IntPtr h,StringBuilder s,int n); [DllImport("user32.dll",CharSet=CharSet.Unicode)] internal static extern int GetClassName(IntPtr h,StringBuilder s,int n);
 [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr h,out uint pid);
 [DllImport("user32.dll",EntryPoint="GetWindowLongW")] internal static extern int GetWindowLong(IntPtr h,int n); [DllImport("user32.dll",EntryPoint="SetWindowLongW",SetLastError=true)] internal static extern int SetWindowLong(IntPtr h,int n,int value);
 [DllImport("user32.dll")] internal static extern bool SetLayeredWindowAttributes(IntPtr h,uint color,byte alpha,uint flags);
 [DllImport("dwmapi.dll")] internal static extern int DwmSetWindowAttribute(IntPtr h,int attr,ref int value,int size);
 /// <summary>
 /// EnumWindows keeps calling this delegate while it returns true, and stops at the first false.
 /// </summary>
 internal delegate bool Callback(IntPtr h,IntPtr data);
 /// <summary>
 /// The flags are no-zorder, no-size, no-move, frame-changed and no-activate. Together they make
 /// Windows apply the new style without moving the window or giving it focus.
 /// </summary>
 internal static void ApplyStyle(IntPtr h,int style){SetWindowLong(h,GwlExStyle,style);SetWindowPos(h,IntPtr.Zero,0,0,0,0,0x0004|0x0001|0x0002|0x0020|0x0010);}
 /// <summary>
 /// Size must be set to the struct's size before GetCursorInfo is called. Playing does this.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)] internal struct CursorInfo {public int Size; public int Flags; public IntPtr Cursor; public Point Position;}
 [StructLayout(LayoutKind.Sequential)] internal struct Point {public int X,Y;}
 [StructLayout(LayoutKind.Sequential)] internal struct Rect {public int Left,Top,Right,Bottom;}
 [DllImport("user32.dll")] internal static extern bool GetCursorInfo(ref CursorInfo info);
 [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
 [DllImport("user32.dll")] internal static extern bool GetWindowRect(IntPtr h,out Rect rect);
 [DllImport("user32.dll")] internal static extern bool GetClipCursor(out Rect rect);
 /// <summary>
 /// Any exception returns false. The cursor must be readable and its Flags zero, meaning hidden,
 /// before any other check runs. The cursor counts as centred within 18 px of the client centre:
 /// with a 1920x1080 client at (0,0), the centre is (960,540), and a cursor at (970,530) qualifies.
 /// Borderless means at least 90% of the working area on both axes, so a 1920x1040 area needs
 /// 1728x936. If MainModule throws, the path test counts as false. Title stays empty on every early
 /// false.
 /// </summary>
 internal static bool Playing(bool cautious,out string title){title="";CursorInfo c=new CursorInfo{Size=Marshal.SizeOf(typeof(CursorInfo))};bool cursor=GetCursorInfo(ref c);Rect clip;bool clipKnown=GetClipCursor(out clip);Rectangle v=SystemInformation.VirtualScreen;bool cursorIsConfined=clip.Left>v.Left||clip.Top>v.Top||clip.Right<v.Right||clip.Bottom<v.Bottom;if(!cursor||c.Flags!=0)return false;IntPtr h=GetForegroundWindow();if(h==IntPtr.Zero)return false;try{uint pid=Pid(h);if((int)pid==Process.GetCurrentProcess().Id)return false;using(Process p=Process.GetProcessById((int)pid)){string name=p.ProcessName.ToLowerInvariant();if(new List<string>{"chrome","msedge","firefox","opera","explorer","discord","steamwebhelper","vlc","mpv","codex","applicationframehost"}.Contains(name))return false;if(Policy.IsSatisfactory(name,Title(h))){Rect client;Point origin=default(Point);if(!GetClientRect(h,out client)||!ClientToScreen(h,ref origin))return false;int cx=origin.X+(client.Right-client.Left)/2,cy=origin.Y+(client.Bottom-client.Top)/2;bool centered=Math.Abs(c.Position.X-cx)<=18&&Math.Abs(c.Position.Y-cy)<=18;title="Satisfactory · curseur centré";return Policy.SatisfactoryAllowsLock(cursor,c.Flags,centered);}if(!Policy.CursorAllowsLock(cursor,c.Flags,cautious,clipKnown,cursorIsConfined))return false;bool isNativeGame=false;try{string file=p.MainModule.FileName.ToLowerInvariant();isNativeGame=file.Contains(@"\steamapps\common\")||file.Contains(@"\epic games\")||name.Contains("factorygame")||name.Contains("satisfactory");}catch{}Rect rect;bool borderless=false;if(GetWindowRect(h,out rect)){Rectangle s=Screen.FromHandle(h).WorkingArea;borderless=(rect.Right-rect.Left)>=s.Width*.9&&(rect.Bottom-rect.Top)>=s.Height*.9;}if(!isNativeGame&&!borderless)return false;title=Title(h);return true;}}catch{return false;}}
 internal static string Title(IntPtr h){StringBuilder b=new StringBuilder(1024);GetWindowText(h,b,b.Capacity);return b.ToString();}internal static uint Pid(IntPtr h){uint p;GetWindowThreadProcessId(h,out p);return p;}
 /// <summary>
 /// Masked bits come from original and all other bits from current. For example, current 0x08080028
 /// with original 0x8 gives 0x8.
 /// </summary>
 internal static int RestoreBits(int current,int original){return(current&~Mask)|(original&Mask);}
 /// <summary>
 /// Bit 0x8 of the extended style marks a topmost window. A candidate must also have "twitch" in its
 /// title, any case, the Chrome_WidgetWin_1 class, and run in a process named chrome.
 /// </summary>
 internal static bool Candidate(IntPtr h){if(!IsWindowVisible(h)||(GetWindowLong(h,GwlExStyle)&8)==0)return false;if(Title(h).IndexOf("twitch",StringComparison.OrdinalIgnoreCase)<0)return false;StringBuilder c=new StringBuilder(256);GetClassName(h,c,c.Capacity);if(c.ToString()!="Chrome_WidgetWin_1")return false;try{return Process.GetProcessById((int)Pid(h)).ProcessName.Equals("chrome",StringComparison.OrdinalIgnoreCase);}catch{return false;}}
 [DllImport("user32.dll")] internal static extern bool RegisterHotKey(IntPtr h,int id,uint modifiers,uint key);
 [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr h,int id);
 [DllImport("user32.dll")] internal static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int w,int height,uint flags);
 [DllImport("user32.dll")] internal static extern bool GetClientRect(IntPtr h,out Rect rect);
 [DllImport("user32.dll")] internal static extern bool ClientToScreen(IntPtr h,ref Point point);
}
/// <summary>
/// ToString returns Title, so a list control that shows this object displays the window title.
/// </summary>
internal sealed class Player{internal IntPtr Handle;internal uint Pid;internal string Title;public override string ToString(){return Title;}}
