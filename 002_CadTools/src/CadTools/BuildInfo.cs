/*
 * Supplies build identification: a fixed release tag and flavor text, and DescribeBuild, which
 * joins five resource strings with the running AutoCAD version from AcadVersion, in that order.
 */
namespace CadTools;

internal static class BuildInfo
{
    //发版时改这里
	public const string Version = "v86";

	public static string AcadVersion {
		get {
			try {
				return Autodesk.AutoCAD.ApplicationServices.Core.Application.Version?.ToString() ?? Resources.Strings.ns();
			} catch {
				return Resources.Strings.ns();
			}
		}
	}
	//	AcadVersion 返回当前 AutoCAD 的版本号字符串，获取失败时返回默认文字。
 		
	public const string Flavor = "net8 版（给 AutoCAD 2025-2027）";

	public static string DescribeBuild() 
		=> Resources.Strings.nT() + Resources.Strings.nt() + Resources.Strings.u() + Resources.Strings.nU() + Resources.Strings.nu() + AcadVersion;
}
