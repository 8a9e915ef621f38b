namespace RenraVia;

internal static class Constants
{
    /// <summary>面板的操作说明文档，构建时复制到 RenraVia.dll 同级目录。</summary>
    public const string DocFile = "操作说明.txt";
}
