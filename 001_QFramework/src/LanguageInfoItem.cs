/*
 * Holds one row of the language table, with each supported language's text in its own field.
 * GetText turns a LanguageType into a column name through LanguageCodeMapper and picks that field.
 * An unknown column name gives null.
 */
using Newtonsoft.Json;
/// <summary>多语言
/// 1.继承IConfigRow 
/// 2.实现Id
///</summary>
public class LanguageInfoItem : IConfigRow
{
	public string id;  //序列号
	public string module;  //模块标题
	public string comment;  //备注
	public string cn;  //中文
	public string en;  //英文
	public string ja;  //日语
	public string ko;  //韩语
	public string de;  //德语
	public string fr;  //法语
	public string es;  //西班牙语
	public string pt_br;  //葡萄牙语（巴西）
	public string ru;  //俄语

	/// <summary>
	/// Excluded from JSON, so only the id field is serialized.
	/// </summary>
	[JsonIgnore]
	public string Id => id;

	public string GetText(LanguageType type)
	{
		string fieldName = LanguageCodeMapper.GetConfigFieldName(type);
		return GetTextByFieldName(fieldName);
	}

	public string GetTextByFieldName(string fieldName)
	{
		return fieldName switch
		{
			"cn" => cn,
			"en" => en,
			"ja" => ja,
			"ko" => ko,
			"de" => de,
			"fr" => fr,
			"es" => es,
			"pt_br" => pt_br,
			"ru" => ru,
			_ => null
		};
	}

}
