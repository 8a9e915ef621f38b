namespace RenraVia.Plot;

/// <summary>批量打印窗口扫描前的提示文字。</summary>
public static class SheetScanner
{
    public const string NoFolder = "源文件夹不存在，请先选择要打印的 dwg 文件夹。";
}
