/// <summary>
/// Program 在開任何視窗之前呼叫：開啟 WinForms 視覺樣式，安裝資料夾的選擇視窗才會用系統佈景。
/// </summary>
public static class InstallerUI
{
    public static void Initialize() => System.Windows.Forms.Application.EnableVisualStyles();
}
