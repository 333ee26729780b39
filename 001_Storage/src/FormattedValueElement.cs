/*
 * Renders one key/value pair from a result row as an XML element. The key becomes the element
 * name, and the value's exact runtime type chooses how its text and attributes are formatted.
 * InnerText picks a formatter from valueFormatters, and GetAttributeGetters turns the pairs in
 * attributeFormatters into text delegates that the base class runs when Attributes is read. Both
 * use the culture of the owning ResultSet. The base constructor reads both, so these overrides
 * already run during construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Storage.CrmDataProvider.WebService;

internal sealed partial class FormattedValueElement : ValueElement<System.Collections.Generic.KeyValuePair<string, object>>
{
	[System.Serializable]
	private sealed partial class Formatters
	{
		/// <summary>
		/// Shared instance whose methods back the table delegates; static construction creates it
		/// before either table is built.
		/// </summary>
		public static readonly FormattedValueElement.Formatters Instance;

		/// <summary>
		/// Both selectors start null, are set from Instance on first use in GetAttributeGetters,
		/// and are reused after that.
		/// </summary>
		public static System.Func<AttributeSource, string> keySelector;

		public static System.Func<AttributeSource, System.Func<string>> valueSelector;

		static Formatters()
		{
			Instance = new FormattedValueElement.Formatters();
		}

		public Formatters()
		{
		}
	}

	private sealed partial class LookupClosure
	{
		/// <summary>
		/// Binds one formatter pair to its element, so the GetText delegate handed to
		/// AttributeSource can run later, once per pair.
		/// </summary>
		public System.Collections.Generic.KeyValuePair<string, System.Func<object, System.Globalization.CultureInfo, string>> pair;

		public FormattedValueElement owner;

		public LookupClosure()
		{
		}
	}

	/// <summary>
	/// Cached value type; while the value is null it stays null and is looked up again on each
	/// call.
	/// </summary>
	protected System.Type valueType;

	/// <summary>
	/// Keys match the exact runtime type, so a subclass of a listed type gets no entry and
	/// InnerText falls back to the format string.
	/// </summary>
	private static System.Collections.Generic.Dictionary<System.Type, System.Func<object, System.Globalization.CultureInfo, string>> valueFormatters = new System.Collections.Generic.Dictionary<System.Type, System.Func<object, System.Globalization.CultureInfo, string>>
	{
		{
			typeof(object),
			FormattedValueElement.Formatters.Instance.FormatObject
		},
		{
			typeof(Microsoft.Xrm.Sdk.Money),
			FormattedValueElement.Formatters.Instance.FormatMoney
		},
		{
			typeof(Guid),
			FormattedValueElement.Formatters.Instance.FormatGuid
		},
		{
			typeof(DateTime),
			FormattedValueElement.Formatters.Instance.FormatDateTime
		},
		{
			typeof(Microsoft.Xrm.Sdk.EntityReference),
			FormattedValueElement.Formatters.Instance.FormatEntityReference
		},
		{
			typeof(Microsoft.Xrm.Sdk.OptionSetValue),
			FormattedValueElement.Formatters.Instance.FormatOptionSetValue
		},
		{
			typeof(bool),
			FormattedValueElement.Formatters.Instance.FormatBool
		},
		{
			typeof(decimal),
			FormattedValueElement.Formatters.Instance.FormatDecimal
		},
		{
			typeof(Microsoft.Xrm.Sdk.AliasedValue),
			FormattedValueElement.Formatters.Instance.FormatAliasedValue
		}
	};

	/// <summary>
	/// Maps each value type to attribute names and their formatters. This initializer reads
	/// valueFormatters, which must stay declared above it because static initializers run in
	/// textual order. Unlisted types get no extra attributes.
	/// </summary>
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
					FormattedValueElement.Formatters.Instance.FormatLogicalName
				},
				{
					StringResources.GetString(-1797640037),
					FormattedValueElement.Formatters.Instance.FormatId
				},
				{
					StringResources.GetString(-1797607177),
					FormattedValueElement.Formatters.Instance.FormatName
				},
				{
					StringResources.GetString(-1797640058),
					FormattedValueElement.Formatters.Instance.FormatRowVersion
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
					FormattedValueElement.Formatters.Instance.FormatDate
				},
				{
					StringResources.GetString(-1797639816),
					FormattedValueElement.Formatters.Instance.FormatTime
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
		if (valueType == null)
		{
			valueType = GetValue().Value?.GetType();
		}
		return valueType;
	}

	public override string InnerText
	{
		get
		{
			// The text is cleared on each read, so it is rebuilt from the current value every time
			// and a null value reads back as empty.
			base.InnerText = string.Empty;
			if (string.IsNullOrWhiteSpace(base.InnerText) && GetValue().Value != null)
			{
				if (valueFormatters.ContainsKey(GetValueType()))
				{
					// Money values are passed, as the Money object itself, to the formatter
					// registered for decimal.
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
					// Without a ResultSet the culture is null, and string.Format then uses the
					// current culture.
					base.InnerText = string.Format(GetResultSet()?.GetCulture(), StringResources.GetString(-1797640183), GetValue().Value);
				}
			}
			return base.InnerText;
		}
	}

	[System.Runtime.CompilerServices.SpecialName]
	protected override System.Collections.Generic.Dictionary<string, System.Func<string>> GetAttributeGetters()
	{
		// Built once and kept. When the value is null or its type has no entry, the field is
		// returned as it is, null at first, so no attributes are added.
		if (attributeGetters == null && GetValueType() != null && attributeFormatters.ContainsKey(GetValueType()))
		{
			// Attribute text is computed only when these delegates run as Attributes is read. For
			// example, an EntityReference value yields four getters, one per entry.
			attributeGetters = new System.Collections.Generic.Dictionary<string, System.Func<string>>(attributeFormatters[GetValueType()].Select(CreateAttributeSource).ToDictionary(FormattedValueElement.Formatters.keySelector ?? (FormattedValueElement.Formatters.keySelector = FormattedValueElement.Formatters.Instance.LabelOf), FormattedValueElement.Formatters.valueSelector ?? (FormattedValueElement.Formatters.valueSelector = FormattedValueElement.Formatters.Instance.ValueFactoryOf)));
		}
		return attributeGetters;
	}

	private AttributeSource CreateAttributeSource(System.Collections.Generic.KeyValuePair<string, System.Func<object, System.Globalization.CultureInfo, string>> pair)
	{
		FormattedValueElement.LookupClosure closure = new FormattedValueElement.LookupClosure();
		closure.owner = this;
		closure.pair = pair;
		return new AttributeSource(closure.pair.Key, closure.GetText);
	}
}
