/*
 * Turns IPv6 on or off for the whole machine by deleting or writing the Tcpip6 DisabledComponents
 * registry value through a hidden cmd.exe, and stores the choice under the "IPV6" appSettings key
 * of the exe's config file. EnableIPV6 and DisableIPV6 save the setting first and read it back,
 * then run the reg command and offer a reboot dialog. IsIPV6Enabled ignores the stored setting and
 * reads the registry directly.
 */
using AntdUI;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Windows.Forms;

public class IPV6Manager
{
    // 开启IPV6
    public static void EnableIPV6()
    {
        // The setting is written before the registry change, and the change only runs if reading
        // it back returns "true"; a failed save shows its message, and nothing else happens.
        SetConfigValue("IPV6", "true");
        if(GetConfigValue("IPV6") == "true") {
            RunCommand("reg delete \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\" /v DisabledComponents /f");
            // The registry change only takes effect after a restart; with keyboard and mask
            // closing turned off, the dialog can only be closed through its buttons.
            Modal.open(new Modal.Config((Form)null, "需要重启电脑进行生效", "是否重启?") {
                Keyboard = false,
                MaskClosable = false,
                OnOk = config => {
                    // Restarts after one second; returning true lets the modal close.
                    RunCommand("shutdown -r -t 1");
                    return true;
                }
            });
        }
    }

    // 关闭IPV6
    public static void DisableIPV6()
    {
        SetConfigValue("IPV6", "false");
        if(GetConfigValue("IPV6") == "false") {
            // Writing 255 is the only value that IsIPV6Enabled reports as disabled.
            RunCommand("reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters\" /v DisabledComponents /t REG_DWORD /d 255 /f");
            Modal.open(new Modal.Config((Form)null, "需要重启电脑进行生效", "是否重启?") {
                Keyboard = false,
                MaskClosable = false,
                OnOk = config => {
                    RunCommand("shutdown -r -t 1");
                    return true;
                }
            });
        }
    }

    // 获取IPV6状态（true=开启/false=关闭）
    public static bool IsIPV6Enabled()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\Tcpip6\\Parameters"))
            {
                if (key != null)
                {
                    object value = key.GetValue("DisabledComponents");
                    if (value != null)
                    {
                        // Only exactly 255 means off, so a value of 0 or 32 still counts as
                        // enabled.
                        return Convert.ToInt32(value) != 255;
                    }
                }
            }
        }
        catch (Exception) { }
        // A missing key, a missing value, or any exception such as denied access all report
        // enabled.
        return true;
    }

    // 配置文件读取
    private static string GetConfigValue(string key)
    {
        Configuration config = ConfigurationManager.OpenExeConfiguration(
            ConfigurationUserLevel.None);

        if (config.AppSettings.Settings[key] == null)
        {
            // The empty string matches neither "true" nor "false", so the callers skip the
            // registry change when the save failed.
            return "";
        }
        else
        {
            return config.AppSettings.Settings[key].Value;
        }
    }
    // 配置文件写入
    private static void SetConfigValue(string key, string value)
    {
        try
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(
                ConfigurationUserLevel.None);

            if (config.AppSettings.Settings[key] == null)
            {
                config.AppSettings.Settings.Add(key, value);
            }
            else
            {
                config.AppSettings.Settings[key].Value = value;
            }

            config.Save(ConfigurationSaveMode.Modified);
            // Dropping the cached section makes ConfigurationManager.AppSettings return the value
            // just saved.
            ConfigurationManager.RefreshSection("appSettings");
        }
        catch (Exception ex)
        {
            MessageBox.Show("保存IPV6设置失败: " + ex.Message);
        }
    }
    // 运行指令
    private static void RunCommand(string command)
    {
        Process p = new Process
        {
            StartInfo =
            {
                FileName = "cmd.exe",
                WorkingDirectory = ".",
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            }
        };
        p.Start();

        p.StandardInput.WriteLine(command);
        // Closing standard input ends cmd after the command runs, so WaitForExit can return.
        p.StandardInput.Close();
        p.WaitForExit();
        p.Close();
    }
}
