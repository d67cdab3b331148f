/*
 * Writes the current user's Internet Settings registry values to switch the system proxy.
 * SystemProxy.NotifyIE then tells WinINet that the settings changed and should be reloaded, so it
 * belongs after SetIEProxy. ProxyEnable is 1 only in global mode. In PAC mode it is 0 and only
 * AutoConfigURL is set.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Shadowsocks.Util
{
    public static class WinINet
    {
        private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>全局模式写 ProxyServer；PAC 模式写 AutoConfigURL；关闭时两者都清除。</summary>
        public static void SetIEProxy(bool enable, bool global, string proxyServer, string pacUrl)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettings))
            {
                key.SetValue("ProxyEnable", enable && global ? 1 : 0, RegistryValueKind.DWord);
                // DeleteValue with false does not throw when the value is absent, so turning the
                // proxy off when nothing was set still succeeds.
                if (enable && global) key.SetValue("ProxyServer", proxyServer);
                else key.DeleteValue("ProxyServer", false);
                if (enable && !global) key.SetValue("AutoConfigURL", pacUrl);
                else key.DeleteValue("AutoConfigURL", false);
            }
        }
    }

    public static class SystemProxy
    {
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;

        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        public static void NotifyIE()
        {
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
