/// <summary>
/// Holds two flags, CheckBounds and CheckAlignment, both true until set otherwise, which are handed
/// to each reader's ReadContent.
/// </summary>
internal abstract class ReadOptions
{
	private bool checkBounds = true;

	private bool checkAlignment = true;

	public ReadOptions()
	{
	}

	public bool CheckBounds
	{
		get
		{
			return this.checkBounds;
		}
		set
		{
			this.checkBounds = value;
		}
	}

	public bool CheckAlignment
	{
		get
		{
			return this.checkAlignment;
		}
		set
		{
			this.checkAlignment = value;
		}
	}
}
