using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Storage.CrmDataProvider.WebService;

internal sealed partial class FormattedValueElement : ValueElement<System.Collections.Generic.KeyValuePair<string, object>>
{
	[System.Serializable]
	private sealed partial class Formatters2
	{
		public static readonly FormattedValueElement.Formatters2 Instance;

		public static System.Func<AttributeSource, string> keySelector;

		public static System.Func<AttributeSource, System.Func<string>> valueSelector;

		static Formatters2()
		{
			Instance = new FormattedValueElement.Formatters2();
		}

		public Formatters2()
		{
		}
	}

	private sealed partial class LookupClosure
	{
		public System.Collections.Generic.KeyValuePair<string, System.Func<object, System.Globalization.CultureInfo, string>> pair;

		public FormattedValueElement owner;

		public LookupClosure()
		{
		}
	}

	protected System.Type valueType;

	private static System.Collections.Generic.Dictionary<System.Type, System.Func<object, System.Globalization.CultureInfo, string>> valueFormatters = new System.Collections.Generic.Dictionary<System.Type, System.Func<object, System.Globalization.CultureInfo, string>>
	{
		{
			typeof(object),
			FormattedValueElement.Formatters2.Instance.ht
		},
		{
			typeof(Microsoft.Xrm.Sdk.Money),
			FormattedValueElement.Formatters2.Instance.hu
		},
		{
			typeof(Guid),
			FormattedValueElement.Formatters2.Instance.hv
		},
		{
			typeof(DateTime),
			FormattedValueElement.Formatters2.Instance.hw
		},
		{
			typeof(Microsoft.Xrm.Sdk.EntityReference),
			FormattedValueElement.Formatters2.Instance.hx
		},
		{
			typeof(Microsoft.Xrm.Sdk.OptionSetValue),
			FormattedValueElement.Formatters2.Instance.hy
		},
		{
			typeof(bool),
			FormattedValueElement.Formatters2.Instance.hz
		},
		{
			typeof(decimal),
			FormattedValueElement.Formatters2.Instance.ia
		},
		{
			typeof(Microsoft.Xrm.Sdk.AliasedValue),
			FormattedValueElement.Formatters2.Instance.ib
		}
	};

	private static System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>> attributeFormatters = new System.Collections.Generic.Dictionary<System.Type, System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>>
	{
		{
			typeof(Microsoft.Xrm.Sdk.Money),
			new System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>
			{
				{
					StringResources.GetString(-1797640008),
					valueFormatters[typeof(Microsoft.Xrm.Sdk.Money)]
				}
			}
		},
		{
			typeof(Microsoft.Xrm.Sdk.EntityReference),
			new System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>
			{
				{
					StringResources.GetString(-1797640019),
					FormattedValueElement.Formatters2.Instance.ic
				},
				{
					StringResources.GetString(-1797640037),
					FormattedValueElement.Formatters2.Instance.ie
				},
				{
					StringResources.GetString(-1797607177),
					FormattedValueElement.Formatters2.Instance.ig
				},
				{
					StringResources.GetString(-1797640058),
					FormattedValueElement.Formatters2.Instance.ih
				}
			}
		},
		{
			typeof(bool),
			new System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>
			{
				{
					StringResources.GetString(-1797607177),
					valueFormatters[typeof(object)]
				}
			}
		},
		{
			typeof(DateTime),
			new System.Collections.Generic.Dictionary<string, System.Func<object, System.Globalization.CultureInfo, string>>
			{
				{
					StringResources.GetString(-1797640051),
					FormattedValueElement.Formatters2.Instance.ii
				},
				{
					StringResources.GetString(-1797639816),
					FormattedValueElement.Formatters2.Instance.ij
				}
			}
		}
	};

	public FormattedValueElement(System.Collections.Generic.KeyValuePair<string, object> data, System.Xml.XmlDocument document)
		: base(data.Key, data, document)
	{
	}

	protected System.Type GetValueType()
	{
		if ((object)valueType == null)
		{
			valueType = GetValue().Value?.GetType();
		}
		return valueType;
	}

	public override string InnerText
	{
		get
		{
			base.InnerText = string.Empty;
			if (string.IsNullOrWhiteSpace(base.InnerText) && GetValue().Value != null)
			{
				if (valueFormatters.ContainsKey(GetValueType()))
				{
					if (GetValueType() == typeof(Microsoft.Xrm.Sdk.Money))
					{
						base.InnerText = valueFormatters[typeof(decimal)](GetValue().Value, GetResultSet().GetCulture());
					}
					else
					{
						base.InnerText = valueFormatters[GetValueType()](GetValue().Value, GetResultSet().GetCulture());
					}
				}
				else
				{
					base.InnerText = string.Format(GetResultSet()?.GetCulture(), StringResources.GetString(-1797640183), GetValue().Value);
				}
			}
			return base.InnerText;
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	protected override System.Collections.Generic.Dictionary<string, System.Func<string>> GetAttributeGetters()
	{
		if (attributeGetters == null && GetValueType() != (System.Type)null && attributeFormatters.ContainsKey(GetValueType()))
		{
			System.Func<KeyValuePair<string, System.Func<object, CultureInfo, string>>, AttributeSource> func = CreateAttributeSource;
			IEnumerable<KeyValuePair<string, System.Func<object, CultureInfo, string>>> source = attributeFormatters[GetValueType()];
			attributeGetters = new System.Collections.Generic.Dictionary<string, System.Func<string>>(source.Select(func).ToDictionary(FormattedValueElement.Formatters2.keySelector ?? (FormattedValueElement.Formatters2.keySelector = FormattedValueElement.Formatters2.Instance.ht), FormattedValueElement.Formatters2.valueSelector ?? (FormattedValueElement.Formatters2.valueSelector = FormattedValueElement.Formatters2.Instance.atm)));
		}
		return attributeGetters;
	}

	private AttributeSource CreateAttributeSource(System.Collections.Generic.KeyValuePair<string, System.Func<object, System.Globalization.CultureInfo, string>> A_1)
	{
		FormattedValueElement.LookupClosure closure = new FormattedValueElement.LookupClosure();
		closure.owner = this;
		closure.pair = A_1;
		return new AttributeSource(closure.pair.Key, closure.im);
	}
}
