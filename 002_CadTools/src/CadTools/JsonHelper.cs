using Newtonsoft.Json;
namespace CadTools;
//C# 对象和 JSON 字符串之间互相转换
internal static  class JsonHelper{
	/// <summary>
	/// Symbol writes NaN and Infinity as bare tokens, None keeps date-like strings as strings, and
	/// unknown properties are ignored.
	/// </summary>
	private static readonly JsonSerializerSettings Settings=new JsonSerializerSettings{
		Formatting=Formatting.Indented,
		FloatFormatHandling=FloatFormatHandling.Symbol,
		FloatParseHandling=FloatParseHandling.Double,
		DateParseHandling=DateParseHandling.None,
		MissingMemberHandling=MissingMemberHandling.Ignore
	};
	public static string Serialize<T>(T value){
		return JsonConvert.SerializeObject(value,Settings);
	}
	public static T Deserialize<T>(string json) where T:class{
		return JsonConvert.DeserializeObject<T>(json,Settings);
	}

}
