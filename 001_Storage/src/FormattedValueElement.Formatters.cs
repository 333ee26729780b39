using System;
using System.Globalization;
using Microsoft.Xrm.Sdk;

internal sealed partial class FormattedValueElement
{
	/// <summary>
	/// The value formatters, named after the types they format, and the attribute formatters of
	/// lookups and dates.
	/// </summary>
	private sealed partial class Formatters
	{
		// object
		public string FormatObject(object value, CultureInfo culture)
		{
			return Convert.ToString(value, culture);
		}

		// Money: the amount in the culture's currency format
		public string FormatMoney(object value, CultureInfo culture)
		{
			return ((Money)value).Value.ToString("C", culture);
		}

		// Guid
		public string FormatGuid(object value, CultureInfo culture)
		{
			return ((Guid)value).ToString("B");
		}

		// DateTime
		public string FormatDateTime(object value, CultureInfo culture)
		{
			return ((DateTime)value).ToString("s", culture);
		}

		// EntityReference: the id
		public string FormatEntityReference(object value, CultureInfo culture)
		{
			return ((EntityReference)value).Id.ToString("B");
		}

		// OptionSetValue
		public string FormatOptionSetValue(object value, CultureInfo culture)
		{
			return ((OptionSetValue)value).Value.ToString(culture);
		}

		// bool as 1 or 0
		public string FormatBool(object value, CultureInfo culture)
		{
			return (bool)value ? "1" : "0";
		}

		// decimal; the inner text of a Money value comes here too
		public string FormatDecimal(object value, CultureInfo culture)
		{
			return (value is Money money ? money.Value : (decimal)value).ToString(culture);
		}

		// AliasedValue: its value
		public string FormatAliasedValue(object value, CultureInfo culture)
		{
			return FormatObject(((AliasedValue)value).Value, culture);
		}

		// EntityReference attributes: logical name, id, name, row version
		public string FormatLogicalName(object value, CultureInfo culture)
		{
			return ((EntityReference)value).LogicalName;
		}

		public string FormatId(object value, CultureInfo culture)
		{
			return ((EntityReference)value).Id.ToString();
		}

		public string FormatName(object value, CultureInfo culture)
		{
			return ((EntityReference)value).Name;
		}

		public string FormatRowVersion(object value, CultureInfo culture)
		{
			return ((EntityReference)value).RowVersion;
		}

		// DateTime attributes: date and time
		public string FormatDate(object value, CultureInfo culture)
		{
			return ((DateTime)value).ToString("d", culture);
		}

		public string FormatTime(object value, CultureInfo culture)
		{
			return ((DateTime)value).ToString("t", culture);
		}

		// key and value of an attribute source
		public string LabelOf(AttributeSource source)
		{
			return source.GetLabel();
		}

		public Func<string> ValueFactoryOf(AttributeSource source)
		{
			return source.GetValueFactory();
		}
	}

	private sealed partial class LookupClosure
	{
		/// <summary>
		/// The attribute text: the pair's formatter applied to the owner's value.
		/// </summary>
		public string GetText()
		{
			return pair.Value(owner.GetValue().Value, owner.GetResultSet()?.GetCulture());
		}
	}
}
