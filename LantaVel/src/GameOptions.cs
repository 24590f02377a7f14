/*
 * Reads and writes the game's screen and language settings in a per-user registry key. Read gives
 * windowed mode and a null resolution when values are missing. Apply copies only the options a
 * LauncherConfig actually sets, and validates resolution through ParseResolution.
 * LauncherConfig.Load uses the same check.
 */
using System;
using Microsoft.Win32;

namespace LantaVel
{
    // 遊戲端的設定以登錄機碼 HKCU\SOFTWARE\Nexon\CStrike-Online\Settings 為準；
    // 登入器在啟動遊戲前把 LauncherConfig 的值寫進去
    internal static class GameOptions
    {
        private const string KeyPath = @"SOFTWARE\Nexon\CStrike-Online\Settings";

        public struct Current
        {
            public bool Windowed;        // 登錄值 ScreenWindowed
            public string Resolution;    // "WxH"；null = 登錄沒有寫過
        }

        public static Current Read()
        {
            // These defaults survive whenever the key or a value is missing or not a DWORD.
            var cur = new Current { Windowed = true, Resolution = null };   // 預設：視窗模式
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key == null) return cur;   // 沒有登錄值
                // Only integer values count; for example 0 turns windowed mode off and any nonzero
                // value keeps it on.
                if (key.GetValue("ScreenWindowed") is int w) cur.Windowed = w != 0;
                // Both values must be positive; 1920 and 1080 become "1920x1080".
                if (key.GetValue("ScreenWidth") is int wd && key.GetValue("ScreenHeight") is int ht && wd > 0 && ht > 0)
                    cur.Resolution = $"{wd}x{ht}";
            }
            return cur;
        }

        // 解析 "寬x高"；格式不對或超出範圍回 null
        public static (int w, int h)? ParseResolution(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Lowercasing also accepts "1920X1080"; "1920x1080x1" splits into three parts and
            // returns null.
            var p = text.ToLowerInvariant().Split('x');
            // The allowed range is 640x480 to 7680x4320; "800x600" passes and "320x240" gives
            // null.
            if (p.Length == 2 && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h)
                && w >= 640 && h >= 480 && w <= 7680 && h <= 4320) return (w, h);
            return null;
        }

        public static void Apply(LauncherConfig cfg)
        {
            // Opens the key for writing, creating it when absent.
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("Language", cfg.Language ?? "tw", RegistryValueKind.String);
                // A null Windowed leaves the stored value untouched.
                if (cfg.Windowed is bool w) key.SetValue("ScreenWindowed", w ? 1 : 0, RegistryValueKind.DWord);
                // A null or invalid resolution leaves the stored width and height unchanged.
                if (ParseResolution(cfg.Resolution) is var r && r.HasValue)
                {
                    key.SetValue("ScreenWidth",  r.Value.w, RegistryValueKind.DWord);
                    key.SetValue("ScreenHeight", r.Value.h, RegistryValueKind.DWord);
                }
                // 沒有引擎 DLL 設定時補上預設的 hw.dll
                if (key.GetValue("EngineDLL") == null)
                    key.SetValue("EngineDLL", "hw.dll", RegistryValueKind.String);
            }
        }
    }
}
