/// <summary>
/// Pairs an attribute name with a delegate that produces its text on demand; FormattedValueElement
/// builds one per formatter pair and keys its getter dictionary by the label.
/// </summary>
internal sealed class AttributeSource
{
	private string label;

	private System.Func<string> valueFactory;

	public AttributeSource(string key, System.Func<string> value)
	{
		this.SetLabel(key);
		this.SetValueFactory(value);
	}

	public string GetLabel()
	{
		return this.label;
	}

	public void SetLabel(string value)
	{
		this.label = value;
	}

	public System.Func<string> GetValueFactory()
	{
		return this.valueFactory;
	}

	public void SetValueFactory(System.Func<string> value)
	{
		this.valueFactory = value;
	}
}
