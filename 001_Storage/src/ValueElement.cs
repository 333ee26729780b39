/*
 * Base for XML elements that wrap a typed value and keep their attributes in step with it.
 * Subclasses supply a map from attribute name to text delegate, and reading Attributes runs each
 * delegate, adding, updating or removing the matching attribute. The owning document must be a
 * ResultSet. The two marker attributes below carry no members.
 */
using System.Collections.Generic;
using System.Xml;
using Storage.CrmDataProvider.WebService;

internal abstract class ValueElement<T> : System.Xml.XmlElement
{
	private readonly Storage.CrmDataProvider.WebService.ResultSet resultSet;

	private T data;

	protected System.Collections.Generic.Dictionary<string, System.Func<string>> attributeGetters;

	private readonly System.Collections.Generic.Dictionary<string, System.Func<string>> defaultAttributeGetters;

	private static string elementPrefix = string.Empty;

	private static string elementNamespace = string.Empty;

	protected Storage.CrmDataProvider.WebService.ResultSet GetResultSet()
	{
		return resultSet;
	}

	protected internal ValueElement(string name, T data, System.Xml.XmlDocument document)
		: base(elementPrefix, name, elementNamespace, document)
	{
		// Throws InvalidCastException if the document is not a ResultSet.
		resultSet = (Storage.CrmDataProvider.WebService.ResultSet)document;
		SetValue(data);
	}

	protected T GetValue()
	{
		return data;
	}

	protected void SetValue(T value)
	{
		// An equal value is ignored, and a null current value always takes the new one. Reading
		// Attributes and InnerText afterwards runs the overridden getters, which refreshes the
		// element.
		if (!(data?.Equals(value) ?? false))
		{
			data = value;
			_ = Attributes;
			_ = InnerText;
		}
	}

	protected virtual System.Collections.Generic.Dictionary<string, System.Func<string>> GetAttributeGetters()
	{
		return defaultAttributeGetters;
	}

	public override XmlAttributeCollection Attributes
	{
		get
		{
			if (GetAttributeGetters() != null)
			{
				foreach (KeyValuePair<string, System.Func<string>> item in GetAttributeGetters())
				{
					// A null delegate or a null result removes any existing attribute instead of
					// leaving stale text.
					string text = item.Value?.Invoke();
					if (text != null)
					{
						if (base.Attributes[item.Key] == null)
						{
							base.Attributes.Append(base.OwnerDocument.CreateAttribute(item.Key));
						}
						base.Attributes[item.Key].Value = text;
					}
					else if (base.Attributes[item.Key] != null)
					{
						base.Attributes.Remove(base.Attributes[item.Key]);
					}
				}
			}
			return base.Attributes;
		}
	}

}

[Suppress]
internal sealed class ReviewedAttribute : System.Attribute
{
    public ReviewedAttribute()
    {
    }
}

[Suppress]
internal sealed class SuppressAttribute : System.Attribute
{
    public SuppressAttribute()
    {
    }
}
